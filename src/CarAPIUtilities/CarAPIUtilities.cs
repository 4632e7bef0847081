/*
 * Manages a main diagnostics adapter and a security adapter, which may be the same object, for
 * talking to a unit through a protocol manager. OpenDevice picks an opener by device type. Each
 * opener attaches diagDevice and may create or reuse securityDiagDevice; on failure it detaches
 * what it set up and returns false. CloseDevice disconnects first and then detaches both adapters.
 * CheckPowerSupply reads a voltage through powerManager, which only the ScanMaster CAN opener
 * sets.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CarAPILib;
using ServiceAPILib;
namespace CarAPIUtilities
{
	public partial class CarAPIUtilities
	{
		/// <summary>
		/// Null means no device is open; DeviceOpened and CheckPowerSupply rely on this.
		/// </summary>
		public IDiagnosticsDevice diagDevice;

		/// <summary>
		/// May reference the same object as diagDevice, so code compares references before clearing
		/// or detaching it.
		/// </summary>
		public IDiagnosticsDevice securityDiagDevice;

		public CoProtocolManager protocolManager;

		public IPowerManagment powerManager;

		private CoLogHelper logHelper;

		/// <summary>
		/// Starts at -1.0 so the first reading, for example 12.6, differs by more than 0.2 and is
		/// logged.
		/// </summary>
		private double lastVoltage;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DeviceOpened()
		{
			return diagDevice != null;
		}

		/// <summary>
		/// True while an adapter is attached and its connection to the unit stands.
		/// </summary>
		public bool IsConnected
		{
			// DeviceOpened is tested first, so the connection control is not queried when no
			// adapter is attached.
			get { return DeviceOpened() && ((IConnectionControl)((IPrioritySender)protocolManager.PrioritySender).ConnectionControl).ConnectionState == ConnectionState.CS_CONNECTED; }
		}

		/// <summary>
		/// The name of the loaded protocol, or "" when none is loaded.
		/// </summary>
		public string ProtocolName
		{
			get { return protocolManager.Protocol == null ? "" : ((ECUConfiguratorLib.IProtocol)protocolManager.Protocol).Name; }
		}

		/// <summary>
		/// Opens the adapter of the given type on the port with the opener made for it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool OpenDevice(DeviceType deviceType, string port, string options)
		{
			switch (deviceType)
			{
				case DeviceType.DT_COM:
					return OpenSmDevice(port, options);
				case DeviceType.DT_SERIAL:
					return OpenComDevice(port, options);
				case DeviceType.DT_USBTIN:
					return OpenElm327Device(port, options);
				case DeviceType.DT_SCANMASTER_CAN:
					return OpenScanMasterCanDevice(port, options);
			}
			// Any other device type opens nothing and leaves all fields unchanged.
			return false;
		}

		/// <summary>
		/// Drops the connection to the unit and the adapter's power readout.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void DetachDiagnostics()
		{
			if (IsConnected)
			{
				((IConnectionControl)((IPrioritySender)protocolManager.PrioritySender).ConnectionControl).Disconnect();
			}
			powerManager = null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void CloseDevice()
		{
			// Order matters: IsConnected needs diagDevice, so detaching first would make it false
			// and skip Disconnect.
			DetachDiagnostics();
			DetachDevices();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void DetachDevices()
		{
			if (diagDevice != null)
			{
				diagDevice.DetachDevice();
				// An adapter that doubles as the security device is detached once.
				if (securityDiagDevice == diagDevice)
				{
					securityDiagDevice = null;
				}
				diagDevice = null;
			}
			// Reached with a separate security adapter, or when diagDevice was already null but a
			// security adapter from an earlier open remains.
			if (securityDiagDevice != null)
			{
				securityDiagDevice.DetachDevice();
				securityDiagDevice = null;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool OpenSmDevice(string port, string options)
		{
			try
			{
				diagDevice = new CoDiagnosticsDevice_SMClass();
				// SM and ScanMaster adapters double as their own security device when none is
				// attached yet. On failure that shared reference is cleared; a security adapter
				// attached before stays.
				if (securityDiagDevice == null)
				{
					securityDiagDevice = diagDevice;
				}
				if (!diagDevice.AttachDevice(DeviceType.DT_COM, port, options))
				{
					if (securityDiagDevice == diagDevice)
					{
						securityDiagDevice = null;
					}
					diagDevice = null;
					return false;
				}
				// After a successful attach, failures go through DetachDevices, which detaches a
				// shared adapter once and clears both fields.
				if (!diagDevice.IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality.SERIAL_CAN))
				{
					DetachDevices();
					return false;
				}
				diagDevice.OpenDeviceFunctionality(DeviceFunctionality.SERIAL_CAN);
			}
			catch (Exception)
			{
				DetachDevices();
				return false;
			}
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool OpenComDevice(string port, string options)
		{
			try
			{
				if (securityDiagDevice == null)
				{
					securityDiagDevice = new CoDiagnosticsDevice_SMClass();
					// On these paths the security adapter is an SM adapter attached as DT_COM,
					// with the same looked-up string as port and options.
					if (!securityDiagDevice.AttachDevice(DeviceType.DT_COM, StringTable.StringTable.Lookup(16670), StringTable.StringTable.Lookup(16670)))
					{
						securityDiagDevice = null;
						// Only a failed security adapter shows a message box; later failures in
						// this method return false silently.
						MessageBox.Show(StringTable.StringTable.Lookup(25770));
						return false;
					}
				}
				diagDevice = new CoDiagnosticsDevice_COMClass();
				if (!diagDevice.AttachDevice(DeviceType.DT_SERIAL, port, string.Empty))
				{
					// Also detaches a security adapter created by an earlier call, not only the
					// one made here.
					DetachDevices();
					return false;
				}
				if (!diagDevice.IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality.SERIAL_CAN))
				{
					DetachDevices();
					return false;
				}
				diagDevice.OpenDeviceFunctionality(DeviceFunctionality.SERIAL_CAN);
			}
			catch (Exception)
			{
				DetachDevices();
				return false;
			}
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool OpenElm327Device(string port, string options)
		{
			try
			{
				if (securityDiagDevice == null)
				{
					securityDiagDevice = new CoDiagnosticsDevice_SMClass();
					if (!securityDiagDevice.AttachDevice(DeviceType.DT_COM, StringTable.StringTable.Lookup(16670), StringTable.StringTable.Lookup(16670)))
					{
						securityDiagDevice = null;
						MessageBox.Show(StringTable.StringTable.Lookup(25770));
						return false;
					}
				}
				diagDevice = new CoDiagnosticsDevice_ELM327Class();
				if (!diagDevice.AttachDevice(DeviceType.DT_USBTIN, port, string.Empty))
				{
					DetachDevices();
					return false;
				}
				// This path opens HSCAN instead of SERIAL_CAN.
				if (!diagDevice.IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality.HSCAN))
				{
					DetachDevices();
					return false;
				}
				diagDevice.OpenDeviceFunctionality(DeviceFunctionality.HSCAN);
			}
			catch (Exception)
			{
				DetachDevices();
				return false;
			}
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool OpenScanMasterCanDevice(string port, string options)
		{
			try
			{
				// The port must equal a fixed looked-up string; any other port returns false
				// before any field changes.
				if (StringTable.StringTable.Lookup(16656) != port)
				{
					return false;
				}
				diagDevice = new CoDiagnosticsDevice_ScanMasterCANClass();
				if (securityDiagDevice == null)
				{
					securityDiagDevice = diagDevice;
				}
				if (!diagDevice.AttachDevice(DeviceType.DT_SCANMASTER_CAN, port, options))
				{
					if (securityDiagDevice == diagDevice)
					{
						securityDiagDevice = null;
					}
					diagDevice = null;
					return false;
				}
				// Opens no functionality and instead keeps the adapter's POWER interface for
				// CheckPowerSupply.
				powerManager = (IPowerManagment)diagDevice.CatchInternalDevicePointer(DeviceFunctionality.POWER);
			}
			catch (Exception)
			{
				DetachDevices();
				return false;
			}
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string CheckPowerSupply()
		{
			// powerManager is only assigned by OpenScanMasterCanDevice; other adapter types give
			// no reading.
			if (!DeviceOpened() || powerManager == null)
			{
				return "";
			}
			object value = powerManager.GetADCValue(StringTable.StringTable.Lookup(25876));
			// A null reading gives "" and leaves lastVoltage unchanged.
			if (value == null)
			{
				return "";
			}
			double voltage = (double)value;
			string result = voltage.ToString(StringTable.StringTable.Lookup(25912)) + StringTable.StringTable.Lookup(25920);
			// Only changes above 0.2 are logged and become the new baseline: after 12.5, a reading
			// of 12.65 is not logged, but 12.8 is.
			if (0.2 < Math.Abs(voltage - lastVoltage))
			{
				logHelper.PostString(LogStringType.ST_ERROR, StringTable.StringTable.Lookup(25926) + result);
				lastVoltage = voltage;
			}
			// A value of exactly 12.0 or 14.0 falls into the final band. Each band puts its own
			// looked-up prefix before the formatted value.
			if (12.0 > voltage)
			{
				result = StringTable.StringTable.Lookup(25958) + result;
			}
			else if (14.0 < voltage)
			{
				result = StringTable.StringTable.Lookup(26034) + result;
			}
			else
			{
				result = StringTable.StringTable.Lookup(26116) + result;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public CarAPIUtilities()
		{
			// IsConnected, ProtocolName and CheckPowerSupply use these objects without null
			// checks.
			protocolManager = new CoProtocolManagerClass();
			logHelper = new CoLogHelperClass();
			lastVoltage = -1.0;
		}
	}
}
