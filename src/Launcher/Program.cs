using System;
using System.Windows.Forms;

namespace Launcher
{
    static class AppLauncher
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Visual styles must be enabled before any window is created, or controls are drawn in
            // the classic style.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new RallaRix.RallaRix());
        }
    }
}
