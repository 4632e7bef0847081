using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;
using CarAPILib;
using CarExchangeStorageLib;
using DiscoAPILib;
using ECUConfiguratorLib;
using ServiceAPILib;
namespace RallaRix
{
	public partial class RallaRix : Form
	{
		/// <summary>
		/// Runs once, before the type's first use. Host initialization comes first, so the static
		/// fields below are set only after it returns. connectionControl and sequenceExecutor start
		/// as null, so anything that reads them must allow for null until they are assigned.
		/// </summary>
		static RallaRix()
		{
			InitializeHost();
			IsLoaded = false;
			// This single CarAPIUtilities instance is shared by the whole type. The device
			// wrappers below (IsDeviceOpened, OpenCarDevice, LoadEcuProtocol, CloseCarDevice,
			// CheckCarPowerSupply) receive it as an untyped object and cast it back.
			carApiUtilities = new CarAPIUtilities.CarAPIUtilities();
			connectionControl = null;
			sequenceExecutor = null;
		}

		/// <summary>
		/// Instance entry point that hands straight to BuildEntryReport.
		/// </summary>
		private void RunInitialization()
		{
			BuildEntryReport();
		}

		internal static void InitializeHost()
		{
			Diagnostics2.HostInitializer.Initialize();
		}

		/// <summary>
		/// The path is returned as object; callers cast it back to string, for example before
		/// passing it to ConcatStrings or LoadXmlDocument.
		/// </summary>
		internal static object GetFolderPath(Environment.SpecialFolder folder)
		{
			return Environment.GetFolderPath(folder);
		}

		/// <summary>
		/// Like every wrapper here, this casts its object arguments. A non-string argument throws
		/// InvalidCastException. A null argument passes the cast, and string.Concat treats it as
		/// empty.
		/// </summary>
		internal static object ConcatStrings(object first, object second)
		{
			return string.Concat((string)first, (string)second);
		}

		/// <summary>
		/// The document must already be constructed. XmlDocument.Load replaces its current contents
		/// and throws if the file is missing or the XML is malformed.
		/// </summary>
		internal static void LoadXmlDocument(object document, object fileName)
		{
			((XmlDocument)document).Load((string)fileName);
		}

		/// <summary>
		/// SelectSingleNode returns null when the XPath matches nothing. Passing that null to
		/// GetXmlNodeValue then throws NullReferenceException, so a miss has to be checked between
		/// the two calls.
		/// </summary>
		internal static object SelectXmlNode(object node, object xpath)
		{
			return ((XmlNode)node).SelectSingleNode((string)xpath);
		}

		/// <summary>
		/// XmlNode.Value is null for element nodes and holds the text only for attribute, text and
		/// similar nodes. An XPath ending in an attribute or text() therefore yields the string.
		/// </summary>
		internal static object GetXmlNodeValue(object node)
		{
			return ((XmlNode)node).Value;
		}

		internal static void PostLogString(object logHelper, LogStringType type, object text)
		{
			((ILogHelper)logHelper).PostString(type, (string)text);
		}

		internal static void SetControlText(object control, object text)
		{
			((Control)control).Text = (string)text;
		}

		/// <summary>
		/// Constant predicate; AlwaysFalse below is its counterpart.
		/// </summary>
		internal static bool AlwaysTrue()
		{
			return true;
		}

		internal static bool AlwaysFalse()
		{
			return false;
		}

		internal static object GetComboItems(object comboBox)
		{
			return ((ComboBox)comboBox).Items;
		}

		internal static void ClearComboItems(object items)
		{
			((ComboBox.ObjectCollection)items).Clear();
		}

		internal static void SetGroupItem(object item, bool value)
		{
			((ComboBoxItem)item).GroupItem = value;
		}

		/// <summary>
		/// ObjectCollection.Add returns the new item's index. In an unsorted combo that already
		/// holds 3 items, the result is 3; if the combo is sorted, the index reflects the sorted
		/// position.
		/// </summary>
		internal static int AddComboItem(object items, object item)
		{
			return ((ComboBox.ObjectCollection)items).Add(item);
		}

		/// <summary>
		/// The index must be in 0..GetComboItemCount−1; otherwise the indexer throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		internal static object GetComboItemAt(object items, int index)
		{
			return ((ComboBox.ObjectCollection)items)[index];
		}

		internal static void SetItemAvailable(object item, bool value)
		{
			((ComboBoxItem)item).Available = value;
		}

		internal static int GetComboItemCount(object items)
		{
			return ((ComboBox.ObjectCollection)items).Count;
		}

		internal static object GetDeviceGuid(object device)
		{
			return ((IDevice)device).GUID;
		}

		internal static void UninitDevice(object device)
		{
			((IDevice)device).Uninit();
		}

		/// <summary>
		/// Returns the bool result of the device's Open. CloseSenselock is the matching release
		/// call.
		/// </summary>
		internal static bool OpenSenselock(object senselock, object parameter)
		{
			return ((CoSenselockUtilityClass)senselock).Open(parameter);
		}

		internal static DialogResult ShowMessage(object text)
		{
			return MessageBox.Show((string)text);
		}

		internal static bool GetItemPermanentlyAvailable(object item)
		{
			return ((ComboBoxItem)item).PermanentlyAvailable;
		}

		internal static bool GetItemGroupItem(object item)
		{
			return ((ComboBoxItem)item).GroupItem;
		}

		/// <summary>
		/// NextBytes overwrites every byte of the buffer; a null buffer throws
		/// ArgumentNullException.
		/// </summary>
		internal static void FillRandomBytes(object random, object buffer)
		{
			((Random)random).NextBytes((byte[])buffer);
		}

		/// <summary>
		/// RuntimeHelpers.InitializeArray copies static data bound to the field handle into the
		/// array. The array's element type and length must fit that data, or the call throws.
		/// </summary>
		internal static void InitializeArrayFromHandle(object array, RuntimeFieldHandle fieldHandle)
		{
			System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray((Array)array, fieldHandle);
		}

		/// <summary>
		/// Copies all of source into destination starting at index. Destination needs room: copying
		/// 4 elements into a 10-element array at index 8 throws ArgumentException.
		/// </summary>
		internal static void CopyArray(object source, object destination, int index)
		{
			((Array)source).CopyTo((Array)destination, index);
		}

		internal static ushort GetItemLicenseIndex(object item)
		{
			return ((ComboBoxItem)item).LicenseIndex;
		}

		internal static void CloseSenselock(object senselock)
		{
			((CoSenselockUtilityClass)senselock).Close();
		}

		internal static object GetSelectedComboItem(object comboBox)
		{
			return ((ComboBox)comboBox).SelectedItem;
		}

		internal static bool IsDeviceOpened(object utilities)
		{
			return ((CarAPIUtilities.CarAPIUtilities)utilities).DeviceOpened();
		}

		internal static object GetItemValue(object item)
		{
			return ((ComboBoxItem)item).Value;
		}

		/// <summary>
		/// Opens the device through the shared utilities object, passing the device type and two
		/// strings. Its bool result says whether the open worked. LoadEcuProtocol takes that same
		/// utilities object afterwards, and CloseCarDevice releases it.
		/// </summary>
		internal static bool OpenCarDevice(object utilities, CarAPILib.DeviceType deviceType, object first, object second)
		{
			return ((CarAPIUtilities.CarAPIUtilities)utilities).OpenDevice(deviceType, (string)first, (string)second);
		}

		internal static bool LoadEcuProtocol(object ecuHelper, object utilities)
		{
			return ((ECUHelper)ecuHelper).LoadProtocol((CarAPIUtilities.CarAPIUtilities)utilities);
		}

		internal static void CloseCarDevice(object utilities)
		{
			((CarAPIUtilities.CarAPIUtilities)utilities).CloseDevice();
		}

		/// <summary>
		/// These wrappers are meant to be chained, each taking the previous result: protocol
		/// manager → PrioritySender → ConnectionControl → Exchange → SequenceExecutor. A null at
		/// any step makes the next cast-and-access throw.
		/// </summary>
		internal static object GetPrioritySender(object protocolManager)
		{
			return ((IProtocolManager)protocolManager).PrioritySender;
		}

		internal static object GetConnectionControl(object prioritySender)
		{
			return ((IPrioritySender)prioritySender).ConnectionControl;
		}

		internal static object GetExchange(object control)
		{
			return ((IConnectionControl)control).Exchange;
		}

		internal static object GetSequenceExecutor(object exchange)
		{
			return ((IExchange)exchange).SequenceExecutor;
		}

		/// <summary>
		/// Connect and Disconnect both report success as a bool. GetConnectionState reads the
		/// resulting state from the same control.
		/// </summary>
		internal static bool ConnectDevice(object control)
		{
			return ((IConnectionControl)control).Connect();
		}

		internal static bool DisconnectDevice(object control)
		{
			return ((IConnectionControl)control).Disconnect();
		}

		/// <summary>
		/// Blocks the calling thread. Called on the UI thread, it freezes the form for the whole
		/// duration.
		/// </summary>
		internal static void SleepThread(int milliseconds)
		{
			System.Threading.Thread.Sleep(milliseconds);
		}

		internal static CarAPILib.ConnectionState GetConnectionState(object control)
		{
			return ((IConnectionControl)control).ConnectionState;
		}

		internal static object GetProtocol(object protocolManager)
		{
			return ((IProtocolManager)protocolManager).Protocol;
		}

		internal static object GetProtocolParameters(object protocol)
		{
			return ((ECUConfiguratorLib.IProtocol)protocol).Parameters;
		}

		internal static object GetParameterGroupsList(object parameters)
		{
			return ((ECUConfiguratorLib.IParameters)parameters).GroupsList;
		}

		internal static object FindGroupByName(object groupsList, object name)
		{
			return ((IExchangeGroupsList)groupsList).GetGroupByName((string)name);
		}

		internal static object GetGroupUnitsList(object group)
		{
			return ((IExchangeGroup)group).UnitsList;
		}

		/// <summary>
		/// get_Items is the accessor of an indexed property and takes a uint. GetUnitsListCount
		/// gives the bound, so valid indexes are 0..count−1; the same pattern applies to
		/// GetUnitItem with GetUnitCount.
		/// </summary>
		internal static object GetUnitsListItem(object unitsList, uint index)
		{
			return ((IExchangeUnitsList)unitsList).get_Items(index);
		}

		internal static object GetUnitItem(object unit, uint index)
		{
			return ((IExchangeUnit)unit).get_Items(index);
		}

		internal static int GetResponseMapCount(object map)
		{
			return ((Dictionary<int, CachedItem>)map).Count;
		}

		/// <summary>
		/// Stores a caller-chosen int on the parameter; GetResponseTag reads it back.
		/// </summary>
		internal static void SetResponseTag(object parameter, int tag)
		{
			((IResponseParameter)parameter).tag = tag;
		}

		internal static int GetResponseTag(object parameter)
		{
			return ((IResponseParameter)parameter).tag;
		}

		/// <summary>
		/// Detaching through RemoveChangeValueHandler only works if it receives the same delegate
		/// instance that was attached here. A new delegate for the same method also compares equal,
		/// but a different handler does not.
		/// </summary>
		internal static void AddChangeValueHandler(object parameter, object handler)
		{
			((_IResponseParameterEvents_Event)parameter).OnChangeValue += (_IResponseParameterEvents_OnChangeValueEventHandler)handler;
		}

		internal static uint GetUnitCount(object unit)
		{
			return ((IExchangeUnit)unit).count;
		}

		internal static uint GetUnitsListCount(object unitsList)
		{
			return ((IExchangeUnitsList)unitsList).count;
		}

		internal static void RemoveChangeValueHandler(object parameter, object handler)
		{
			((_IResponseParameterEvents_Event)parameter).OnChangeValue -= (_IResponseParameterEvents_OnChangeValueEventHandler)handler;
		}

		internal static void RemoveResponseListener(object parameter, object listener)
		{
			((IResponseParameter)parameter).RemoveListener(listener);
		}

		internal static void AddResponseListener(object parameter, object listener)
		{
			((IResponseParameter)parameter).AddListener(listener);
		}

		internal static bool IsResponseListened(object parameter)
		{
			return ((IResponseParameter)parameter).Listened;
		}

		/// <summary>
		/// Returns −1 when value is absent, and SubstringFrom would then throw on a negative start.
		/// For example, IndexOfText("ID=1A", "=") gives 2, SubstringFrom(text, 3) gives "1A", and
		/// ParseIntWithBase("1A", 16) gives 26.
		/// </summary>
		internal static int IndexOfText(object text, object value)
		{
			return ((string)text).IndexOf((string)value);
		}

		internal static object SubstringFrom(object text, int startIndex)
		{
			return ((string)text).Substring(startIndex);
		}

		/// <summary>
		/// Convert.ToInt32 accepts only bases 2, 8, 10 and 16. Text with digits that are invalid
		/// for the base throws FormatException.
		/// </summary>
		internal static int ParseIntWithBase(object text, int fromBase)
		{
			return Convert.ToInt32((string)text, fromBase);
		}

		/// <summary>
		/// string.Concat on an object array calls ToString on each element and treats null elements
		/// as empty.
		/// </summary>
		internal static object ConcatObjects(object values)
		{
			return string.Concat((object[])values);
		}

		internal static object GetResponseAbbreviation(object parameter)
		{
			return ((IResponseParameter)parameter).Abbreviation;
		}

		internal static object ConcatStringArray(object values)
		{
			return string.Concat((string[])values);
		}

		/// <summary>
		/// Queues the delegate to run on the control's UI thread and returns an IAsyncResult
		/// without waiting. The control's window handle must already exist.
		/// </summary>
		internal static object BeginControlInvoke(object control, object method)
		{
			return ((Control)control).BeginInvoke((Delegate)method);
		}

		internal static CarAPILib.ProtocolType GetProtocolType(object control)
		{
			return ((IConnectionControl)control).ProtocolType;
		}

		/// <summary>
		/// Each Add…Handler here pairs with a Remove…Handler further down, and each pair needs the
		/// same delegate instance.
		/// </summary>
		internal static void AddConnectionStateHandler(object control, object handler)
		{
			((_IConnectionControlEvents_Event)control).OnChangeConnectionState += (_IConnectionControlEvents_OnChangeConnectionStateEventHandler)handler;
		}

		internal static void AddSequenceStepHandler(object executor, object handler)
		{
			((_ISequenceExecutorEvents_Event)executor).OnSequenceStep += (_ISequenceExecutorEvents_OnSequenceStepEventHandler)handler;
		}

		internal static void AddSequenceCompleteHandler(object executor, object handler)
		{
			((_ISequenceExecutorEvents_Event)executor).OnSequenceComplete += (_ISequenceExecutorEvents_OnSequenceCompleteEventHandler)handler;
		}

		internal static void RemoveConnectionStateHandler(object control, object handler)
		{
			((_IConnectionControlEvents_Event)control).OnChangeConnectionState -= (_IConnectionControlEvents_OnChangeConnectionStateEventHandler)handler;
		}

		internal static void RemoveSequenceStepHandler(object executor, object handler)
		{
			((_ISequenceExecutorEvents_Event)executor).OnSequenceStep -= (_ISequenceExecutorEvents_OnSequenceStepEventHandler)handler;
		}

		internal static void RemoveSequenceCompleteHandler(object executor, object handler)
		{
			((_ISequenceExecutorEvents_Event)executor).OnSequenceComplete -= (_ISequenceExecutorEvents_OnSequenceCompleteEventHandler)handler;
		}

		internal static void SetControlEnabled(object control, bool enabled)
		{
			((Control)control).Enabled = enabled;
		}

		internal static bool IsNullOrEmptyText(object text)
		{
			return string.IsNullOrEmpty((string)text);
		}

		/// <summary>
		/// ProgressBar.Value must lie between Minimum and Maximum; anything outside throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		internal static void SetProgressValue(object progressBar, int value)
		{
			((ProgressBar)progressBar).Value = value;
		}

		/// <summary>
		/// Counts the storages in a List of CarExchangeStorageLib.IExchangeStorage.
		/// GetStorageCount, by contrast, gives the uint item count inside one storage, which bounds
		/// GetStorageItem.
		/// </summary>
		internal static int GetExchangeStorageCount(object storages)
		{
			return ((List<CarExchangeStorageLib.IExchangeStorage>)storages).Count;
		}

		internal static uint GetStorageCount(object storage)
		{
			return ((CarExchangeStorageLib.IExchangeStorage)storage).count;
		}

		/// <summary>
		/// Reset stops the stopwatch and zeroes it, so calling Reset and then StartStopwatch times
		/// from zero.
		/// </summary>
		internal static void ResetStopwatch(object stopwatch)
		{
			((Stopwatch)stopwatch).Reset();
		}

		internal static void StartStopwatch(object stopwatch)
		{
			((Stopwatch)stopwatch).Start();
		}

		/// <summary>
		/// Timer here resolves to the Windows Forms timer. Setting Enabled to true starts its Tick
		/// events on the UI thread, and false stops them.
		/// </summary>
		internal static void SetTimerEnabled(object timer, bool enabled)
		{
			((Timer)timer).Enabled = enabled;
		}

		internal static object GetStorageItem(object storage, uint index)
		{
			return ((CarExchangeStorageLib.IExchangeStorage)storage).get_Items(index);
		}

		internal static Packet_PacketType GetExchangeDataType(object data)
		{
			return ((IExchangeData)data).Type;
		}

		internal static object GetScriptableExchangeData(object data)
		{
			return ((IScriptableExchangeData)data).exchangeData;
		}

		internal static object CheckCarPowerSupply(object utilities)
		{
			return ((CarAPIUtilities.CarAPIUtilities)utilities).CheckPowerSupply();
		}

		/// <summary>
		/// Compares ordinally by value. Two nulls are equal; null and "" are not.
		/// </summary>
		internal static bool AreStringsEqual(object first, object second)
		{
			return (string)first == (string)second;
		}

		/// <summary>
		/// The object overload calls ToString on each argument and treats null as empty.
		/// </summary>
		internal static object ConcatThreeObjects(object first, object second, object third)
		{
			return string.Concat(first, second, third);
		}

		internal static byte GetKwpEcuId(object kwp)
		{
			return ((IKWP2000)kwp).ecuID;
		}

		internal static byte GetKwpTesterId(object kwp)
		{
			return ((IKWP2000)kwp).TesterID;
		}

		/// <summary>
		/// The KWP2000 variant takes byte-sized ECU and tester IDs, read through GetKwpEcuId and
		/// GetKwpTesterId. Its storage argument is cast to CarAPILib.IExchangeStorage, not the
		/// CarExchangeStorageLib interface used above.
		/// </summary>
		internal static bool ProcessKwpSequence(object exchange, object storage, object context, bool flag, byte ecuId, byte testerId)
		{
			return ((IKWP2000Exchange)exchange).ProcessSequence((CarAPILib.IExchangeStorage)storage, context, flag, ecuId, testerId);
		}

		internal static ushort GetIso15765EcuId(object iso)
		{
			return ((IISO15765)iso).ecuID;
		}

		internal static ushort GetIso15765TesterId(object iso)
		{
			return ((IISO15765)iso).TesterID;
		}

		/// <summary>
		/// Same shape as the KWP2000 call, but the ISO 15765 IDs are ushort, from GetIso15765EcuId
		/// and GetIso15765TesterId.
		/// </summary>
		internal static bool ProcessIsotpSequence(object exchange, object storage, object context, bool flag, ushort ecuId, ushort testerId)
		{
			return ((IISOTP)exchange).ProcessSequence((CarAPILib.IExchangeStorage)storage, context, flag, ecuId, testerId);
		}

		/// <summary>
		/// The script variant takes no ECU or tester IDs.
		/// </summary>
		internal static bool ProcessScriptSequence(object exchange, object storage, object context, bool flag)
		{
			return ((IScriptExchange)exchange).ProcessSequence((CarAPILib.IExchangeStorage)storage, context, flag);
		}

		internal static bool AreStringsNotEqual(object first, object second)
		{
			return (string)first != (string)second;
		}

		internal static DialogResult ShowMessageWithButtons(object text, object caption, MessageBoxButtons buttons)
		{
			return MessageBox.Show((string)text, (string)caption, buttons);
		}

		/// <summary>
		/// Shows the form modally and returns only once it closes, passing back its DialogResult.
		/// </summary>
		internal static DialogResult ShowFormDialog(object form)
		{
			return ((Form)form).ShowDialog();
		}

		internal static void StopStopwatch(object stopwatch)
		{
			((Stopwatch)stopwatch).Stop();
		}

		internal static DialogResult ShowMessageWithTitle(object text, object caption)
		{
			return MessageBox.Show((string)text, (string)caption);
		}

		internal static object GetControlText(object control)
		{
			return ((Control)control).Text;
		}

		/// <summary>
		/// Local time, not UTC.
		/// </summary>
		internal static DateTime GetCurrentDateTime()
		{
			return DateTime.Now;
		}

		internal static object ConcatThreeStrings(object first, object second, object third)
		{
			return string.Concat((string)first, (string)second, (string)third);
		}
	}
}
