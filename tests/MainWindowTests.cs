using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CarAPILib;
using Xunit;
using static StringTable.StringTable;

namespace RallaRix.Tests
{
    /// <summary>
    /// Controls and handlers are looked up by their field or method name, so renaming one in the
    /// form breaks these tests.
    /// </summary>
    public class MainWindowTests
    {
        /// <summary>
        /// Opens the main window on the UI thread, runs the test on it, and ends any session.
        /// </summary>
        private static void WithForm(System.Action<RallaRix> test)
        {
            Ui.Run(() =>
            {
                using (RallaRix form = new RallaRix())
                {
                    form.Show();
                    try
                    {
                        test(form);
                    }
                    finally
                    {
                        // Disconnect runs in finally so a failed assertion does not leave a
                        // connection open. The API objects are read from the type rather than from
                        // the form, so an open connection would carry into the next test.
                        Ui.Call(form, "Disconnect");
                    }
                }
            });
        }

        private static RallaRix.ComboBoxItem[] Items(RallaRix form)
        {
            return Ui.Get<ComboBox>(form, "portComboBox").Items.Cast<RallaRix.ComboBoxItem>().ToArray();
        }

        /// <summary>
        /// Marks the items available, as a licensed dongle would, and chooses the unit.
        /// </summary>
        private static RallaRix.ComboBoxItem Choose(RallaRix form, ECUHelper.ECUType type)
        {
            foreach (RallaRix.ComboBoxItem item in Items(form))
            {
                // Group headers stay unavailable, so the choice below can only land on a unit.
                item.Available = !item.GroupItem;
            }
            RallaRix.ComboBoxItem chosen = Items(form).First(i => !i.GroupItem && (ECUHelper.ECUType)i.Value == type);
            // The selection is cleared first because assigning the item that is already selected,
            // such as the saved port, raises no change.
            Ui.Get<ComboBox>(form, "portComboBox").SelectedIndex = -1;
            Ui.Get<ComboBox>(form, "portComboBox").SelectedItem = chosen;
            return chosen;
        }

        [Fact]
        public void StartShowsTheUnitListWithHelpHiddenAndEveryUnitGreyWhileTheDongleRefuses()
        {
            Ui.Run(() =>
            {
                // The saved port is set before the form is built so that the selection made in the
                // constructor can be checked below.
                Properties.Settings.Default.Port = (int)ECUHelper.ECUType.M7_9_8;
                using (RallaRix form = new RallaRix())
                {
                    form.Show();
                    RallaRix.ComboBoxItem[] items = Items(form);
                    Assert.Equal(Lookup(13624), form.Text);
                    string log = Path.GetTempFileName();
                    new ServiceAPILib.CoLogHelperClass().ExportToFile(log);
                    Assert.Contains(Lookup(13624), File.ReadAllText(log));
                    // 300 by 165 is the size with help hidden. The help test expects the window to
                    // return to this size when help closes.
                    Assert.Equal(new Size(300, 165), form.Size);
                    Assert.False(Ui.Get<WebBrowser>(form, "helpBrowser").Visible);
                    // The 8 groups, the 30 units under them and the ungrouped M7_9_7 make up the
                    // 39 items counted after the service window closes.
                    Assert.Equal(8, items.Count(i => i.GroupItem));
                    Assert.All(items.Where(i => i.GroupItem), i => Assert.Null(i.Parent));
                    Assert.Null(items.Single(i => (ECUHelper.ECUType)i.Value == ECUHelper.ECUType.M7_9_7).Parent);
                    Assert.Equal(30, items.Count(i => i.Parent != null && i.Parent.GroupItem));
                    // No item is selectable until it is marked available, yet the saved unit is
                    // still selected and connect stays disabled.
                    Assert.DoesNotContain(items, i => i.IsSelectable);
                    Assert.Equal(ECUHelper.ECUType.M7_9_8, ((RallaRix.ComboBoxItem)Ui.Get<ComboBox>(form, "portComboBox").SelectedItem).Value);
                    Assert.False(Ui.Get<Button>(form, "connectButton").Enabled);
                }
            });
        }

        [Fact]
        public void ChoosingAUnitEnablesItsFunctionsAndShowsItsHint()
        {
            WithForm(form =>
            {
                // EMS3132 allows read and write but not utilities. M7_9_8 allows write only. A
                // group header disables both connect and write.
                RallaRix.ComboBoxItem item = Choose(form, ECUHelper.ECUType.EMS3132);
                Assert.True(Ui.Get<Button>(form, "connectButton").Enabled);
                Assert.True(Ui.Get<Button>(form, "readButton").Enabled);
                Assert.True(Ui.Get<Button>(form, "writeButton").Enabled);
                Assert.False(Ui.Get<Button>(form, "utilitiesButton").Enabled);
                Assert.Equal(item.HelpPath, Ui.Get<Label>(form, "hintLabel").Text);
                Choose(form, ECUHelper.ECUType.M7_9_8);
                Assert.False(Ui.Get<Button>(form, "readButton").Enabled);
                Assert.True(Ui.Get<Button>(form, "writeButton").Enabled);
                Ui.Get<ComboBox>(form, "portComboBox").SelectedItem = Items(form).First(i => i.GroupItem);
                Assert.False(Ui.Get<Button>(form, "connectButton").Enabled);
                Assert.False(Ui.Get<Button>(form, "writeButton").Enabled);
            });
        }

        [Fact]
        public void ConnectReadWriteAndDisconnectRunThroughTheStandInAdapter()
        {
            // 2097152 bytes is 2 * 1024 * 1024. The two marker bytes are at offsets 114688 and
            // 262144. The 16-byte file is written later under M7_9_7.
            byte[] data = new byte[2097152];
            data[114688] = 0x5A;
            data[262144] = 0xA5;
            string image = Ui.TempFile(data);
            string shortImage = Ui.TempFile(new byte[16]);
            WithForm(form =>
            {
                Choose(form, ECUHelper.ECUType.EMS3120);
                Ui.Get<Button>(form, "connectButton").PerformClick();
                CarAPIUtilities.CarAPIUtilities api = Ui.Get<CarAPIUtilities.CarAPIUtilities>(typeof(RallaRix), "carApiUtilities");
                Assert.True(api.IsConnected);
                Assert.Equal((int)ECUHelper.ECUType.EMS3120, Properties.Settings.Default.Port);
                Assert.False(Ui.Get<ComboBox>(form, "portComboBox").Enabled);
                // The supply label is three looked-up parts joined together. The low-voltage test
                // expects the first part to change.
                Assert.Equal(Lookup(26116) + Lookup(25912) + Lookup(25920), Ui.Get<Label>(form, "powerSupplyLabel").Text);

                using (Ui.Dialogs dialogs = Ui.Answer(DialogResult.OK))
                {
                    Ui.Get<Button>(form, "readButton").PerformClick();
                    // exchangeStorages is still set when the click returns and is cleared when the
                    // sequence ends, so the pump waits on it.
                    Assert.NotNull(Ui.Get<object>(form, "exchangeStorages"));
                    // Waiting for both the cleared storages and the second dialog keeps the
                    // assertion from running while the sequence is still going.
                    Ui.PumpUntil(() => Ui.Get<object>(form, "exchangeStorages") == null && dialogs.Texts.Count == 2);
                    Assert.Equal(Lookup(18070), dialogs.Texts[1]);
                }
                Assert.Equal(100, Ui.Get<ProgressBar>(form, "progressBar").Value);
                Assert.StartsWith("100" + Lookup(17944), Ui.Get<Label>(form, "statusLabel").Text);

                Ui.Get<OpenFileDialog>(form, "openFileDialog").FileName = image;
                // Progress is reset so that the 100 below comes from the write alone.
                Ui.Get<ProgressBar>(form, "progressBar").Value = 0;
                using (Ui.Dialogs dialogs = Ui.Answer(DialogResult.OK))
                {
                    Ui.Get<Button>(form, "writeButton").PerformClick();
                    // For EMS3120 a write queues two storages.
                    Assert.Equal(2, Ui.Get<System.Collections.IList>(form, "exchangeStorages").Count);
                    Ui.PumpUntil(() => Ui.Get<object>(form, "exchangeStorages") == null && dialogs.Texts.Count == 2);
                    Assert.Equal(Lookup(18070), dialogs.Texts[1]);
                }
                Assert.Equal(100, Ui.Get<ProgressBar>(form, "progressBar").Value);

                // A second click on connect disconnects, unlocks the unit list and leaves no item
                // selectable until one is chosen again.
                Ui.Get<Button>(form, "connectButton").PerformClick();
                Assert.False(api.IsConnected);
                Assert.True(Ui.Get<ComboBox>(form, "portComboBox").Enabled);
                Assert.DoesNotContain(Items(form), i => i.IsSelectable);
                Assert.Equal("", Ui.Get<Label>(form, "powerSupplyLabel").Text);

                Choose(form, ECUHelper.ECUType.M7_9_7);
                Ui.Get<Button>(form, "connectButton").PerformClick();
                Ui.Get<OpenFileDialog>(form, "openFileDialog").FileName = shortImage;
                using (Ui.Dialogs dialogs = Ui.Answer(DialogResult.OK))
                {
                    Ui.Get<Button>(form, "writeButton").PerformClick();
                    // Under M7_9_7 the write ends with the same message the utilities test checks,
                    // and no storages are kept.
                    Assert.Equal(Lookup(18268), dialogs.Texts.Last());
                }
                Assert.Null(Ui.Get<object>(form, "exchangeStorages"));
            });
            File.Delete(image);
            File.Delete(shortImage);
        }

        [Fact]
        public void ConnectWithNothingChosenAndReadWithoutAConnectionShowAMessage()
        {
            WithForm(form =>
            {
                Ui.Get<ComboBox>(form, "portComboBox").SelectedIndex = -1;
                using (Ui.Dialogs dialogs = Ui.Answer(DialogResult.OK))
                {
                    // With nothing selected, connect gives one message. Read and write without a
                    // connection each give the same second message, so three dialog texts appear
                    // in order.
                    Ui.Call(form, "ApplySelectedEcu", form, System.EventArgs.Empty);
                    Choose(form, ECUHelper.ECUType.EMS3120);
                    Ui.Get<Button>(form, "readButton").PerformClick();
                    Ui.Get<Button>(form, "writeButton").PerformClick();
                    Assert.Equal(new[] { Lookup(17096), Lookup(18126), Lookup(18126) }, dialogs.Texts);
                }
            });
        }

        [Fact]
        public void EnterConnectsOnlyALicensedUnitAndEscapeDisconnects()
        {
            WithForm(form =>
            {
                CarAPIUtilities.CarAPIUtilities api = Ui.Get<CarAPIUtilities.CarAPIUtilities>(typeof(RallaRix), "carApiUtilities");
                RallaRix.ComboBoxItem item = Choose(form, ECUHelper.ECUType.M74_5);
                // Enter connects only when the chosen item is available. Escape, char 27,
                // disconnects.
                item.Available = false;
                Ui.Call(form, "OnKeyPress", form, new KeyPressEventArgs('\r'));
                Assert.False(api.IsConnected);
                item.Available = true;
                Ui.Call(form, "OnKeyPress", form, new KeyPressEventArgs('\r'));
                Assert.True(api.IsConnected);
                Ui.Call(form, "OnKeyPress", form, new KeyPressEventArgs((char)Keys.Escape));
                Assert.False(api.IsConnected);
            });
        }

        [Fact]
        public void ADroppedConnectionStopsTheSequenceAndTheUserMayRunTheService()
        {
            WithForm(form =>
            {
                Choose(form, ECUHelper.ECUType.M7_9_8_Repair);
                Ui.Get<Button>(form, "connectButton").PerformClick();
                IConnectionControl connection = Ui.Get<IConnectionControl>(typeof(RallaRix), "connectionControl");
                // Every sequence step disconnects, so the read stops at step 1. The third dialog
                // reports this. After the Yes answer, the fourth dialog has the same text as the
                // status link's right click and is closed with Cancel.
                _ISequenceExecutorEvents_OnSequenceStepEventHandler drop = (storage, sender, step, size) => connection.Disconnect();
                ((_ISequenceExecutorEvents_Event)connection.Exchange.SequenceExecutor).OnSequenceStep += drop;
                using (Ui.Dialogs dialogs = Ui.Answer(DialogResult.OK, DialogResult.OK, DialogResult.Yes, DialogResult.Cancel))
                {
                    Ui.Get<Button>(form, "readButton").PerformClick();
                    Ui.PumpUntil(() => Ui.Get<object>(form, "exchangeStorages") == null && dialogs.Texts.Count == 4);
                    Assert.StartsWith(Lookup(17844) + "1" + Lookup(17902) + "1", dialogs.Texts[2]);
                    Assert.EndsWith(Lookup(17954), dialogs.Texts[2]);
                    Assert.Equal(Lookup(19412), dialogs.Texts[3]);
                }
                ((_ISequenceExecutorEvents_Event)connection.Exchange.SequenceExecutor).OnSequenceStep -= drop;
                // The sequence finishes stopping after the dialogs close, so the test waits for
                // the list to unlock before the finally disconnects again.
                Ui.PumpUntil(() => Ui.Get<ComboBox>(form, "portComboBox").Enabled);
            });
        }

        [Fact]
        public void UtilitiesShowThatNoSequenceWasBuilt()
        {
            WithForm(form =>
            {
                Choose(form, ECUHelper.ECUType.M7_9_7);
                // Utilities is disabled for M7_9_7, so its handler is called directly after
                // connecting.
                Assert.False(Ui.Get<Button>(form, "utilitiesButton").Enabled);
                Ui.Get<Button>(form, "connectButton").PerformClick();
                using (Ui.Dialogs dialogs = Ui.Answer(DialogResult.OK))
                {
                    Ui.Call(form, "OnUtilitiesClicked", form, System.EventArgs.Empty);
                    Assert.Equal(new[] { Lookup(18268) }, dialogs.Texts);
                }
                Assert.Null(Ui.Get<object>(form, "exchangeStorages"));
            });
        }

        [Fact]
        public void StayOnTopFollowsTheCheckBox()
        {
            WithForm(form =>
            {
                Ui.Get<CheckBox>(form, "stayOnTopCheckBox").Checked = true;
                Assert.True(form.TopMost);
                Ui.Get<CheckBox>(form, "stayOnTopCheckBox").Checked = false;
                Assert.False(form.TopMost);
            });
        }

        [Fact]
        public void HelpGrowsTheWindowAndShowsTheBrowser()
        {
            WithForm(form =>
            {
                Ui.Get<ComboBox>(form, "portComboBox").SelectedIndex = -1;
                LinkLabel help = Ui.Get<LinkLabel>(form, "helpLinkLabel");
                Ui.Call(form, "OnHelpLinkClicked", help, new LinkLabelLinkClickedEventArgs(help.Links[0]));
                Assert.True(Ui.Get<WebBrowser>(form, "helpBrowser").Visible);
                // Help widens the window to 700. The height is 800, capped at the working area
                // minus 50; a working area of 768 gives 718.
                Assert.Equal(700, form.Width);
                Assert.Equal(System.Math.Min(800, SystemInformation.WorkingArea.Height - 50), form.Height);
                Assert.Equal(Lookup(18454), Ui.Get<LinkLabel>(form, "statusLink").Text);
                Ui.Call(form, "OnHelpLinkClicked", help, new LinkLabelLinkClickedEventArgs(help.Links[0]));
                Assert.False(Ui.Get<WebBrowser>(form, "helpBrowser").Visible);
                Assert.Equal(new Size(300, 165), form.Size);
            });
        }

        [Fact]
        public void TheStatusLinkOpensTheServiceWindowModalOnARightClick()
        {
            WithForm(form =>
            {
                LinkLabel status = Ui.Get<LinkLabel>(form, "statusLink");
                using (Ui.Dialogs dialogs = Ui.Answer(DialogResult.Cancel))
                {
                    Ui.Call(form, "OnStatusLinkClicked", status, new LinkLabelLinkClickedEventArgs(status.Links[0], MouseButtons.Right));
                    Assert.Equal(new[] { Lookup(19412) }, dialogs.Texts);
                }
                // The list is emptied to show that closing the service window fills it again with
                // all 39 items.
                Ui.Get<ComboBox>(form, "portComboBox").Items.Clear();
                Ui.Call(form, "OnStatusLinkClicked", status, new LinkLabelLinkClickedEventArgs(status.Links[0], MouseButtons.Left));
                Form service = Application.OpenForms.OfType<Service>().Single();
                Assert.False(service.Modal);
                service.Close();
                Assert.Equal(39, Items(form).Length);
            });
        }

        [Fact]
        public void ALowSupplyVoltageIsShownWithItsWarning()
        {
            WithForm(form =>
            {
                Choose(form, ECUHelper.ECUType.M7_9_7);
                // Voltage is read at connect. It is restored to 12.5 right after connecting, and
                // the label still shows the low reading.
                CoDiagnosticsDevice_ScanMasterCANClass.Voltage = 11.0;
                Ui.Get<Button>(form, "connectButton").PerformClick();
                CoDiagnosticsDevice_ScanMasterCANClass.Voltage = 12.5;
                Assert.Equal(Lookup(25958) + Lookup(25912) + Lookup(25920), Ui.Get<Label>(form, "powerSupplyLabel").Text);
            });
            // Outside the form, a ScanMaster device opens on the same port name, and a COM device
            // reports an empty supply check.
            CarAPIUtilities.CarAPIUtilities api = new CarAPIUtilities.CarAPIUtilities();
            Assert.True(api.OpenDevice(DeviceType.DT_SCANMASTER_CAN, Lookup(16656), ""));
            api.CloseDevice();
            Assert.True(api.OpenDevice(DeviceType.DT_COM, Lookup(16656), ""));
            Assert.Equal("", api.CheckPowerSupply());
        }
    }
}
