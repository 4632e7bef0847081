// Stand-in for the vendor's ScriptAPILib COM library: the modal check list the helpers ask the
// user with, and the script host interface.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ScriptAPILib
{
    public interface IScriptHost
    {
        object Evaluate(string expression, double defaultValue);
    }

    public interface IScriptUtilities
    {
        object ShowCheckList(string title, string text, object columnWidths, object names, object selection, bool multiSelect, string header);
    }

    public class CoScriptUtilities : IScriptUtilities
    {
        /// <summary>
        /// Shows rows of name pairs (the second column only when two widths are given), ticks the
        /// rows whose index is in selection, and returns the ticked first names joined by '|', or
        /// "" on Cancel.
        /// </summary>
        public object ShowCheckList(string title, string text, object columnWidths, object names, object selection, bool multiSelect, string header)
        {
            uint[] widths = (uint[])columnWidths;
            string[] pairs = (string[])names;
            uint[] ticked = (uint[])selection ?? new uint[0];
            using (Form form = new Form())
            {
                ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true };
                for (int column = 0; column < widths.Length; column++)
                {
                    list.Columns.Add(column == 0 ? header : "", (int)(widths[column] * 4));
                }
                for (int row = 0; row * 2 < pairs.Length; row++)
                {
                    ListViewItem item = new ListViewItem(pairs[row * 2]);
                    if (widths.Length > 1)
                    {
                        item.SubItems.Add(pairs[row * 2 + 1]);
                    }
                    item.Checked = ticked.Contains((uint)row);
                    list.Items.Add(item);
                }
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                form.Text = title;
                form.ClientSize = new Size(420, 300);
                form.Controls.Add(list);
                form.Controls.Add(new Label { Text = text, Dock = DockStyle.Top, AutoSize = true });
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog() != DialogResult.OK)
                {
                    return "";
                }
                List<string> chosen = new List<string>();
                foreach (ListViewItem item in list.Items)
                {
                    if (item.Checked)
                    {
                        chosen.Add(item.Text);
                    }
                }
                return string.Join("|", chosen);
            }
        }
    }

    public class CoScriptUtilitiesClass : CoScriptUtilities
    {
    }
}
