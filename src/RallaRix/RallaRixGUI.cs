/*
 * Event handlers and helpers for the RallaRix form. The write and utilities handlers ask ecuHelper
 * to fill a new list of exchange storages. Only when that succeeds do they reset storageIndex,
 * clear isBusy and replace exchangeStorages. Other handlers enable buttons from the functions a
 * helper reports, draw indented combo box items, map Enter and Escape to connect and disconnect,
 * and switch between a compact form and a larger one with a help browser.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using CarExchangeStorageLib;
using System.Xml.Linq;
using System.Text;
using Microsoft.Win32;
using MSXML2;
using ServiceAPILib;
using CarAPIUtilities;
using ECUConfiguratorLib;

namespace RallaRix
{
	// RallaRix

	public partial class RallaRix : Form
	{
		private void OnWriteClicked(object sender, EventArgs e)
		{
			// With no helper there is nothing to build a sequence from, so the user is told and no
			// field changes.
			if (ecuHelper == null)
			{
				MessageBox.Show(StringTable.StringTable.Lookup(18126), StringTable.StringTable.Lookup(6718));
				return;
			}
			// Cancelling the dialog returns before anything is logged or read.
			if (DialogResult.OK != openFileDialog.ShowDialog())
			{
				return;
			}
			logHelper.LogString(LogStringType.Info, portComboBox.SelectedItem.ToString() + StringTable.StringTable.Lookup(18316) + openFileDialog.FileName);
			BinaryReader reader = new BinaryReader(File.OpenRead(openFileDialog.FileName), Encoding.Default);
			// The whole file is read in one call, so files over int.MaxValue bytes cannot be
			// handled.
			byte[] data = reader.ReadBytes((int)reader.BaseStream.Length);
			reader.Close();
			List<IExchangeStorage> storages = new List<IExchangeStorage>();
			try
			{
				// When GenerateWriteSequence throws, the error and the file bytes are logged and
				// the partly filled storages list is dropped, as on a false return.
				if (!ecuHelper.GenerateWriteSequence(ref storages, data, openFileDialog.FileName))
				{
					MessageBox.Show(StringTable.StringTable.Lookup(18268));
					return;
				}
			}
			catch (Exception ex)
			{
				logHelper.LogString(LogStringType.Error, StringTable.StringTable.Lookup(18344) + ex.Message);
				logHelper.LogBinary(openFileDialog.FileName, data);
				MessageBox.Show(StringTable.StringTable.Lookup(18268));
				return;
			}
			// These fields are assigned only after a sequence was built, so every early return
			// leaves the previous exchangeStorages, storageIndex and isBusy untouched.
			storageIndex = 0;
			isBusy = false;
			exchangeStorages = storages;
		}

		private void OnUtilitiesClicked(object sender, EventArgs e)
		{
			if (ecuHelper == null)
			{
				MessageBox.Show(StringTable.StringTable.Lookup(18126), StringTable.StringTable.Lookup(6718));
				return;
			}
			logHelper.LogString(LogStringType.Info, portComboBox.SelectedItem.ToString() + StringTable.StringTable.Lookup(18410));
			List<IExchangeStorage> storages = new List<IExchangeStorage>();
			// Null is passed as the second argument, and unlike the write path no exception from
			// this call is caught here.
			if (!ecuHelper.GenerateUtilitiesSequence(ref storages, null))
			{
				MessageBox.Show(StringTable.StringTable.Lookup(18268));
				return;
			}
			storageIndex = 0;
			isBusy = false;
			exchangeStorages = storages;
		}

		private void SaveStoragesToXml(ref List<IExchangeStorage> storages, string fileName)
		{
			MSXML2.IXMLDOMDocument document = new MSXML2.DOMDocumentClass();
			// The root document comes from a string table entry; if it fails to parse, the method
			// returns without saving any file.
			if (!document.loadXML(StringTable.StringTable.Lookup(18434)))
			{
				return;
			}
			MSXML2.IXMLDOMNode root = (MSXML2.IXMLDOMNode)document.documentElement;
			foreach (IExchangeStorage storage in storages)
			{
				// Each storage's node from the storage library is cast through object to the
				// MSXML2 node type so it can be appended under the root in list order.
				CarExchangeStorageLib.IXMLDOMNode node = (CarExchangeStorageLib.IXMLDOMNode)storage.ToXML();
				root.appendChild((MSXML2.IXMLDOMNode)(object)node);
			}
			document.save(fileName);
		}

		private void OnCheckBoxChanged(object sender, EventArgs e)
		{
			TopMost = ((CheckBox)sender).Checked;
		}

		private void OnStatusLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// A right click opens the advanced view with true as the first argument. Any other
			// button passes the current connection state, and when that state was disconnected,
			// the ECU list and controls are rebuilt after Show.
			if (e.Button == MouseButtons.Right)
			{
				Service service = new Service(true, connectionControl);
				service.ShowAdvanced();
				service = null;
			}
			else
			{
				bool connected = carApiUtilities.IsConnected;
				Service service = new Service(connected, connectionControl);
				service.Show();
				if (!connected)
				{
					PopulateEcuList();
					RefreshControls();
				}
			}
		}

		private void OnComboBoxDrawItem(object sender, DrawItemEventArgs e)
		{
			// A negative index arrives when there is no item to draw, so nothing is painted.
			if (e.Index < 0)
			{
				return;
			}
			ComboBoxItem item = (ComboBoxItem)((ComboBox)sender).Items[e.Index];
			Font baseFont = ((ComboBox)sender).Font;
			Font font = null;
			Brush brush = Brushes.Black;
			// Selectable items are black and regular, group items black and bold, and all others
			// gray and regular.
			if (item.IsSelectable)
			{
				brush = Brushes.Black;
				// A new Font is created on every draw call and disposed after drawing.
				font = new Font(baseFont, FontStyle.Regular);
			}
			else if (item.GroupItem)
			{
				brush = Brushes.Black;
				font = new Font(baseFont, FontStyle.Bold);
			}
			else
			{
				brush = Brushes.Gray;
				font = new Font(baseFont, FontStyle.Regular);
			}
			e.DrawBackground();
			float indent = 0f;
			ComboBoxItem parent = item.Parent;
			// Each ancestor adds 15 pixels, so an item with a parent and a grandparent starts 30
			// pixels in, and its text area is 30 pixels narrower.
			while (parent != null)
			{
				indent += 15f;
				parent = parent.Parent;
			}
			e.Graphics.DrawString(item.ToString(), font, brush, new RectangleF(e.Bounds.X + indent, e.Bounds.Y, e.Bounds.Width - indent, e.Bounds.Height));
			font.Dispose();
			e.DrawFocusRectangle();
		}

		private void OnFunctionSelectionChanged(object sender, EventArgs e)
		{
			ComboBoxItem item = (ComboBoxItem)((ComboBox)sender).SelectedItem;
			if (item != null && item.IsSelectable)
			{
				connectButton.Enabled = true;
				// connectButton is enabled even when CreateHelper returns null; in that case the
				// write, read and utilities buttons keep their previous state.
				ECUHelper helper = CreateHelper((ECUHelper.ECUType)item.Value);
				if (helper != null)
				{
					writeButton.Enabled = false;
					readButton.Enabled = false;
					utilitiesButton.Enabled = false;
					ECUHelper.ECUFunctions[] functions = helper.GetFunctions();
					// Each function the helper reports enables one button; utilitiesButton is the one
					// tied to Utilities.
					for (int i = 0; i < functions.Length; i++)
					{
						switch (functions[i])
						{
							case ECUHelper.ECUFunctions.Utilities:
								utilitiesButton.Enabled = true;
								break;
							case ECUHelper.ECUFunctions.Write:
								writeButton.Enabled = true;
								break;
							case ECUHelper.ECUFunctions.Read:
								readButton.Enabled = true;
								break;
						}
					}
				}
			}
			else
			{
				connectButton.Enabled = false;
				writeButton.Enabled = false;
				readButton.Enabled = false;
				utilitiesButton.Enabled = false;
			}
			// Help and status are updated for every selection, including a null or unselectable
			// item.
			LoadHelp(item);
			UpdateStatus(item);
		}

		private void OnDropDownClosed(object sender, EventArgs e)
		{
			ComboBoxSelectionHandler handler = new ComboBoxSelectionHandler();
			handler.sender = sender;
			// BeginInvoke queues the clearing to run after the current message is handled, so it
			// happens once the drop-down has finished closing.
			BeginInvoke(new Action(handler.ClearComboBoxSelection));
		}

		private void OnKeyPress(object sender, KeyPressEventArgs e)
		{
			// Keys are ignored until an entry is selected, because Enter needs its ECU type.
			if (portComboBox.SelectedItem == null)
			{
				return;
			}
			char key = e.KeyChar;
			// Enter connects only when not connected, Escape disconnects only when connected, and
			// focus moves to connectButton in both cases.
			if (key == '\r')
			{
				if (!carApiUtilities.IsConnected)
				{
					TryConnect((ECUHelper.ECUType)((ComboBoxItem)portComboBox.SelectedItem).Value);
				}
				connectButton.Focus();
			}
			else if (key == (char)Keys.Escape)
			{
				if (carApiUtilities.IsConnected)
				{
					Disconnect();
				}
				connectButton.Focus();
			}
		}

		private void OnHelpLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			ApplyHelpLayout(!helpBrowser.Visible);
		}

		private void ApplyHelpLayout(bool showHelp)
		{
			if (showHelp)
			{
				helpBrowser.Visible = true;
				Rectangle workingArea = SystemInformation.WorkingArea;
				int height = workingArea.Height - 50;
				// The height is 800 or the working area minus 50, whichever is smaller; a 728
				// pixel working area gives 678.
				Size = new Size(700, 800 < height ? 800 : height);
				if (portComboBox.SelectedItem != null)
				{
					ComboBoxItem item = (ComboBoxItem)portComboBox.SelectedItem;
					LoadHelp(item);
				}
				BuildEntryReport();
				statusLink.Text = StringTable.StringTable.Lookup(18454);
			}
			else
			{
				helpBrowser.Visible = false;
				// Hiding help shrinks the form back to a fixed 300 by 165.
				Size = new Size(300, 165);
				statusLink.Text = StringTable.StringTable.Lookup(18492);
			}
		}
	}
}
