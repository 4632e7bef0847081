/*
 * Declares the private state that each ComboBoxItem nested in the RallaRix form carries, along
 * with its auto-implemented Text property.
 */
using System.Windows.Forms;

namespace RallaRix
{
    /// <summary>
    /// Форма RallaRix.
    /// </summary>
    public partial class RallaRix : Form
    {
        public partial class ComboBoxItem
        {
            private object itemValue;
            private string helpFilePath;
            private ushort licenseNumber;
            private bool isAvailable;
            private bool isPermanentlyAvailable;
            /// <summary>
            /// Reference to another ComboBoxItem, so items can link to a parent; it stays null
            /// until assigned.
            /// </summary>
            private ComboBoxItem parentItem;
            private bool isGroup;

            public string Text { get; set; }
        }
    }
}
