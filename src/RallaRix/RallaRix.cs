/*
 * Main window of a Windows Forms tool that, on construction, builds its title and status text from
 * a settings XML file in the user's application data folder, logs that text and shows it as the
 * window title. It then fills the ECU list, refreshes its state, sets the help layout and starts a
 * session. The static fields are shared by every instance of the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;
using CarAPILib;
using CarExchangeStorageLib;
using EcuAPILib;
using ServiceAPILib;
using ECUConfiguratorLib;

namespace RallaRix
{
    public partial class RallaRix : Form
    {
        private static bool IsLoaded;

        /// <summary>
        /// Default text, which the constructor also falls back to when the settings file cannot be
        /// read.
        /// </summary>
        private string statusText = StringTable.StringTable.Lookup(13624);

        private CoLogHelper logHelper = new CoLogHelperClass();

        private Stopwatch elapsedTimer = new Stopwatch();

        private ECUHelper ecuHelper;

        private static CarAPIUtilities.CarAPIUtilities carApiUtilities;

        private static IConnectionControl connectionControl;

        private static CarAPILib.CoSequenceExecutor sequenceExecutor;

        /// <summary>
        /// Cache of items keyed by an integer; starts empty.
        /// </summary>
        private Dictionary<int, CachedItem> pageEntries = new Dictionary<int, CachedItem>();

        private List<CarExchangeStorageLib.IExchangeStorage> exchangeStorages;

        private int storageIndex;

        private bool isBusy;

        private IContainer components;

        private Button connectButton;

        private Label statusLabel;

        private ProgressBar progressBar;

        private Button writeButton;

        private OpenFileDialog openFileDialog;

        private ComboBox portComboBox;

        private Label powerSupplyLabel;

        private Label infoLabel;

        private CheckBox stayOnTopCheckBox;

        private LinkLabel helpLinkLabel;

        private WebBrowser helpBrowser;

        private LinkLabel statusLink;

        private Button readButton;

        private SaveFileDialog saveFileDialog;

        private Label hintLabel;

        private Timer pollTimer;

        private Button utilitiesButton;

        public RallaRix()
        {
            InitializeComponent();
            // The path is joined by plain string concatenation, so any separator has to come from
            // the looked-up string.
            string settingsPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + StringTable.StringTable.Lookup(13702);
            XmlDocument xmlDocument = new XmlDocument();
            // A missing file, malformed XML or a missing node all land in the catch block. A
            // missing node does so because InnerText is read on a null result.
            try
            {
                xmlDocument.Load(settingsPath);
                statusText = StringTable.StringTable.Lookup(13766) + xmlDocument.SelectSingleNode(StringTable.StringTable.Lookup(13804)).InnerText;
            }
            catch (Exception)
            {
                statusText = StringTable.StringTable.Lookup(13624);
            }
            logHelper.Log(LogStringType.LST_INFO, statusText);
            this.Text = statusText;
            // These calls run after InitializeComponent, so the controls they use already exist.
            // The session is started last.
            PopulateEcuList();
            RefreshState();
            ApplyHelpLayout(false);
            InitializeSession();
        }
    }
}
