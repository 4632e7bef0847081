using System.Drawing;
using System.Windows.Forms;

namespace RallaRix
{
    public partial class RallaRix : Form
    {
        /// <summary>
        /// Lays out the compact window (300 x 165) with the help browser below it, shown when the
        /// window grows to 700 x 800, and wires the form's handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.portComboBox = new ComboBox();
            this.connectButton = new Button();
            this.readButton = new Button();
            this.writeButton = new Button();
            this.utilitiesButton = new Button();
            this.progressBar = new ProgressBar();
            this.statusLabel = new Label();
            this.infoLabel = new Label();
            this.hintLabel = new Label();
            this.powerSupplyLabel = new Label();
            this.stayOnTopCheckBox = new CheckBox();
            this.helpLinkLabel = new LinkLabel();
            this.statusLink = new LinkLabel();
            this.helpBrowser = new WebBrowser();
            this.openFileDialog = new OpenFileDialog();
            this.saveFileDialog = new SaveFileDialog();
            this.pollTimer = new Timer(this.components);
            this.SuspendLayout();
            this.portComboBox.DrawMode = DrawMode.OwnerDrawFixed;
            this.portComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.portComboBox.Location = new Point(6, 6);
            this.portComboBox.Size = new Size(272, 21);
            this.portComboBox.DrawItem += new DrawItemEventHandler(this.OnComboBoxDrawItem);
            this.portComboBox.SelectedIndexChanged += new System.EventHandler(this.OnFunctionSelectionChanged);
            this.portComboBox.DropDownClosed += new System.EventHandler(this.OnDropDownClosed);
            this.portComboBox.KeyPress += new KeyPressEventHandler(this.OnKeyPress);
            this.connectButton.Location = new Point(6, 32);
            this.connectButton.Size = new Size(66, 23);
            this.connectButton.Enabled = false;
            this.connectButton.Click += new System.EventHandler(this.ApplySelectedEcu);
            this.readButton.Location = new Point(74, 32);
            this.readButton.Size = new Size(66, 23);
            this.readButton.Enabled = false;
            this.readButton.Click += new System.EventHandler(this.OnSaveClick);
            this.writeButton.Location = new Point(142, 32);
            this.writeButton.Size = new Size(66, 23);
            this.writeButton.Enabled = false;
            this.writeButton.Click += new System.EventHandler(this.OnWriteClicked);
            this.utilitiesButton.Location = new Point(210, 32);
            this.utilitiesButton.Size = new Size(68, 23);
            this.utilitiesButton.Enabled = false;
            this.utilitiesButton.Click += new System.EventHandler(this.OnUtilitiesClicked);
            this.progressBar.Location = new Point(6, 60);
            this.progressBar.Size = new Size(272, 10);
            this.statusLabel.Location = new Point(6, 72);
            this.statusLabel.Size = new Size(180, 15);
            this.infoLabel.Location = new Point(190, 72);
            this.infoLabel.Size = new Size(88, 15);
            this.infoLabel.TextAlign = ContentAlignment.TopRight;
            this.hintLabel.Location = new Point(6, 87);
            this.hintLabel.Size = new Size(272, 15);
            this.powerSupplyLabel.Location = new Point(6, 102);
            this.powerSupplyLabel.Size = new Size(180, 15);
            this.stayOnTopCheckBox.Location = new Point(190, 101);
            this.stayOnTopCheckBox.Size = new Size(16, 16);
            this.stayOnTopCheckBox.CheckedChanged += new System.EventHandler(this.OnCheckBoxChanged);
            this.helpLinkLabel.Location = new Point(210, 102);
            this.helpLinkLabel.Size = new Size(16, 15);
            this.helpLinkLabel.Text = "?";
            this.helpLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.OnHelpLinkClicked);
            this.statusLink.Location = new Point(228, 102);
            this.statusLink.Size = new Size(50, 15);
            this.statusLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.OnStatusLinkClicked);
            this.helpBrowser.Location = new Point(6, 124);
            this.helpBrowser.Size = new Size(672, 630);
            this.helpBrowser.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pollTimer.Interval = 1000;
            this.pollTimer.Tick += new System.EventHandler(this.OnElapsedTimerTick);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Controls.AddRange(new Control[] { this.portComboBox, this.connectButton, this.readButton, this.writeButton, this.utilitiesButton, this.progressBar, this.statusLabel, this.infoLabel, this.hintLabel, this.powerSupplyLabel, this.stayOnTopCheckBox, this.helpLinkLabel, this.statusLink, this.helpBrowser });
            this.ResumeLayout(false);
        }
    }
}
