using CarAPIUtilities;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RallaRix
{
    public partial class RallaRix : Form
    {
        #region RunExchange

        /// <resume>
        /// Sends the current exchange of the sequence on the vehicle.  The protocol
        /// used depends on the packet type of the exchange, or on the connection's
        /// protocol when the packet holds no exchange data.
        /// </resume>
        private void RunExchange()
        {
            if (null == exchangeStorages)
                return;

            if (exchangeStorages.Count == 0)
                return;

            // A send is still outstanding. HandleSessionState clears isBusy before the next
            // exchange may go out, so at most one exchange is in flight.
            if (isBusy)
                return;

            // Only the first item of the current storage is read, so each storage must hold at
            // least one exchange. An empty one stops the sequence here without a message.
            if (0 >= exchangeStorages[storageIndex].Count)
                return;

            // Time the sequence from its first exchange.
            if (storageIndex == 0)
            {
                // The timer restarts only on the first exchange, so the elapsed time covers the
                // whole sequence rather than a single exchange.
                elapsedTimer.Reset();
                elapsedTimer.Start();
            }
            pollTimer.Enabled = true;

            // Get the current exchange.
            CarExchangeStorageLib.IExchangeData exchange = (CarExchangeStorageLib.IExchangeData)exchangeStorages[storageIndex][0];

            // A script packet carries the exchange data to send.
            if (CarExchangeStorageLib.Packet_PacketType.C_PACKET_SCRIPT == exchange.PacketType)
                exchange = (CarExchangeStorageLib.IExchangeData)(exchange as CarExchangeStorageLib.IScriptableExchangeData).ExchangeData;

            // This stays false for packet types other than KWP2000 and ISO15765, and for
            // connection protocols not listed below. That leads to the abort branch.
            bool bSent = false;
            if (null != exchange)
            {
                CarExchangeStorageLib.Packet_PacketType packetType = exchange.PacketType;
                if (packetType == CarExchangeStorageLib.Packet_PacketType.C_PACKET_KWP2000)
                    bSent = TryKwp2000Exchange();
                else if (packetType == CarExchangeStorageLib.Packet_PacketType.C_PACKET_ISO15765)
                    bSent = TryIsoTpExchange();
            }
            else
            {
                // The packet holds no exchange data, so the protocol of the active connection
                // decides how to send.
                switch (connectionControl.ProtocolType)
                {
                    case CarAPILib.ProtocolType.C_PROTOCOL_KWP2000:
                        bSent = TryKwp2000Exchange();
                        break;
                    case CarAPILib.ProtocolType.C_PROTOCOL_ISO15765:
                        bSent = TryIsoTpExchange();
                        break;
                    case CarAPILib.ProtocolType.C_PROTOCOL_SCRIPT:
                        bSent = TryScriptExchange();
                        break;
                    default:
                        break;
                }
            }

            if (bSent)
            {
                // For example, storageIndex 2 of 5 storages shows "3" and "5", since the count
                // shown is one-based.
                infoLabel.Text = (storageIndex + 1) + StringTable.StringTable.Lookup(17924) + exchangeStorages.Count;
                isBusy = true;
            }
            else
            {
                string protocolName = carApiUtilities.ProtocolName;
                // The protocol name is appended only when it is not empty.
                string messageToShow = StringTable.StringTable.Lookup(17844) + (storageIndex + 1) + StringTable.StringTable.Lookup(17902) + exchangeStorages.Count
                    + ("" == protocolName ? "" : StringTable.StringTable.Lookup(17914) + protocolName);
                MessageBox.Show(messageToShow);

                // Abort the sequence to stop sending all other messages in the list.
                exchangeStorages = null;
                isBusy = false;
                StopPolling();
            }
        }

        #endregion

        #region Send Specific Methods

        /// <summary>
        /// The connection must implement IKWP2000 and its ProtocolExchange must implement
        /// IKWP2000Exchange. Otherwise the casts throw before anything is sent.
        /// </summary>
        private bool TryKwp2000Exchange()
        {
            // Set to failed since this may not be the correct connection type.  If
            // it is correct this will return with status of success or not.
            bool bSuccess = false;

            // Setup the KWP2000 related information.
            var kwp2000Helper = (CarAPILib.IKWP2000)connectionControl;
            var kwp2000Exchanger = (CarAPILib.IKWP2000Exchange)connectionControl.ProtocolExchange;

            // Send the exchange.
            bSuccess = kwp2000Exchanger.SendKWP2000Exchange((CarAPILib.IExchangeStorage)exchangeStorages[storageIndex], StringTable.StringTable.Lookup(17930), false, kwp2000Helper.RequestCANAddr, kwp2000Helper.ResponseCANAddr);

            // Return whether or not the exchange was sent.
            return bSuccess;
        }

        /// <summary>
        /// The connection must implement IISO15765 and its ProtocolExchange must implement IISOTP.
        /// Otherwise the casts throw.
        /// </summary>
        private bool TryIsoTpExchange()
        {
            // Set to failed since this may not be the correct connection type.  If
            // it is correct this will return with status of success or not.
            bool bSuccess = false;

            // Setup the ISO15765 related information that is based on an IISOTP object.
            var iso15765helper = (CarAPILib.IISO15765)connectionControl;
            var isotpHelper = (CarAPILib.IISOTP)connectionControl.ProtocolExchange;

            // Send the exchange.
            bSuccess = isotpHelper.SendISOTPExchange((CarAPILib.IExchangeStorage)exchangeStorages[storageIndex], StringTable.StringTable.Lookup(17930), false, iso15765helper.RequestCANAddr, iso15765helper.ResponseCANAddr);

            // Return whether or not the exchange was sent.
            return bSuccess;
        }

        /// <summary>
        /// The connection must implement IScript and its ProtocolExchange must implement
        /// IScriptExchange. No CAN addresses are passed for scripts.
        /// </summary>
        private bool TryScriptExchange()
        {
            // Set to failed since this may not be the correct connection type.  If
            // it is correct this will return with status of success or not.
            bool bSuccess = false;

            // Setup the script related information.
            var script = (CarAPILib.IScript)connectionControl;
            var scriptExchange = (CarAPILib.IScriptExchange)connectionControl.ProtocolExchange;

            // Send the exchange.
            bSuccess = scriptExchange.SendScriptExchange((CarAPILib.IExchangeStorage)exchangeStorages[storageIndex], StringTable.StringTable.Lookup(17930), false);

            // Return whether or not the exchange was sent.
            return bSuccess;
        }

        #endregion

        #region UpdateProgressStep

        /// <resume>
        /// Reports the progress of a sent step on the UI thread, but only for
        /// exchanges that this program sent.
        /// </resume>
        private void UpdateProgressStep(CarAPILib.IExchangeStorage eExchange, object oSender, uint uiCurrentStepIndex, uint uiSequenceSize)
        {
            StepProgressReporter reporter = new StepProgressReporter();
            reporter.currentStepIndex = uiCurrentStepIndex;
            reporter.sequenceSize = uiSequenceSize;
            reporter.Owner = this;

            // Events from other senders sharing the connection are ignored.
            if (StringTable.StringTable.Lookup(17930) != (string)oSender)
                return;

            // Must call back on UI thread.
            Invoke(new MethodInvoker(reporter.ReportStep));
        }

        #endregion

        #region ReportStepResult

        /// <resume>
        /// Reports the result of a step on the UI thread, but only for exchanges
        /// that this program sent.
        /// </resume>
        private void ReportStepResult(CarAPILib.IExchangeStorage eExchange, object oSender, bool bSuccess)
        {
            ResultReporter reporter = new ResultReporter();
            reporter.succeeded = bSuccess;
            reporter.Owner = this;

            if (StringTable.StringTable.Lookup(17930) != (string)oSender)
                return;

            // Must call back on UI thread.
            Invoke(new MethodInvoker(reporter.ReportResult));
        }

        #endregion

        #region UpdateProgress

        /// <resume>
        /// Shows the current percentage of completion in the progress bar and
        /// the status text.
        /// </resume>
        /// <param name="uiCurrentExchange">Current exchange</param>
        /// <param name="uiSequenceSize">Sequence size</param>
        private void UpdateProgress(uint uiCurrentExchange, uint uiSequenceSize)
        {
            // The sequence size must be above zero, or the division throws. The integer division
            // truncates: 3 of 8 gives 300 / 8 = 37.
            int progress = (int)((uiCurrentExchange * 100) / uiSequenceSize);
            progressBar.Value = progress;

            // Update the UI information.
            statusLabel.Text = progress + StringTable.StringTable.Lookup(17944) + uiCurrentExchange + StringTable.StringTable.Lookup(17924) + uiSequenceSize + StringTable.StringTable.Lookup(17528);
        }

        #endregion

        #region HandleSessionState

        /// <resume>
        /// Moves on to the next exchange after a success, or ends the sequence
        /// when all exchanges were sent.  After a failure the user is asked what
        /// to do and the sequence is aborted.
        /// </resume>
        private void HandleSessionState(bool bSucceeded)
        {
            if (bSucceeded)
            {
                // The sequence was already cleared by an abort, so the timers are stopped and
                // completion is reported.
                if (null == exchangeStorages)
                {
                    exchangeStorages = null;
                    isBusy = false;
                    infoLabel.Text = "";
                    StopPolling();
                    MessageBox.Show(StringTable.StringTable.Lookup(18070));
                }
                else if (exchangeStorages.Count - 1 > storageIndex)
                {
                    storageIndex++;
                    // Clearing isBusy lets the next RunExchange send the following storage.
                    isBusy = false;
                }
                else
                {
                    exchangeStorages = null;
                    isBusy = false;
                    infoLabel.Text = "";
                    elapsedTimer.Stop();
                    pollTimer.Enabled = false;
                    StopPolling();
                    MessageBox.Show(StringTable.StringTable.Lookup(18070));
                }
            }
            else
            {
                // Timing and polling stop on any failure, before the user is asked anything.
                StopPolling();
                string protocolName = carApiUtilities.ProtocolName;

                if (null == exchangeStorages)
                {
                    MessageBox.Show(StringTable.StringTable.Lookup(18014) + ("" == protocolName ? "" : StringTable.StringTable.Lookup(17914) + protocolName));
                }
                else
                {
                    string messageToShow = StringTable.StringTable.Lookup(17844) + (storageIndex + 1) + StringTable.StringTable.Lookup(17902) + exchangeStorages.Count
                        + ("" == protocolName ? "" : StringTable.StringTable.Lookup(17914) + protocolName) + StringTable.StringTable.Lookup(17954);

                    // On Yes, a Service is run on the same connection before the sequence is
                    // dropped.
                    if (System.Windows.Forms.DialogResult.Yes == System.Windows.Forms.MessageBox.Show(messageToShow, StringTable.StringTable.Lookup(6718), MessageBoxButtons.YesNo))
                    {
                        Service service = new Service(true, connectionControl);
                        service.Execute();
                    }
                }

                // Abort the sequence to stop sending all other messages in the list.
                exchangeStorages = null;
                isBusy = false;
                infoLabel.Text = "";
            }
        }

        #endregion

        #region StopPolling

        private void StopPolling()
        {
            elapsedTimer.Stop();
            pollTimer.Enabled = false;
        }

        #endregion

        #region OnSaveClick

        /// <resume>
        /// Asks the user where to save the results, then builds the read sequence
        /// for the selected item and makes it the current sequence.
        /// </resume>
        private void OnSaveClick(object sender, EventArgs e)
        {
            if (ecuHelper != null)
            {
                // The default file name is built from the port text and the current time in the
                // looked-up format.
                saveFileDialog.FileName = portComboBox.Text + StringTable.StringTable.Lookup(18206) + DateTime.Now.ToString(StringTable.StringTable.Lookup(18212));

                if (DialogResult.OK == saveFileDialog.ShowDialog())
                {
                    logHelper.LogString(ServiceAPILib.LogStringType.C_LOG_INFO, portComboBox.SelectedItem.ToString() + StringTable.StringTable.Lookup(18246) + saveFileDialog.FileName);

                    List<CarExchangeStorageLib.IExchangeStorage> exchanges = new List<CarExchangeStorageLib.IExchangeStorage>();
                    // The sequence becomes current only if it was generated. On failure, any
                    // previous sequence and its position stay as they were.
                    if (ecuHelper.GenerateReadSequence(ref exchanges, saveFileDialog.FileName))
                    {
                        // A new sequence always starts at its first storage with nothing in
                        // flight.
                        storageIndex = 0;
                        isBusy = false;
                        exchangeStorages = exchanges;
                    }
                    else
                    {
                        MessageBox.Show(StringTable.StringTable.Lookup(18268));
                    }
                }
            }
            else
            {
                // Without ecuHelper no read sequence can be built.
                MessageBox.Show(StringTable.StringTable.Lookup(18126), StringTable.StringTable.Lookup(6718));
            }
        }

        #endregion
    }
}
