using System;
using System.Windows.Forms;
using CarAPILib;
using DiscoAPILib;
using ECUConfiguratorLib;
using ServiceAPILib;
using static StringTable.StringTable;

namespace RallaRix
{
    public partial class RallaRix : Form
    {
        /// <summary>
        /// Carries a sent step from the adapter's thread to UpdateProgress on the UI thread.
        /// </summary>
        private class StepProgressReporter
        {
            public uint currentStepIndex;

            public uint sequenceSize;

            public RallaRix Owner;

            public void ReportStep()
            {
                Owner.UpdateProgress(currentStepIndex, sequenceSize);
            }
        }

        /// <summary>
        /// Carries the result of a sent storage to HandleSessionState on the UI thread.
        /// </summary>
        private class ResultReporter
        {
            public bool succeeded;

            public RallaRix Owner;

            public void ReportResult()
            {
                Owner.HandleSessionState(succeeded);
            }
        }

        /// <summary>
        /// Clears the text selection of the combo box that raised the event.
        /// </summary>
        private class ComboBoxSelectionHandler
        {
            public object sender;

            public void ClearComboBoxSelection()
            {
                ((ComboBox)sender).SelectionLength = 0;
            }
        }

        /// <summary>
        /// The helper that builds the sequences of a unit type, or null for a group header.
        /// </summary>
        internal static ECUHelper CreateHelper(ECUHelper.ECUType type)
        {
            ECUHelper helper;
            switch (type)
            {
                case ECUHelper.ECUType.ME17_9_7_VAZ:
                case ECUHelper.ECUType.ME17_9_7_UAZ_M_E3:
                case ECUHelper.ECUType.ME17_9_7_UAZ_ME_E3:
                case ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4:
                    helper = new EcuWriteProtocol();
                    break;
                case ECUHelper.ECUType.ME17_9_7_Repair:
                case ECUHelper.ECUType.ME17_9_71:
                    helper = new EcuProtocols.EcuFlashProtocol();
                    break;
                case ECUHelper.ECUType.M7_9_7:
                    helper = new global::EcuWriteProtocol.WriteSequenceHelper();
                    break;
                case ECUHelper.ECUType.M7_9_8:
                    helper = new EcuFlashing.EcuWriter();
                    break;
                case ECUHelper.ECUType.M7_9_8_Repair:
                    helper = new EcuExchange.EcuExchangeProtocol();
                    break;
                case ECUHelper.ECUType.EMS3120:
                case ECUHelper.ECUType.EMS3125:
                    helper = new EcuDataAccess.EcuDataReader();
                    break;
                case ECUHelper.ECUType.EMS3132:
                    helper = new EcuDataExport.EcuDataExporter();
                    break;
                case ECUHelper.ECUType.M74_orCAN:
                    helper = new EcuProtocol.EcuProtocolHelper();
                    break;
                case ECUHelper.ECUType.M74_5:
                case ECUHelper.ECUType.M74_5_CAN:
                case ECUHelper.ECUType.M74_5_Repair:
                case ECUHelper.ECUType.M75:
                case ECUHelper.ECUType.M75_Repair:
                case ECUHelper.ECUType.Mikas12:
                case ECUHelper.ECUType.Mikas12_Repair:
                case ECUHelper.ECUType.M86_Protect:
                case ECUHelper.ECUType.M86_Protect_Repair:
                    helper = new EcuSequenceProtocol.EcuSequenceProtocolHelper();
                    break;
                case ECUHelper.ECUType.M86_OBD_NoProtect:
                case ECUHelper.ECUType.M86_NoProtect:
                    helper = new EcuWriting.EcuWriteHelper();
                    break;
                case ECUHelper.ECUType.Delphi_MR140:
                case ECUHelper.ECUType.Delphi_HV240:
                case ECUHelper.ECUType.Delphi_MR140_Repair:
                case ECUHelper.ECUType.Delphi_HV240_Repair:
                case ECUHelper.ECUType.Delphi_MT05_opdot2:
                    helper = new EcuDataExchange.EcuReadHelper();
                    break;
                default:
                    return null;
            }
            helper.ecuType = type;
            return helper;
        }

        /// <summary>
        /// The licence check: a unit is available when the dongle, found through the adapter's
        /// GUID, holds its licence index. The dongle is not asked while a unit is connected.
        /// </summary>
        private void RefreshState()
        {
            if (carApiUtilities.IsConnected)
            {
                return;
            }
            CoSenselockUtilityClass senselock = null;
            IDevice device = new CoDiscoAPIClass();
            string deviceId = Lookup(16656), version = Lookup(16670);
            if (device.InitEx(ref deviceId, ref version, DeviceOpenMode.DeviceComm, DeviceUpdateMode.DisUpdateCheck))
            {
                object guid = GetDeviceGuid(device);
                UninitDevice(device);
                senselock = new CoSenselockUtilityClass();
                if (!OpenSenselock(senselock, guid))
                {
                    senselock = null;
                }
            }
            foreach (object item in portComboBox.Items)
            {
                SetItemAvailable(item, senselock != null && !GetItemGroupItem(item) && senselock.CheckLicense(GetItemLicenseIndex(item)));
            }
            if (senselock != null)
            {
                CloseSenselock(senselock);
            }
            portComboBox.Invalidate();
        }

        /// <summary>
        /// Brings the controls up to the connection state: the unit list is locked while connected
        /// and its licences are checked again when not, the progress bar clears when disconnected,
        /// and the power-supply readout follows the adapter.
        /// </summary>
        private void RefreshControls()
        {
            bool connected = carApiUtilities.IsConnected;
            RefreshState();
            portComboBox.Enabled = !connected;
            if (!connected)
            {
                progressBar.Value = 0;
            }
            powerSupplyLabel.Text = (string)CheckCarPowerSupply(carApiUtilities);
        }

        /// <summary>
        /// Restores the unit chosen at the last connect, and lets a pending sequence proceed
        /// whenever the form is idle.
        /// </summary>
        private void InitializeSession()
        {
            RestoreSelectedItem();
            Application.Idle += OnApplicationIdle;
            Disposed += (sender, e) => Application.Idle -= OnApplicationIdle;
        }

        private void OnApplicationIdle(object sender, EventArgs e)
        {
            RunExchange();
        }

        /// <summary>
        /// Opens the ScanMaster CAN adapter, loads the unit's protocol, connects and hands the
        /// connection to the helper; a successful connect saves the unit as the one to restore
        /// and registers the help page on the loaded protocol's parameters.
        /// </summary>
        private void TryConnect(ECUHelper.ECUType type)
        {
            ComboBoxItem item = (ComboBoxItem)portComboBox.SelectedItem;
            ECUHelper helper = CreateHelper(type);
            if (helper == null || item == null || !item.IsSelectable)
            {
                return;
            }
            if (!OpenCarDevice(carApiUtilities, DeviceType.DT_SCANMASTER_CAN, Lookup(16656), string.Empty))
            {
                MessageBox.Show(Lookup(20616) + Lookup(16656) + Lookup(20680), Lookup(6718));
                return;
            }
            if (!LoadEcuProtocol(helper, carApiUtilities))
            {
                CloseCarDevice(carApiUtilities);
                return;
            }
            connectionControl = (IConnectionControl)GetConnectionControl(GetPrioritySender(carApiUtilities.protocolManager));
            sequenceExecutor = (CoSequenceExecutor)GetSequenceExecutor(GetExchange(connectionControl));
            AddConnectionStateHandler(connectionControl, new _IConnectionControlEvents_OnChangeConnectionStateEventHandler(OnConnectionStateChanged));
            AddSequenceStepHandler(sequenceExecutor, new _ISequenceExecutorEvents_OnSequenceStepEventHandler(UpdateProgressStep));
            AddSequenceCompleteHandler(sequenceExecutor, new _ISequenceExecutorEvents_OnSequenceCompleteEventHandler(ReportStepResult));
            string error;
            if (!ConnectDevice(connectionControl) || !helper.OnECUConnected(out error))
            {
                Disconnect();
                return;
            }
            ecuHelper = helper;
            SaveSelectedItem(item);
            RunInitialization();
            RefreshControls();
        }

        /// <summary>
        /// Ends the session: the connection and the adapter are closed and a pending sequence is
        /// dropped.
        /// </summary>
        private void Disconnect()
        {
            if (connectionControl != null)
            {
                RemoveConnectionStateHandler(connectionControl, new _IConnectionControlEvents_OnChangeConnectionStateEventHandler(OnConnectionStateChanged));
                RemoveSequenceStepHandler(sequenceExecutor, new _ISequenceExecutorEvents_OnSequenceStepEventHandler(UpdateProgressStep));
                RemoveSequenceCompleteHandler(sequenceExecutor, new _ISequenceExecutorEvents_OnSequenceCompleteEventHandler(ReportStepResult));
                DisconnectDevice(connectionControl);
            }
            CloseCarDevice(carApiUtilities);
            ecuHelper = null;
            exchangeStorages = null;
            isBusy = false;
            StopPolling();
            RefreshControls();
        }

        private void OnConnectionStateChanged(ConnectionState state)
        {
            BeginControlInvoke(this, new MethodInvoker(RefreshControls));
        }

        private void LoadHelp(ComboBoxItem item)
        {
            if (item != null)
            {
                NavigateToItem(item);
            }
        }

        /// <summary>
        /// Shows the item's hint, the fifth argument it was made with.
        /// </summary>
        private void UpdateStatus(ComboBoxItem item)
        {
            hintLabel.Text = item == null ? "" : item.HelpPath;
        }

        /// <summary>
        /// Registers the form on the response parameters of the protocol's group that fills the
        /// help page's value element, keeping them in pageEntries; earlier registrations are
        /// dropped first.
        /// </summary>
        private void BuildEntryReport()
        {
            foreach (CachedItem cached in pageEntries.Values)
            {
                RemoveChangeValueHandler(cached.ResponseParameter, new _IResponseParameterEvents_OnChangeValueEventHandler(OnResponseValueChanged));
                RemoveResponseListener(cached.ResponseParameter, this);
            }
            pageEntries.Clear();
            if (GetProtocol(carApiUtilities.protocolManager) == null)
            {
                return;
            }
            object group = FindGroupByName(GetParameterGroupsList(GetProtocolParameters(GetProtocol(carApiUtilities.protocolManager))), Lookup(18646));
            if (group == null)
            {
                return;
            }
            object units = GetGroupUnitsList(group);
            for (uint i = 0; i < GetUnitsListCount(units); i++)
            {
                object unit = GetUnitsListItem(units, i);
                for (uint j = 0; j < GetUnitCount(unit); j++)
                {
                    CoResponseParameter parameter = (CoResponseParameter)GetUnitItem(unit, j);
                    SetResponseTag(parameter, GetResponseMapCount(pageEntries));
                    AddChangeValueHandler(parameter, new _IResponseParameterEvents_OnChangeValueEventHandler(OnResponseValueChanged));
                    AddResponseListener(parameter, this);
                    pageEntries[GetResponseTag(parameter)] = new CachedItem { ResponseParameter = parameter };
                }
            }
        }

        /// <summary>
        /// Keeps the changed value and puts every parameter's value into the help page.
        /// </summary>
        private void OnResponseValueChanged(IResponseParameter parameter, string value)
        {
            CachedItem changed = pageEntries[GetResponseTag(parameter)];
            changed.Payload = value;
            pageEntries[GetResponseTag(parameter)] = changed;
            string report = "";
            foreach (CachedItem cached in pageEntries.Values)
            {
                report += GetResponseAbbreviation(cached.ResponseParameter) + " " + cached.Payload + "\n";
            }
            BeginInvoke(new Action<string>(SetElementValue), report);
        }
    }
}
