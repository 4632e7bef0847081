/*
 * Shows a two-tab dialog for a device license and a diagnostic log. Outside opened-device mode,
 * loading the form reads the device GUID through the device API, opens the utility object with
 * that GUID, and fills the license-state and serial labels. In opened-device mode the license
 * panel is disabled and the log tab is selected. Loading a license file repeats the GUID-then-open
 * sequence, has the utility check the chosen XML file, uploads it only when it is complete, and
 * then reruns the load handler to refresh the labels. The log links write a log through a log
 * helper, which also receives exported exchange storage XML when a connection control was
 * supplied.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DiscoAPILib;
using ServiceAPILib;
namespace RallaRix
{
    public class Service : Form
    {
        private System.ComponentModel.IContainer components;
        private OpenFileDialog openFileDialog1;
        private SaveFileDialog saveFileDialog1;
        private TabControl tabControl1;
        private TabPage license_tabPage;
        private TabPage log_tabPage;
        private LinkLabel saveLog_linkLabel;
        private Panel license_panel;
        private Label eid_label;
        private LinkLabel loadLicenseFile_linkLabel;
        private Label licenseFileState_label;
        private LinkLabel copyLicenseUrl_linkLabel;
        private Label licenseFileState_text;
        private Label eid_text;
        private StatusStrip statusStrip1;
        /// <summary>
        /// When true, Service_Load skips all device access and leaves the license panel disabled.
        /// </summary>
        private bool m_OpenedDeviceMode;
        /// <summary>
        /// May be null; ExportLog then writes the log without posting exchange storage data.
        /// </summary>
        private CarAPILib.IConnectionControl m_ConnectionControl;

        public Service(bool openedDeviceMode, CarAPILib.IConnectionControl connectionControl)
        {
            InitializeComponent();
            m_OpenedDeviceMode = openedDeviceMode;
            m_ConnectionControl = connectionControl;
        }

        /// <summary>
        /// Both public entry points show the same modal dialog; Service_Load decides which tab is
        /// selected.
        /// </summary>
        public void ShowAdvanced() => ShowDialog();

        public void Execute() => ShowDialog();

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.openFileDialog1 = new OpenFileDialog();
            this.saveFileDialog1 = new SaveFileDialog();
            this.tabControl1 = new TabControl();
            this.license_tabPage = new TabPage();
            this.license_panel = new Panel();
            this.eid_label = new Label();
            this.loadLicenseFile_linkLabel = new LinkLabel();
            this.licenseFileState_label = new Label();
            this.copyLicenseUrl_linkLabel = new LinkLabel();
            this.licenseFileState_text = new Label();
            this.eid_text = new Label();
            this.log_tabPage = new TabPage();
            this.statusStrip1 = new StatusStrip();
            this.saveLog_linkLabel = new LinkLabel();
            this.tabControl1.SuspendLayout();
            this.license_tabPage.SuspendLayout();
            this.license_panel.SuspendLayout();
            this.log_tabPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = StringTable.StringTable.Lookup(19736);
            this.openFileDialog1.Filter = StringTable.StringTable.Lookup(19770);
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.DefaultExt = StringTable.StringTable.Lookup(19838);
            this.saveFileDialog1.Filter = StringTable.StringTable.Lookup(19848);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.license_tabPage);
            this.tabControl1.Controls.Add(this.log_tabPage);
            this.tabControl1.Dock = DockStyle.Fill;
            this.tabControl1.Location = new Point(0, 0);
            this.tabControl1.Name = StringTable.StringTable.Lookup(19904);
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new Size(486, 126);
            this.tabControl1.TabIndex = 7;
            // 
            // license_tabPage
            // 
            this.license_tabPage.Controls.Add(this.license_panel);
            this.license_tabPage.Location = new Point(4, 22);
            this.license_tabPage.Name = StringTable.StringTable.Lookup(19942);
            this.license_tabPage.Padding = new Padding(3);
            this.license_tabPage.Size = new Size(478, 100);
            this.license_tabPage.TabIndex = 0;
            this.license_tabPage.Text = StringTable.StringTable.Lookup(19978);
            this.license_tabPage.UseVisualStyleBackColor = true;
            // 
            // license_panel
            // 
            this.license_panel.Controls.Add(this.eid_label);
            this.license_panel.Controls.Add(this.loadLicenseFile_linkLabel);
            this.license_panel.Controls.Add(this.licenseFileState_label);
            this.license_panel.Controls.Add(this.copyLicenseUrl_linkLabel);
            this.license_panel.Controls.Add(this.licenseFileState_text);
            this.license_panel.Controls.Add(this.eid_text);
            this.license_panel.Dock = DockStyle.Fill;
            this.license_panel.Location = new Point(3, 3);
            this.license_panel.Name = StringTable.StringTable.Lookup(20010);
            this.license_panel.Size = new Size(472, 94);
            this.license_panel.TabIndex = 0;
            // 
            // eid_label
            // 
            this.eid_label.AutoSize = true;
            this.eid_label.Location = new Point(5, 9);
            this.eid_label.Name = StringTable.StringTable.Lookup(20042);
            this.eid_label.Size = new Size(150, 13);
            this.eid_label.TabIndex = 8;
            this.eid_label.Text = StringTable.StringTable.Lookup(20058);
            // 
            // loadLicenseFile_linkLabel
            // 
            this.loadLicenseFile_linkLabel.AutoSize = true;
            this.loadLicenseFile_linkLabel.Location = new Point(166, 55);
            this.loadLicenseFile_linkLabel.Name = StringTable.StringTable.Lookup(20112);
            this.loadLicenseFile_linkLabel.Size = new Size(147, 13);
            this.loadLicenseFile_linkLabel.TabIndex = 11;
            this.loadLicenseFile_linkLabel.TabStop = true;
            this.loadLicenseFile_linkLabel.Text = StringTable.StringTable.Lookup(20168);
            this.loadLicenseFile_linkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.loadLicenseFile_LinkClicked);
            // 
            // licenseFileState_label
            // 
            this.licenseFileState_label.AutoSize = true;
            this.licenseFileState_label.Location = new Point(5, 31);
            this.licenseFileState_label.Name = StringTable.StringTable.Lookup(19240);
            this.licenseFileState_label.Size = new Size(150, 13);
            this.licenseFileState_label.TabIndex = 6;
            this.licenseFileState_label.Text = StringTable.StringTable.Lookup(20220);
            // 
            // copyLicenseUrl_linkLabel
            // 
            this.copyLicenseUrl_linkLabel.AutoSize = true;
            this.copyLicenseUrl_linkLabel.Location = new Point(5, 55);
            this.copyLicenseUrl_linkLabel.Name = StringTable.StringTable.Lookup(20274);
            this.copyLicenseUrl_linkLabel.Size = new Size(148, 13);
            this.copyLicenseUrl_linkLabel.TabIndex = 10;
            this.copyLicenseUrl_linkLabel.TabStop = true;
            this.copyLicenseUrl_linkLabel.Text = StringTable.StringTable.Lookup(20308);
            this.copyLicenseUrl_linkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.copyLicenseUrl_LinkClicked);
            // 
            // licenseFileState_text
            // 
            this.licenseFileState_text.AutoSize = true;
            this.licenseFileState_text.Location = new Point(161, 31);
            this.licenseFileState_text.Name = StringTable.StringTable.Lookup(20360);
            this.licenseFileState_text.Size = new Size(10, 13);
            this.licenseFileState_text.TabIndex = 7;
            this.licenseFileState_text.Text = StringTable.StringTable.Lookup(20406);
            // 
            // eid_text
            // 
            this.eid_text.AutoSize = true;
            this.eid_text.Location = new Point(161, 9);
            this.eid_text.Name = StringTable.StringTable.Lookup(20412);
            this.eid_text.Size = new Size(10, 13);
            this.eid_text.TabIndex = 9;
            this.eid_text.Text = StringTable.StringTable.Lookup(20406);
            // 
            // log_tabPage
            // 
            this.log_tabPage.Controls.Add(this.statusStrip1);
            this.log_tabPage.Controls.Add(this.saveLog_linkLabel);
            this.log_tabPage.Location = new Point(4, 22);
            this.log_tabPage.Name = StringTable.StringTable.Lookup(20442);
            this.log_tabPage.Padding = new Padding(3);
            this.log_tabPage.Size = new Size(478, 100);
            this.log_tabPage.TabIndex = 1;
            this.log_tabPage.Text = StringTable.StringTable.Lookup(20466);
            this.log_tabPage.UseVisualStyleBackColor = true;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Location = new Point(3, 75);
            this.statusStrip1.Name = StringTable.StringTable.Lookup(20490);
            this.statusStrip1.Size = new Size(472, 22);
            this.statusStrip1.TabIndex = 8;
            this.statusStrip1.Text = StringTable.StringTable.Lookup(20490);
            // 
            // saveLog_linkLabel
            // 
            this.saveLog_linkLabel.AutoSize = true;
            this.saveLog_linkLabel.Location = new Point(170, 35);
            this.saveLog_linkLabel.Name = StringTable.StringTable.Lookup(20518);
            this.saveLog_linkLabel.Size = new Size(120, 13);
            this.saveLog_linkLabel.TabIndex = 7;
            this.saveLog_linkLabel.TabStop = true;
            this.saveLog_linkLabel.Text = StringTable.StringTable.Lookup(20554);
            this.saveLog_linkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.saveLog_LinkClicked);
            // 
            // Service
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(486, 126);
            this.Controls.Add(this.tabControl1);
            this.Name = StringTable.StringTable.Lookup(20598);
            this.Text = StringTable.StringTable.Lookup(19412);
            this.Load += new EventHandler(this.Service_Load);
            this.tabControl1.ResumeLayout(false);
            this.license_tabPage.ResumeLayout(false);
            this.license_panel.ResumeLayout(false);
            this.license_panel.PerformLayout();
            this.log_tabPage.ResumeLayout(false);
            this.log_tabPage.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Also called directly with null arguments after a successful license upload, so it must
        /// not read sender or e.
        /// </summary>
        private void Service_Load(object sender, EventArgs e)
        {
            if (m_OpenedDeviceMode)
            {
                license_panel.Enabled = false;
                // Tab pages are found by the Name values assigned in InitializeComponent, so these
                // lookup keys must match those assignments.
                tabControl1.SelectedTab = tabControl1.TabPages[StringTable.StringTable.Lookup(20442)];
            }
            else
            {
                UpdateDevice();
                license_panel.Enabled = true;
                tabControl1.SelectedTab = tabControl1.TabPages[StringTable.StringTable.Lookup(19942)];
            }
        }
        /// <summary>
        /// The GUID is read in a short device-API session that is uninitialised before the utility
        /// is opened with it. On an init or open failure a message is shown and the labels keep
        /// their previous text.
        /// </summary>
        private void UpdateDevice()
        {
            IDevice dev = new CoDiscoAPIClass();
            string camId = StringTable.StringTable.Lookup(16656), camVersion = StringTable.StringTable.Lookup(16670);
            // camId is passed by ref, so the failure message shows its value as left by InitEx.
            if (!dev.InitEx(ref camId, ref camVersion, DeviceOpenMode.DeviceComm, DeviceUpdateMode.DisUpdateCheck))
            {
                MessageBox.Show(StringTable.StringTable.Lookup(20616) + camId + StringTable.StringTable.Lookup(20680), StringTable.StringTable.Lookup(6718), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            byte[] guid = (byte[])dev.GUID;
            dev.Uninit();

            CoSenselockUtilityClass SenselockUtility = new CoSenselockUtilityClass();
            try
            {
                if (!SenselockUtility.Open(guid))
                {
                    MessageBox.Show("Fail to open device. Please, check Sense");
                    return;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Exception received Please, check Sense");
                return;
            }
            string sUpdateIndex = "";
            bool bShowSerial = false;
            #region Updating Device
            // Every listed state shows the serial; only the default hides it. Only a complete
            // license file also builds a suffix from a looked-up prefix and the update index.
            LicenseFileStateInfo licFileState = SenselockUtility.LicenseFileState;
            switch (licFileState)
            {
                case LicenseFileStateInfo.LicenseFileNotPresent:
                    licenseFileState_text.Text = StringTable.StringTable.Lookup(20882);
                    bShowSerial = true;
                    break;
                case LicenseFileStateInfo.NoUPROMILE:
                    licenseFileState_text.Text = StringTable.StringTable.Lookup(20818);
                    bShowSerial = true;
                    break;
                case LicenseFileStateInfo.Fake:
                    licenseFileState_text.Text = StringTable.StringTable.Lookup(20746);
                    bShowSerial = true;
                    break;
                case LicenseFileStateInfo.LicenseFileComplete:
                    licenseFileState_text.Text = StringTable.StringTable.Lookup(20936);
                    // Show license file update id
                    sUpdateIndex = StringTable.StringTable.Lookup(20996) + SenselockUtility.LicenseFileUpdateIndex;
                    bShowSerial = true;
                    break;
                default:
                    licenseFileState_text.Text = StringTable.StringTable.Lookup(21002);
                    bShowSerial = false;
                    break;
            }
            #endregion
            if (bShowSerial)
            {
                // Each serial byte is formatted with a looked-up format string, the pieces are
                // joined with no separator, and the update suffix is appended; the suffix is empty
                // unless the file is complete.
                eid_text.Text = string.Join(string.Empty, Array.ConvertAll<byte, string>((byte[])SenselockUtility.deviceSerial, b => b.ToString(StringTable.StringTable.Lookup(22138)))) + sUpdateIndex;
            }
            else
            {
                // copyLicenseUrl_LinkClicked compares against this placeholder to refuse copying.
                eid_text.Text = StringTable.StringTable.Lookup(20406);
            }
            SenselockUtility.Close();
        }
        /// <summary>
        /// Cancelling the file dialog returns before any device access happens.
        /// </summary>
        private void loadLicenseFile_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (openFileDialog1.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            IDevice dev = new CoDiscoAPIClass();
            string camId = StringTable.StringTable.Lookup(16656), camVersion = StringTable.StringTable.Lookup(16670);

            if (!dev.InitEx(ref camId, ref camVersion, DeviceOpenMode.DeviceComm, DeviceUpdateMode.DisUpdateCheck))
            {
                MessageBox.Show(StringTable.StringTable.Lookup(20616) + camId + StringTable.StringTable.Lookup(20680), StringTable.StringTable.Lookup(6718), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            byte[] guid = (byte[])dev.GUID;
            dev.Uninit();

            CoSenselockUtilityClass SenselockUtility = new CoSenselockUtilityClass();
            try
            {
                if (!SenselockUtility.Open(guid))
                {
                    MessageBox.Show("Fail to open device. Please, check Sense");
                    return;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Exception received Please, check Sense");
                return;
            }
            MSXML2.IXMLDOMDocument LicFileXmlDoc = new MSXML2.DOMDocumentClass();
            // External references in the chosen file are not resolved while it loads.
            LicFileXmlDoc.resolveExternals = false;
            try
            {
                LicFileXmlDoc.load(openFileDialog1.FileName);
            }
            catch (Exception)
            {
                // The utility is already open at this point, so it is closed before returning.
                MessageBox.Show("License File Upgrade Failed. Exception received");
                SenselockUtility.Close();
                return;
            }
            // The document's first child node is what the utility checks here and later uploads.
            LicenseFileStateInfo licFileContentState = SenselockUtility.CheckUpdateFile((ServiceAPILib.IXMLDOMNode)LicFileXmlDoc.firstChild);
            switch (licFileContentState)
            {
                case LicenseFileStateInfo.LicenseFileNotPresent:
                    MessageBox.Show(StringTable.StringTable.Lookup(21478));
                    break;
                case LicenseFileStateInfo.Fake:
                    MessageBox.Show(StringTable.StringTable.Lookup(21570));
                    break;
                case LicenseFileStateInfo.Tempered:
                    MessageBox.Show(StringTable.StringTable.Lookup(21664));
                    break;
                case LicenseFileStateInfo.LicenseFileComplete:
                    break;
                default:
                    MessageBox.Show(StringTable.StringTable.Lookup(21740));
                    break;
            }
            // Only a complete file is uploaded. The utility is closed before Service_Load runs,
            // because that call opens the device again to refresh the labels.
            if (licFileContentState == LicenseFileStateInfo.LicenseFileComplete)
            {
                SenselockUtility.UploadUpdate((ServiceAPILib.IXMLDOMNode)LicFileXmlDoc.firstChild);
                SenselockUtility.Close();
                Service_Load(null, null);
                MessageBox.Show(StringTable.StringTable.Lookup(21818));
            }
            else
            {
                // Every rejected file still closes the utility after its message has been shown.
                SenselockUtility.Close();
            }
        }

        /// <summary>
        /// Refuses while eid_text shows the placeholder. Otherwise the serial text, including any
        /// update-index suffix, is placed between two looked-up strings, copied to the clipboard
        /// and shown to the user.
        /// </summary>
        private void copyLicenseUrl_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (StringTable.StringTable.Lookup(20406) == eid_text.Text)
            {
                MessageBox.Show(StringTable.StringTable.Lookup(21048));
                return;
            }
            string url = StringTable.StringTable.Lookup(21132) + eid_text.Text + StringTable.StringTable.Lookup(21156);
            Clipboard.SetText(url);

            MessageBox.Show(StringTable.StringTable.Lookup(21162) + url);
        }
        private void saveLog_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // A right click skips the save dialog, writes to a fixed path and opens the result.
            if (e.Button == MouseButtons.Right)
            {
                SaveAndOpenLogFile();
                return;
            }
            // A cancelled save dialog writes nothing and shows no message.
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                string fileName = saveFileDialog1.FileName;
                ExportLog(fileName);
                MessageBox.Show(StringTable.StringTable.Lookup(21878) + fileName, StringTable.StringTable.Lookup(21958));
            }
        }

        public void SaveAndOpenLogFile()
        {
            // The path is an environment variable's value followed by a looked-up file name.
            // Process.Start then opens that file with its associated application.
            string logFile = Environment.GetEnvironmentVariable(StringTable.StringTable.Lookup(21980)) + StringTable.StringTable.Lookup(21992);
            ExportLog(logFile);
            Process.Start(logFile);
        }

        /// <summary>
        /// The log helper collects any posted data first; ExportToFile runs last, whether or not a
        /// connection control exists.
        /// </summary>
        private void ExportLog(string fileName)
        {
            ILogHelper logHelper = new CoLogHelperClass();
            if (m_ConnectionControl != null)
            {
                // The connection's exchange storage is cast to its storage interface and exported
                // as an XML node.
                CarExchangeStorageLib.IXMLDOMNode storageXml = (CarExchangeStorageLib.IXMLDOMNode)((CarExchangeStorageLib.IExchangeStorage)m_ConnectionControl.Exchange.exchangeStorage).ExportToXML();
                UTF8Encoding encoding = new UTF8Encoding(true);
                // The storage XML text, prefixed with a looked-up string, is encoded as UTF-8 and
                // posted under a looked-up key.
                logHelper.PostData(StringTable.StringTable.Lookup(22018), encoding.GetBytes(StringTable.StringTable.Lookup(22054) + storageXml.xml));
            }
            logHelper.ExportToFile(fileName);
        }
    }
}
