/*
 * Builds the exchange scripts that read or write a unit's memory through an ISO-TP exchange
 * builder. OnECUConnected sets the address fields for the detected unit type. The read and write
 * generators rely on those fields, so OnECUConnected must run first. GenerateReadSequence puts one
 * storage into the caller's list: setup requests, then one request per 4096-byte chunk from
 * calibration start to program end, each tagged with script events. GenerateWriteSequence checks
 * the image length, then adds one storage for the program area and one for the calibration area,
 * the routine start and the configuration write; each area is erased and then written as
 * CRC-protected data frames. The static helpers at the end cast their object arguments and forward
 * them to the builder, storage, string and message-box calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CarExchangeStorageLib;
using ExchangeDriverLib;
using RallaRix;
using RallaRix.Properties;

namespace EcuDataAccess
{
	internal partial class EcuDataReader : ECUHelper
	{
		/// <summary>
		/// A new two-element array is built on every get, so a caller that changes it does not
		/// affect later reads.
		/// </summary>
		public override ECUHelper.ECUFunctions[] ecuFunctions
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return new ECUHelper.ECUFunctions[]
				{
					ECUHelper.ECUFunctions.Read,
					ECUHelper.ECUFunctions.Write
				};
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string GetProtocolData()
		{
			// The resource is cast to string, which throws InvalidCastException if it is another
			// type.
			return (string)LoadProtocolResource();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool OnECUConnected(out string errorMessage)
		{
			// The error message is always null, whether or not the connection is accepted.
			errorMessage = null;
			// Without an api object the connection is refused and the address fields keep their
			// earlier values.
			if (api == null)
			{
				return false;
			}
			// Any other unit type leaves every address field as it was and still returns true, so
			// the sequence builders then work from those old values.
			switch (ecuType)
			{
			case ECUHelper.ECUType.EMS3120:
				romStart = 0U;
				romSize = 2097152U;
				calibrationStart = 114688U;
				calibrationSize = 131072U;
				programStart = 262144U;
				// The read range runs from calibrationStart through the end of the program area:
				// 262144 + 1310208 - 1 = 1572351.
				programSize = 1310208U;
				break;
			case ECUHelper.ECUType.EMS3125:
				romStart = 0U;
				romSize = 2621440U;
				calibrationStart = 262144U;
				calibrationSize = 258048U;
				programStart = 524288U;
				// Read end here is 524288 + 2096640 - 1 = 2620927. Program writes in 128-byte
				// blocks take up to 16380 frames.
				programSize = 2096640U;
				break;
			}
			return true;
		}

		/// <summary>
		/// Builds a dump sequence that ignores the connected type's fields: request addresses run
		/// from 0 in 4096-byte steps while below 1572863, giving 384 requests, the last at 1568768.
		/// fileName is not used. A null list or the first failed store returns false, and a partly
		/// filled storage then stays in the list.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool BuildSequenceList(ref List<IExchangeStorage> exchanges, object fileName)
		{
			if (exchanges == null)
			{
				return false;
			}
			IExchangeStorage exchange = new CoExchangeStorageClass();
			exchanges.Add(exchange);
			for (uint address = 0U; address < 1572863U; address += 4096U)
			{
				// Each service-53 request is five bytes: 128, the address bytes taken with GetByte
				// indexes 2, 1 and 0, then 16. The expected response is empty.
				byte[] request = new byte[5];
				request[0] = 128;
				request[1] = GetByte(address, 2);
				request[2] = GetByte(address, 1);
				request[3] = GetByte(address, 0);
				request[4] = 16;
				if (!StoreExchangeData(exchangeBuilder, exchange, 53, request, new byte[0], null, true))
				{
					return false;
				}
				// Script events attach to the exchange item just appended, so they must follow its
				// StoreExchangeData call.
				IScriptableExchangeData scriptableExchangeData = (IScriptableExchangeData)GetItemAt(exchange, GetItemCount(exchange) - 1U);
				SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4492), ConcatText(StringTable.StringTable.Lookup(4526), FormatText(StringTable.StringTable.Lookup(4548), address), StringTable.StringTable.Lookup(4566)));
				SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4574), StringTable.StringTable.Lookup(4602));
			}
			return true;
		}

		/// <summary>
		/// Puts a single storage into the list holding the setup requests, one read request per
		/// chunk and a closing event. Every store is checked, and the first failure returns false
		/// with the partial storage left in the list.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool GenerateReadSequence(ref List<IExchangeStorage> exchanges, object fileName)
		{
			if (exchanges == null)
			{
				return false;
			}
			IExchangeStorage exchange = new CoExchangeStorageClass();
			exchanges.Add(exchange);
			string[] parts = new string[5];
			parts[0] = StringTable.StringTable.Lookup(4680);
			parts[1] = (string)FormatText(StringTable.StringTable.Lookup(4548), romStart);
			parts[2] = StringTable.StringTable.Lookup(4750);
			parts[3] = (string)FormatText(StringTable.StringTable.Lookup(4548), romSize);
			parts[4] = StringTable.StringTable.Lookup(4812);
			string range = (string)JoinText(parts);
			// An empty exchange only carries a script event, here the text built from the ROM
			// start and size.
			if (!AddEmptyExchange(exchangeBuilder, exchange))
			{
				return false;
			}
			IScriptableExchangeData scriptableExchangeData = (IScriptableExchangeData)GetItemAt(exchange, GetItemCount(exchange) - 1U);
			SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4840), ConcatText(StringTable.StringTable.Lookup(4868), range, StringTable.StringTable.Lookup(4894)));
			// Four single-byte service-33 requests follow, carrying 240, 241, 254 and 255, each
			// with its own script event.
			if (!StoreExchangeData(exchangeBuilder, exchange, 33, new byte[] { 240 }, new byte[0], null, true))
			{
				return false;
			}
			scriptableExchangeData = (IScriptableExchangeData)GetItemAt(exchange, GetItemCount(exchange) - 1U);
			SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4492), StringTable.StringTable.Lookup(4902));
			if (!StoreExchangeData(exchangeBuilder, exchange, 33, new byte[] { 241 }, new byte[0], null, true))
			{
				return false;
			}
			scriptableExchangeData = (IScriptableExchangeData)GetItemAt(exchange, GetItemCount(exchange) - 1U);
			SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4492), StringTable.StringTable.Lookup(5030));
			if (!StoreExchangeData(exchangeBuilder, exchange, 33, new byte[] { 254 }, new byte[0], null, true))
			{
				return false;
			}
			scriptableExchangeData = (IScriptableExchangeData)GetItemAt(exchange, GetItemCount(exchange) - 1U);
			SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4492), StringTable.StringTable.Lookup(5158));
			if (!StoreExchangeData(exchangeBuilder, exchange, 33, new byte[] { 255 }, new byte[0], null, true))
			{
				return false;
			}
			scriptableExchangeData = (IScriptableExchangeData)GetItemAt(exchange, GetItemCount(exchange) - 1U);
			SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4492), StringTable.StringTable.Lookup(5286));
			// This inclusive end covers calibration and program together, with the gap between
			// them.
			uint endAddress = programStart + programSize - 1U;
			// Reading starts at calibrationStart, so memory below it is not requested.
			uint address = calibrationStart;
			while (address <= endAddress)
			{
				// Chunks are 4096 bytes except the last. For EMS3120, 1457664 bytes give 355 full
				// chunks and a last one of 3584 bytes. EMS3125 ends the same way, after 575 full
				// chunks.
				uint chunk = 4096U;
				if (endAddress + 1U - address < chunk)
				{
					chunk = endAddress + 1U - address;
				}
				// The chunk's address range appears only in this empty exchange's script text. The
				// service-53 request that follows is always the single byte 128.
				if (!AddEmptyExchange(exchangeBuilder, exchange))
				{
					return false;
				}
				scriptableExchangeData = (IScriptableExchangeData)GetItemAt(exchange, GetItemCount(exchange) - 1U);
				SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4840), JoinText(new string[]
				{
					StringTable.StringTable.Lookup(5414),
					(string)FormatText(StringTable.StringTable.Lookup(4548), address),
					StringTable.StringTable.Lookup(5504),
					(string)FormatText(StringTable.StringTable.Lookup(4548), address + chunk - 1U),
					StringTable.StringTable.Lookup(5546)
				}));
				if (!StoreExchange(exchangeBuilder, exchange, 53, new byte[] { 128 }, new byte[0], true))
				{
					return false;
				}
				scriptableExchangeData = (IScriptableExchangeData)GetItemAt(exchange, GetItemCount(exchange) - 1U);
				SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4840), StringTable.StringTable.Lookup(5552));
				SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4492), StringTable.StringTable.Lookup(5598));
				SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4574), StringTable.StringTable.Lookup(5980));
				// Adding the shortened last chunk lands exactly on endAddress + 1, which ends the
				// loop.
				address += chunk;
			}
			if (!AddEmptyExchange(exchangeBuilder, exchange))
			{
				return false;
			}
			scriptableExchangeData = (IScriptableExchangeData)GetItemAt(exchange, GetItemCount(exchange) - 1U);
			// The closing event carries the ROM range and the file name after the replacement.
			// fileName must be a non-null string or the cast and Replace throw.
			SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4840), JoinText(new string[]
			{
				StringTable.StringTable.Lookup(6500),
				(string)FormatText(StringTable.StringTable.Lookup(4548), romStart),
				StringTable.StringTable.Lookup(6540),
				(string)FormatText(StringTable.StringTable.Lookup(4548), romSize),
				StringTable.StringTable.Lookup(6548),
				(string)ReplaceText((string)fileName, StringTable.StringTable.Lookup(1512), StringTable.StringTable.Lookup(1518)),
				StringTable.StringTable.Lookup(6558)
			}));
			return true;
		}

		/// <summary>
		/// Checks the image size, then writes the program area and after it the calibration area,
		/// the routine and the configuration area.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool GenerateWriteSequence(ref List<IExchangeStorage> exchanges, byte[] data, object fileName)
		{
			// A null list returns false before data is touched. A null data array throws at the
			// length check.
			if (exchanges == null)
			{
				return false;
			}
			// The image must be exactly romSize bytes: 2097152 for EMS3120 and 2621440 for
			// EMS3125.
			if (data.Length != romSize)
			{
				ShowMessage(FormatText(StringTable.StringTable.Lookup(7254), romSize), StringTable.StringTable.Lookup(6718));
				return false;
			}
			// && skips the calibration storage when the program area fails. On success the list
			// gains two storages, program first.
			return WriteProgramArea(ref exchanges, data, fileName) && WriteCalibrationArea(ref exchanges, data, fileName);
		}

		/// <summary>
		/// Appends its storage before erasing, so a failed erase still leaves that storage in the
		/// list.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool WriteProgramArea(ref List<IExchangeStorage> exchanges, byte[] data, object fileName)
		{
			IExchangeStorage exchangeStorage = new CoExchangeStorageClass();
			exchanges.Add(exchangeStorage);
			// The 45000.0 timeout only reaches the erase exchange's script event text.
			if (!EraseArea(exchangeStorage, MemoryArea.Program, 45000.0))
			{
				return false;
			}
			// offset equals programStart, so data is indexed by absolute address and must be at
			// least programStart + programSize bytes long.
			return WriteMemory(exchangeStorage, MemoryArea.Program, programStart, programStart + programSize - 1U, data, programStart, 128U, false, true);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool WriteCalibrationArea(ref List<IExchangeStorage> exchanges, byte[] data, object fileName)
		{
			IExchangeStorage exchangeStorage = new CoExchangeStorageClass();
			exchanges.Add(exchangeStorage);
			if (!EraseArea(exchangeStorage, MemoryArea.Calibration, 45000.0))
			{
				return false;
			}
			// As with the program area, data is indexed by absolute address, here from
			// calibrationStart to calibrationStart + calibrationSize - 1.
			if (!WriteMemory(exchangeStorage, MemoryArea.Calibration, calibrationStart, calibrationStart + calibrationSize - 1U, data, calibrationStart, 128U, false, true))
			{
				return false;
			}
			// The routine start and the configuration write go into the same storage, after the
			// calibration frames.
			if (!StartRoutine(exchangeStorage))
			{
				return false;
			}
			return WriteConfigurationArea(exchangeStorage);
		}

		/// <summary>
		/// Splits the inclusive range low_address..high_address into blocks of at most
		/// max_data_length bytes. Each block is read from data at offset + position, and each block
		/// sent becomes one service-52 frame. high_address must not be below low_address.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool WriteMemory(IExchangeStorage exchange, MemoryArea area, uint low_address, uint high_address, byte[] data, uint offset, uint max_data_length, bool create_log_entry, bool skip_empty_blocks)
		{
			uint totalLength = high_address - low_address + 1U;
			uint position = 0U;
			while (position < totalLength)
			{
				uint blockLength = totalLength - position;
				if (max_data_length < blockLength)
				{
					blockLength = max_data_length;
				}
				bool send = false;
				if (!skip_empty_blocks)
				{
					send = true;
				}
				else
				{
					// A block is sent once any byte is non-zero. An all-zero block makes no frame,
					// but position still advances, so later frames keep their absolute addresses.
					for (uint i = 0U; i < blockLength; i += 1U)
					{
						if (data[offset + position + i] != 0)
						{
							send = true;
							break;
						}
					}
				}
				if (send)
				{
					uint address = low_address + position;
					// The frame is laid out as area code, three address bytes, a length byte,
					// blockLength data bytes, and two CRC bytes at the end.
					byte[] frame = new byte[7U + blockLength];
					frame[0] = (byte)area;
					frame[1] = GetByte(address, 2);
					frame[2] = GetByte(address, 1);
					frame[3] = GetByte(address, 0);
					// The length fits one byte because the callers cap blocks at 128 or 48 bytes.
					frame[4] = (byte)blockLength;
					CopyArray(data, position + offset, frame, 5L, blockLength);
					// The CRC is first run over the service byte 52 with no final XOR. It then
					// continues over the frame without its two CRC slots and ends with an XOR of
					// 65535. The result equals one pass over 52 followed by the frame body.
					ushort crc = ComputeCrc16(65535, new byte[] { 52 }, 1, 0);
					crc = ComputeCrc16(crc, frame, frame.Length - 2, 65535);
					frame[frame.Length - 2] = GetByte(crc, 0);
					frame[frame.Length - 1] = GetByte(crc, 1);
					// Each data frame expects the single response byte 2.
					if (!StoreExchange(exchangeBuilder, exchange, 52, frame, new byte[] { 2 }, create_log_entry))
					{
						return false;
					}
				}
				position += blockLength;
			}
			return true;
		}

		/// <summary>
		/// Prepares an area for its data frames: erases it, waiting up to the timeout.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool EraseArea(IExchangeStorage exchange, MemoryArea area, double timeout)
		{
			// Sends service 49 with 129 and the area code, expecting 129 back. timeout is written
			// only into the script event text.
			if (!StoreExchange(exchangeBuilder, exchange, 49, new byte[] { 129, (byte)area }, new byte[] { 129 }, true))
			{
				return false;
			}
			IScriptableExchangeData scriptableExchangeData = (IScriptableExchangeData)GetItemAt(exchange, GetItemCount(exchange) - 1U);
			SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4840), ConcatObjects(StringTable.StringTable.Lookup(6930), timeout, StringTable.StringTable.Lookup(5546)));
			return true;
		}

		/// <summary>
		/// Sends two service-49 exchanges. The first, 130,0, expects 130,1 and is not logged. The
		/// second, 130,1, expects no bytes, is logged, and gets the script events with the fixed
		/// 10000.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool StartRoutine(IExchangeStorage exchange)
		{
			if (!StoreExchange(exchangeBuilder, exchange, 49, new byte[] { 130, 0 }, new byte[] { 130, 1 }, false))
			{
				return false;
			}
			if (!StoreExchange(exchangeBuilder, exchange, 49, new byte[] { 130, 1 }, new byte[0], true))
			{
				return false;
			}
			IScriptableExchangeData scriptableExchangeData = (IScriptableExchangeData)GetItemAt(exchange, GetItemCount(exchange) - 1U);
			SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4840), ConcatObjects(StringTable.StringTable.Lookup(6930), 10000, StringTable.StringTable.Lookup(5546)));
			SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4492), StringTable.StringTable.Lookup(7024));
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool WriteConfigurationArea(IExchangeStorage exchange)
		{
			// Writes 48 zero bytes to addresses 0 to 47 as one 55-byte frame. skip_empty_blocks is
			// false, so this all-zero block is still sent, and the frame is logged.
			byte[] configuration = new byte[48];
			if (!WriteMemory(exchange, MemoryArea.Configuration, 0U, 47U, configuration, 0U, 48U, true, false))
			{
				return false;
			}
			// The events attach to the configuration frame, which is the storage's last item.
			IScriptableExchangeData scriptableExchangeData = (IScriptableExchangeData)GetItemAt(exchange, GetItemCount(exchange) - 1U);
			SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4840), StringTable.StringTable.Lookup(7074));
			SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4492), StringTable.StringTable.Lookup(7130));
			SetScriptEvent(scriptableExchangeData, StringTable.StringTable.Lookup(4574), StringTable.StringTable.Lookup(7130));
			return true;
		}

		/// <summary>
		/// Computes a bitwise CRC-16, least significant bit first, with polynomial 33800 (0x8408,
		/// the reflected form of 0x1021) over the first length bytes of data. final_xor is applied
		/// only at the end, so a result computed with final_xor 0 can seed a further call.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private ushort ComputeCrc16(ushort initial, byte[] data, int length, ushort final_xor)
		{
			// Asking for more bytes than the array holds throws. A length of 0 returns initial ^
			// final_xor.
			if (data.Length < length)
			{
				throw new Exception(StringTable.StringTable.Lookup(7178));
			}
			ushort crc = initial;
			for (int i = 0; i < length; i++)
			{
				byte b = data[i];
				for (int bit = 0; bit < 8; bit++)
				{
					// When the low bits of crc and the data byte match, crc is only shifted;
					// otherwise the polynomial is folded in after the shift.
					if (((crc ^ b) & 1) == 0)
					{
						crc >>= 1;
					}
					else
					{
						crc = (ushort)(crc >> 1 ^ 33800);
					}
					b >>= 1;
				}
			}
			return (ushort)(crc ^ final_xor);
		}

		/// <summary>
		/// Casts and forwards. An argument of another type throws InvalidCastException, as in every
		/// helper below.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void RaiseErrorEvent(object helper, object args)
		{
			((ECUHelper)helper).FireOnError((ErrorEventArgs)args);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object LoadProtocolResource()
		{
			return Resources.tur2KFrcw();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool StoreExchangeData(object builder, object exchange, byte service, object request, object response, object mask, bool createLogEntry)
		{
			return ((IsoTpExchangeBuilder)builder).StoreExchangeData((IExchangeStorage)exchange, service, (byte[])request, (byte[])response, (byte[])mask, createLogEntry);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint GetItemCount(object exchange)
		{
			return ((IExchangeStorage)exchange).count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetItemAt(object exchange, uint index)
		{
			// Callers pass count - 1 right after a store to reach the item just added.
			return ((IExchangeStorage)exchange).get_Items(index);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object FormatText(object format, object arg)
		{
			// Uses the current culture, so formats such as hexadecimal come from the looked-up
			// format string.
			return string.Format((string)format, arg);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ConcatText(object first, object second, object third)
		{
			return string.Concat((string)first, (string)second, (string)third);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetScriptEvent(object data, object name, object script)
		{
			((IScriptableExchangeData)data).SetScriptEventByName((string)name, (string)script);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object JoinText(object values)
		{
			// Null elements of the string array are treated as empty strings.
			return string.Concat((string[])values);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool AddEmptyExchange(object builder, object exchange)
		{
			return ((IsoTpExchangeBuilder)builder).AddEmptyExchange((IExchangeStorage)exchange);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool StoreExchange(object builder, object exchange, byte service, object request, object response, bool createLogEntry)
		{
			return ((IsoTpExchangeBuilder)builder).StoreExchange((IExchangeStorage)exchange, service, (byte[])request, (byte[])response, createLogEntry);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ReplaceText(object text, object oldValue, object newValue)
		{
			return ((string)text).Replace((string)oldValue, (string)newValue);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object FormatText(object format, object arg0, object arg1)
		{
			return string.Format((string)format, arg0, arg1);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static DialogResult ShowMessage(object text, object caption)
		{
			// GenerateWriteSequence ignores the returned result. The box only informs the user
			// before returning false.
			return MessageBox.Show((string)text, (string)caption);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void InitializeArrayFromHandle(object array, RuntimeFieldHandle handle)
		{
			// Fills array from the static data field identified by handle.
			RuntimeHelpers.InitializeArray((Array)array, handle);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static DialogResult ShowMessageWithButtons(object text, object caption, MessageBoxButtons buttons)
		{
			return MessageBox.Show((string)text, (string)caption, buttons);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ConcatObjects(object first, object second, object third)
		{
			// Takes objects, so numbers such as the 45000.0 timeout are turned into text by their
			// ToString.
			return string.Concat(first, second, third);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void CopyArray(object source, long sourceIndex, object destination, long destinationIndex, long length)
		{
			// In WriteMemory this copies blockLength bytes from data at position + offset into the
			// frame starting at index 5.
			Array.Copy((Array)source, sourceIndex, (Array)destination, destinationIndex, length);
		}

		/// <summary>
		/// The memory areas of the unit, sent as the first byte of each data frame (codes chosen).
		/// </summary>
		private enum MemoryArea : byte
		{
			/// <summary>
			/// The value is byte 0 of each WriteMemory frame and byte 1 of the erase request.
			/// </summary>
			Calibration = 1,
			Program = 2,
			Configuration = 3
		}

		/// <summary>
		/// Kept as object and cast back to IsoTpExchangeBuilder in each wrapper. It is built with
		/// the default value of both the packet type and the target address type.
		/// </summary>
		private object exchangeBuilder = new IsoTpExchangeBuilder(default(ISOTPPacket_PacketType), default(ISOTPPacket_TargetAddressType));

		/// <summary>
		/// This and the fields below hold byte addresses and byte counts. Only OnECUConnected sets
		/// them, and the read and write generators read them.
		/// </summary>
		private uint romStart;

		private uint romSize;

		private uint calibrationStart;

		private uint calibrationSize;

		private uint programStart;

		private uint programSize;
	}
}
