using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CarAPILib;
using Xunit;
using static StringTable.StringTable;

namespace RallaRix.Tests
{
    /// <summary>
    /// openedDeviceMode false opens on the licence tab with its panel enabled. true opens on the
    /// log tab with the panel disabled.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Opens the Service window as the main window creates it and runs the test on it.
        /// </summary>
        private static void WithService(bool openedDeviceMode, IConnectionControl connection, Action<Service> test)
        {
            Ui.Run(() =>
            {
                using (Service service = new Service(openedDeviceMode, connection))
                {
                    service.Show();
                    test(service);
                }
            });
        }

        private static LinkLabelLinkClickedEventArgs Click(Service service, string link, MouseButtons button)
        {
            return new LinkLabelLinkClickedEventArgs(Ui.Get<LinkLabel>(service, link).Links[0], button);
        }

        private static string DongleId()
        {
            // The expected id is one looked-up piece repeated 16 times.
            return string.Concat(Enumerable.Repeat(Lookup(22138), 16));
        }

        [Fact]
        public void TheLicenceTabShowsTheDongleStateAndTheIdFromItsSerial()
        {
            WithService(false, null, service =>
            {
                Assert.Equal(Lookup(20882), Ui.Get<Label>(service, "licenseFileState_text").Text);
                Assert.Equal(DongleId(), Ui.Get<Label>(service, "eid_text").Text);
                Assert.True(Ui.Get<Panel>(service, "license_panel").Enabled);
                Assert.Same(Ui.Get<TabPage>(service, "license_tabPage"), Ui.Get<TabControl>(service, "tabControl1").SelectedTab);
            });
        }

        [Fact]
        public void ALicenceFileIsReadAndRefusedByTheDongle()
        {
            // The file carries update index 2. The dongle refuses it, and the refusal is the
            // second of exactly two dialog texts.
            string file = Ui.TempFile(System.Text.Encoding.UTF8.GetBytes("<licence><update index=\"2\"/></licence>"));
            WithService(false, null, service =>
            {
                Ui.Get<OpenFileDialog>(service, "openFileDialog1").FileName = file;
                using (Ui.Dialogs dialogs = Ui.Answer(DialogResult.OK))
                {
                    Ui.Call(service, "loadLicenseFile_LinkClicked", service, Click(service, "loadLicenseFile_linkLabel", MouseButtons.Left));
                    Assert.Equal(Lookup(21570), dialogs.Texts[1]);
                    Assert.Equal(2, dialogs.Texts.Count);
                }
            });
        }

        [Fact]
        public void CopyLinkPutsTheRequestLinkWithTheIdOnTheClipboard()
        {
            WithService(false, null, service =>
            {
                using (Ui.Dialogs dialogs = Ui.Answer(DialogResult.OK))
                {
                    Ui.Call(service, "copyLicenseUrl_LinkClicked", service, Click(service, "copyLicenseUrl_linkLabel", MouseButtons.Left));
                    // The link is prefix, then id, then suffix. The confirmation repeats it after
                    // its own text.
                    string url = Lookup(21132) + DongleId() + Lookup(21156);
                    Assert.Equal(url, Clipboard.GetText());
                    Assert.Equal(new[] { Lookup(21162) + url }, dialogs.Texts);
                }
            });
        }

        [Fact]
        public void CopyLinkWithoutAnIdIsRefused()
        {
            WithService(true, null, service =>
            {
                // A known clipboard value shows that a refused copy leaves the clipboard
                // untouched.
                Clipboard.SetText("before");
                Assert.False(Ui.Get<Panel>(service, "license_panel").Enabled);
                Assert.Same(Ui.Get<TabPage>(service, "log_tabPage"), Ui.Get<TabControl>(service, "tabControl1").SelectedTab);
                using (Ui.Dialogs dialogs = Ui.Answer(DialogResult.OK))
                {
                    Ui.Call(service, "copyLicenseUrl_LinkClicked", service, Click(service, "copyLicenseUrl_linkLabel", MouseButtons.Left));
                    Assert.Equal(new[] { Lookup(21048) }, dialogs.Texts);
                }
                Assert.Equal("before", Clipboard.GetText());
            });
        }

        [Fact]
        public void SaveLogWritesTheWholeLogWithTheLastSentStorage()
        {
            CarAPIUtilities.CarAPIUtilities api = new CarAPIUtilities.CarAPIUtilities();
            api.OpenDevice(DeviceType.DT_SCANMASTER_CAN, Lookup(16656), "");
            IConnectionControl connection = (IConnectionControl)((IPrioritySender)api.protocolManager.PrioritySender).ConnectionControl;
            // The connection is opened before the Service window is built so that the window can
            // read what was last sent on it.
            connection.Connect();
            CarExchangeStorageLib.IExchangeStorage storage = new CarExchangeStorageLib.CoExchangeStorageClass();
            // Service id 0x31 with data 01 02 appears in the log as "> 31 0102".
            new Kwp2000Exchange.KwpExchangeBuilder(default(CarExchangeStorageLib.KWP2000Packet_PacketType)).StoreExchange(storage, 0x31, new byte[] { 1, 2 }, new byte[] { 1 }, false);
            ManualResetEvent sent = new ManualResetEvent(false);
            ((_ISequenceExecutorEvents_Event)connection.Exchange.SequenceExecutor).OnSequenceComplete += (s, sender, success) => sent.Set();
            ((IKWP2000Exchange)connection.ProtocolExchange).SendKWP2000Exchange((CarAPILib.IExchangeStorage)storage, "test", false, 0, 0);
            // The test waits up to 10 s for the sequence to complete so that this storage is the
            // last one sent before the log is saved.
            Assert.True(sent.WaitOne(10000));
            // The log is saved under a fixed name in the temp folder. The second dialog text is a
            // prefix followed by that path.
            string file = Path.Combine(Path.GetDirectoryName(Ui.TempFile(new byte[0])), "log.txt");
            WithService(true, connection, service =>
            {
                Ui.Get<SaveFileDialog>(service, "saveFileDialog1").FileName = file;
                using (Ui.Dialogs dialogs = Ui.Answer(DialogResult.OK))
                {
                    Ui.Call(service, "saveLog_LinkClicked", service, Click(service, "saveLog_linkLabel", MouseButtons.Left));
                    Assert.Equal(Lookup(21878) + file, dialogs.Texts[1]);
                }
            });
            string log = File.ReadAllText(file);
            Assert.Contains("> 31 0102", log);
            Assert.Contains(Lookup(22054) + "<ExchangeStorage><Exchange type=\"C_PACKET_KWP2000\"><Request sid=\"31\" data=\"0102\" />", log);
            api.CloseDevice();
        }

        [Fact]
        public void ARightClickWritesTheLogToTheFixedPlace()
        {
            string folder = Path.GetDirectoryName(Ui.TempFile(new byte[0]));
            // The variable points the fixed log place at the temp folder and ends in a separator.
            // The file is then read from that folder under its fixed name.
            Environment.SetEnvironmentVariable(Lookup(21980), folder + "/");
            // A marker line is logged first, so finding it in the file shows that the right click
            // wrote the log.
            new ServiceAPILib.CoLogHelperClass().LogString(ServiceAPILib.LogStringType.Info, "right click");
            WithService(true, null, service =>
            {
                // Mono has no shell to open a document with, so the open after the write fails here.
                Record.Exception(() => Ui.Call(service, "saveLog_LinkClicked", service, Click(service, "saveLog_linkLabel", MouseButtons.Right)));
            });
            Assert.Contains("right click", File.ReadAllText(Path.Combine(folder, Lookup(21992))));
        }
    }
}
