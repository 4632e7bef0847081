// Stand-in for the vendor's CarAPILib COM library, which drives the diagnostic adapter. No device
// is reached: every adapter attaches to any port and opens any functionality, the ScanMaster CAN
// adapter hands out a power manager, and the one connection control (KWP2000, ISO 15765 and
// script at once) walks a sent storage item by item on a background thread, logging each request
// and raising the sequence events as a real adapter would.
using System;
using System.Threading;
using CarExchangeStorageLib;
using ServiceAPILib;

namespace CarAPILib
{
    public enum DeviceType
    {
        DT_COM,
        DT_SERIAL,
        DT_USBTIN,
        DT_SCANMASTER_CAN
    }

    public enum DeviceFunctionality
    {
        SERIAL_CAN,
        HSCAN,
        POWER
    }

    public enum ConnectionState
    {
        CS_DISCONNECTED,
        CS_CONNECTED
    }

    public enum ProtocolType
    {
        C_PROTOCOL_KWP2000,
        C_PROTOCOL_ISO15765,
        C_PROTOCOL_SCRIPT
    }

    public interface IExchangeStorage
    {
    }

    public interface IDiagnosticsDevice
    {
        bool AttachDevice(DeviceType type, string port, string options);
        void DetachDevice();
        bool IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality functionality);
        bool OpenDeviceFunctionality(DeviceFunctionality functionality);
        object CatchInternalDevicePointer(DeviceFunctionality functionality);
    }

    public interface IPowerManagment
    {
        object GetADCValue(string channel);
    }

    public class CoDiagnosticsDevice : IDiagnosticsDevice
    {
        public bool AttachDevice(DeviceType type, string port, string options)
        {
            return true;
        }

        public void DetachDevice()
        {
        }

        public bool IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality functionality)
        {
            return true;
        }

        public bool OpenDeviceFunctionality(DeviceFunctionality functionality)
        {
            return true;
        }

        public virtual object CatchInternalDevicePointer(DeviceFunctionality functionality)
        {
            return null;
        }
    }

    public class CoDiagnosticsDevice_SMClass : CoDiagnosticsDevice
    {
    }

    public class CoDiagnosticsDevice_COMClass : CoDiagnosticsDevice
    {
    }

    public class CoDiagnosticsDevice_ELM327Class : CoDiagnosticsDevice
    {
    }

    public class CoDiagnosticsDevice_ScanMasterCANClass : CoDiagnosticsDevice, IPowerManagment
    {
        /// <summary>
        /// The supply voltage the adapter reports; a test may set it.
        /// </summary>
        public static double Voltage = 12.5;

        public override object CatchInternalDevicePointer(DeviceFunctionality functionality)
        {
            return functionality == DeviceFunctionality.POWER ? this : null;
        }

        public object GetADCValue(string channel)
        {
            return Voltage;
        }
    }

    public interface IProtocolManager
    {
        object PrioritySender { get; }
        object Protocol { get; }
        bool LoadProtocol(IDiagnosticsDevice device, string name, string text);
    }

    public interface IPrioritySender
    {
        object ConnectionControl { get; }
    }

    public interface IExchange
    {
        object SequenceExecutor { get; }
        object exchangeStorage { get; }
    }

    public interface IConnectionControl
    {
        IExchange Exchange { get; }
        object ProtocolExchange { get; }
        ConnectionState ConnectionState { get; }
        ProtocolType ProtocolType { get; }
        bool Connect();
        bool Disconnect();
    }

    public interface IKWP2000
    {
        uint RequestCANAddr { get; }
        uint ResponseCANAddr { get; }
        byte ecuID { get; }
        byte TesterID { get; }
    }

    public interface IISO15765
    {
        uint RequestCANAddr { get; }
        uint ResponseCANAddr { get; }
        ushort ecuID { get; }
        ushort TesterID { get; }
    }

    public interface IScript
    {
    }

    public interface IKWP2000Exchange
    {
        bool SendKWP2000Exchange(IExchangeStorage storage, object sender, bool flag, uint requestAddress, uint responseAddress);
        bool ProcessSequence(IExchangeStorage storage, object sender, bool flag, byte ecuId, byte testerId);
    }

    public interface IISOTP
    {
        bool SendISOTPExchange(IExchangeStorage storage, object sender, bool flag, uint requestAddress, uint responseAddress);
        bool ProcessSequence(IExchangeStorage storage, object sender, bool flag, ushort ecuId, ushort testerId);
    }

    public interface IScriptExchange
    {
        bool SendScriptExchange(IExchangeStorage storage, object sender, bool flag);
        bool ProcessSequence(IExchangeStorage storage, object sender, bool flag);
    }

    public delegate void _IConnectionControlEvents_OnChangeConnectionStateEventHandler(ConnectionState state);

    public delegate void _ISequenceExecutorEvents_OnSequenceStepEventHandler(IExchangeStorage eExchange, object oSender, uint uiCurrentStepIndex, uint uiSequenceSize);

    public delegate void _ISequenceExecutorEvents_OnSequenceCompleteEventHandler(IExchangeStorage eExchange, object oSender, bool bSuccess);

    public interface _IConnectionControlEvents_Event
    {
        event _IConnectionControlEvents_OnChangeConnectionStateEventHandler OnChangeConnectionState;
    }

    public interface _ISequenceExecutorEvents_Event
    {
        event _ISequenceExecutorEvents_OnSequenceStepEventHandler OnSequenceStep;
        event _ISequenceExecutorEvents_OnSequenceCompleteEventHandler OnSequenceComplete;
    }

    /// <summary>
    /// Sends storages: each call returns at once and the items are walked on a background thread.
    /// </summary>
    public class CoSequenceExecutor : IExchange, _ISequenceExecutorEvents_Event, IKWP2000Exchange, IISOTP, IScriptExchange
    {
        private readonly CoConnectionControl connection;
        private readonly CoLogHelper log = new CoLogHelperClass();

        internal CoSequenceExecutor(CoConnectionControl connection)
        {
            this.connection = connection;
            exchangeStorage = new CoExchangeStorageClass();
        }

        public event _ISequenceExecutorEvents_OnSequenceStepEventHandler OnSequenceStep;
        public event _ISequenceExecutorEvents_OnSequenceCompleteEventHandler OnSequenceComplete;

        public object SequenceExecutor
        {
            get { return this; }
        }

        public object exchangeStorage { get; private set; }

        public bool SendKWP2000Exchange(IExchangeStorage storage, object sender, bool flag, uint requestAddress, uint responseAddress)
        {
            return Send(storage, sender);
        }

        public bool ProcessSequence(IExchangeStorage storage, object sender, bool flag, byte ecuId, byte testerId)
        {
            return SendKWP2000Exchange(storage, sender, flag, ecuId, testerId);
        }

        public bool SendISOTPExchange(IExchangeStorage storage, object sender, bool flag, uint requestAddress, uint responseAddress)
        {
            return Send(storage, sender);
        }

        public bool ProcessSequence(IExchangeStorage storage, object sender, bool flag, ushort ecuId, ushort testerId)
        {
            return SendISOTPExchange(storage, sender, flag, ecuId, testerId);
        }

        public bool SendScriptExchange(IExchangeStorage storage, object sender, bool flag)
        {
            return Send(storage, sender);
        }

        public bool ProcessSequence(IExchangeStorage storage, object sender, bool flag)
        {
            return SendScriptExchange(storage, sender, flag);
        }

        private bool Send(IExchangeStorage storage, object sender)
        {
            exchangeStorage = storage;
            new Thread(() => Walk(storage, sender)) { IsBackground = true }.Start();
            return true;
        }

        private void Walk(IExchangeStorage storage, object sender)
        {
            CarExchangeStorageLib.IExchangeStorage items = (CarExchangeStorageLib.IExchangeStorage)storage;
            for (uint i = 0; i < items.count; i++)
            {
                if (connection.ConnectionState != ConnectionState.CS_CONNECTED)
                {
                    OnSequenceComplete?.Invoke(storage, sender, false);
                    return;
                }
                log.LogString(LogStringType.Info, DescribeRequest(items.get_Items(i)));
                OnSequenceStep?.Invoke(storage, sender, i + 1, items.count);
            }
            OnSequenceComplete?.Invoke(storage, sender, connection.ConnectionState == ConnectionState.CS_CONNECTED);
        }

        private static string DescribeRequest(object item)
        {
            IScriptableExchangeData scriptable = item as IScriptableExchangeData;
            IGeneralExchangeData exchange = (IGeneralExchangeData)(scriptable != null ? scriptable.exchangeData : item);
            PacketBase request = exchange?.Request as PacketBase;
            return request == null ? "> script" : "> " + request.SID.ToString("X2") + " " + PacketBase.Hex(request.data);
        }
    }

    /// <summary>
    /// The one connection of the protocol manager; it speaks KWP2000, ISO 15765 and script.
    /// </summary>
    public class CoConnectionControl : IConnectionControl, _IConnectionControlEvents_Event, IKWP2000, IISO15765, IScript
    {
        private readonly CoSequenceExecutor executor;

        internal CoConnectionControl()
        {
            executor = new CoSequenceExecutor(this);
        }

        public event _IConnectionControlEvents_OnChangeConnectionStateEventHandler OnChangeConnectionState;

        public IExchange Exchange
        {
            get { return executor; }
        }

        public object ProtocolExchange
        {
            get { return executor; }
        }

        public ConnectionState ConnectionState { get; private set; }

        public ProtocolType ProtocolType
        {
            get { return ProtocolType.C_PROTOCOL_SCRIPT; }
        }

        public uint RequestCANAddr
        {
            get { return 0x7E0; }
        }

        public uint ResponseCANAddr
        {
            get { return 0x7E8; }
        }

        byte IKWP2000.ecuID
        {
            get { return 0x10; }
        }

        byte IKWP2000.TesterID
        {
            get { return 0xF1; }
        }

        ushort IISO15765.ecuID
        {
            get { return 0x7E0; }
        }

        ushort IISO15765.TesterID
        {
            get { return 0x7E8; }
        }

        public bool Connect()
        {
            SetState(ConnectionState.CS_CONNECTED);
            return true;
        }

        public bool Disconnect()
        {
            SetState(ConnectionState.CS_DISCONNECTED);
            return true;
        }

        private void SetState(ConnectionState state)
        {
            ConnectionState = state;
            OnChangeConnectionState?.Invoke(state);
        }
    }

    public class CoProtocolManager : IProtocolManager, IPrioritySender
    {
        private readonly CoConnectionControl connection = new CoConnectionControl();

        public object PrioritySender
        {
            get { return this; }
        }

        public object ConnectionControl
        {
            get { return connection; }
        }

        public object Protocol { get; private set; }

        /// <summary>
        /// Loads a protocol text for an attached adapter; without one there is nothing to load
        /// it into.
        /// </summary>
        public bool LoadProtocol(IDiagnosticsDevice device, string name, string text)
        {
            if (device == null || text == null)
            {
                return false;
            }
            Protocol = new ECUConfiguratorLib.CoProtocol(name, text);
            return true;
        }
    }

    public class CoProtocolManagerClass : CoProtocolManager
    {
    }
}
