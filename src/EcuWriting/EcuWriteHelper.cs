/*
 * Prepares a firmware write for one ECU over ISO-TP. On connect it registers three address ranges
 * in a BitAllocator, each mapped to an offset in the image file measured from baseAddress.
 * GenerateWriteSequence checks the file length and lets the user tick the named fields to write.
 * BuildWriteStorage then turns the chosen segments into one exchange storage of download, transfer
 * and exit requests. The allocator is shared state: OnECUConnected must create it before
 * GenerateWriteSequence runs, and it is configured only once per instance. The static members cast
 * object arguments and forward them to library calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CarExchangeStorageLib;
using Diagnostics2;
using EcuAPILib;
using EcuFlashing2;
using EntryLib;
using ExchangeDriverLib;
using RallaRix;
using RallaRix.Properties;
using RangeAllocation;
using ScriptAPILib;
namespace EcuWriting
{
	internal partial class EcuWriteHelper : ECUHelper
	{
		/// <summary>
		/// One builder, made with the default packet and target-address types, formats every
		/// exchange that BuildWriteStorage stores.
		/// </summary>
		private object exchangeBuilder = new IsoTpExchangeBuilder(default(ISOTPPacket_PacketType), default(ISOTPPacket_TargetAddressType));
		/// <summary>
		/// Stays null until the first successful OnECUConnected, which uses it as the "already
		/// configured" marker; GenerateWriteSequence casts it, so it needs that call first.
		/// </summary>
		private object allocator;
		/// <summary>
		/// GenerateWriteSequence refuses any file whose byte length differs from this value.
		/// </summary>
		private uint expectedFileSize;
		/// <summary>
		/// Subtracted from each range start to give that range's offset in the file.
		/// </summary>
		private uint baseAddress;
		private uint firstRangeStart;
		private uint firstRangeLength;
		private uint secondRangeStart;
		private uint secondRangeLength;
		private uint thirdRangeStart;
		private uint thirdRangeLength;
		/// <summary>
		/// Builds a new one-element array on each read, so callers see only the Write function.
		/// </summary>
		public override ECUHelper.ECUFunctions[] ecuFunctions
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				ECUHelper.ECUFunctions[] functions = new ECUHelper.ECUFunctions[1];
				functions[0] = ECUHelper.ECUFunctions.Write;
				return functions;
			}
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string GetProtocolData()
		{
			return (string)GetProtocolResource();
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool OnECUConnected(out string error)
		{
			error = null;
			// Without an api the helper reports failure and leaves allocator null.
			if (api == null)
			{
				return false;
			}
			// A second connect keeps the ranges and flags already set rather than creating a fresh
			// allocator.
			if (allocator != null)
			{
				return true;
			}
			expectedFileSize = 1114112u;
			baseAddress = 12582912u;
			firstRangeStart = 12587520u;
			firstRangeLength = 128u;
			secondRangeStart = 12648448u;
			secondRangeLength = 196608u;
			thirdRangeStart = 12910592u;
			thirdRangeLength = 786432u;
			allocator = new BitAllocator();
			AddPeripheral(allocator, StringTable.StringTable.Lookup(64));
			SetRegisterInfo(allocator, StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(78), true, true, StringTable.StringTable.Lookup(92));
			// The last argument is the file offset: 12587520 - 12582912 = 4608, so these 128 bytes
			// are read from file position 4608.
			ReserveBitsAligned(allocator, StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(7206), firstRangeStart, firstRangeLength, firstRangeStart - baseAddress);
			// The offset is 12648448 - 12582912 = 65536, so the range covers file bytes 65536 to
			// 262143.
			ReserveBitsAligned(allocator, StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(7222), secondRangeStart, secondRangeLength, secondRangeStart - baseAddress);
			// The offset is 12910592 - 12582912 = 327680, and 327680 + 786432 = 1114112, so this
			// range ends exactly at expectedFileSize.
			ReserveBitsAligned(allocator, StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(7238), thirdRangeStart, thirdRangeLength, thirdRangeStart - baseAddress);
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool GenerateWriteSequence(ref List<IExchangeStorage> sequence, byte[] data, object fileName)
		{
			// A null list fails before the file is touched; new FileInfo on a null name would
			// throw.
			if (sequence == null)
			{
				return false;
			}
			long fileLength = GetFileLength(new FileInfo((string)fileName));
			// All registers are cleared to unlisted and excluded before the length check, so a
			// rejected file also leaves this reset in place.
			SetDefaultFlags(allocator, false, false);
			// The check is exact. A file one byte short or long is rejected with a message built
			// from expectedFileSize.
			if (fileLength != expectedFileSize)
			{
				ShowMessage(FormatText(StringTable.StringTable.Lookup(7254), expectedFileSize));
				return false;
			}
			// Only the named register is re-enabled, so the check list offers only its fields.
			SetRegisterFlags(allocator, StringTable.StringTable.Lookup(64), true, true);
			bool hasValues = false;
			uint[] tickedRows = null;
			// hasValues and tickedRows are filled by reference; tickedRows presumably marks the
			// rows shown as already ticked.
			string[] fieldNames = ((BitAllocator)allocator).CollectFieldNames(ref hasValues, ref tickedRows);
			// With no values the list has one full-width column; otherwise the widths are split
			// 70/30 for the name and value columns.
			uint[] columnWidths = new uint[1];
			columnWidths[0] = 100u;
			if (hasValues)
			{
				columnWidths = new uint[2];
				columnWidths[0] = 70u;
				columnWidths[1] = 30u;
			}
			CoScriptUtilities scriptUtilities = new CoScriptUtilitiesClass();
			string selection = (string)PromptCheckList(scriptUtilities, StringTable.StringTable.Lookup(1832), StringTable.StringTable.Lookup(1878), columnWidths, fieldNames, tickedRows, true, StringTable.StringTable.Lookup(348));
			// A null or empty answer, such as nothing ticked, ends with success and an unchanged
			// sequence.
			if (IsEmptyText(selection))
			{
				return true;
			}
			// The dialog returns the chosen names joined by '|'. A trailing '|' would yield an
			// empty name in the split.
			MarkNamesUsed(allocator, SplitText(selection, new char[] { '|' }));
			// Writes are sent in 128-byte frames, and each download request expects a block length
			// of 256 in its answer.
			return BuildWriteStorage(ref sequence, (BitAllocator)allocator, (string)fileName, StringTable.StringTable.Lookup(64), 128u, 256u);
		}

		/// <summary>
		/// Loads the chosen ranges from the file into a memory image at their addresses, then adds
		/// for each range a download request (service 52, answered with the unit's block length),
		/// the range in frames of frameLength bytes (service 54) and the transfer exit (service 55).
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool BuildWriteStorage(ref List<IExchangeStorage> sequence, BitAllocator bitAllocator, string fileName, string peripheral, uint frameLength, uint blockLength)
		{
			RangeAllocator ranges;
			List<PageCache.Entry> entries;
			bitAllocator.GetRegisterFields(peripheral, fileName, out ranges, out entries);
			// With neither segments nor entries there is nothing to send, so no storage is added.
			if (CountSegments(ranges.segments) <= 0 && CountEntries(entries) <= 0)
			{
				return true;
			}
			IMemory memory = new CoMemoryClass();
			// The image is cleared so that bytes from an earlier load cannot appear in unselected
			// areas.
			ClearMemory(memory);
			foreach (RangeAllocator.Segment segment in ranges.segments)
			{
				// Each segment is copied from its file offset to its ECU start address, so the
				// later reads use ECU addresses.
				LoadMemoryFile(memory, fileName, segment.Start, segment.Length, segment.Offset, false, false);
			}
			IExchangeStorage storage = new CoExchangeStorageClass();
			// The storage joins the sequence before it is filled, so a false return leaves it
			// there holding the exchanges stored so far.
			sequence.Add(storage);
			foreach (RangeAllocator.Segment segment in ranges.segments)
			{
				// Bytes 0-2 hold the start address and bytes 4-6 the length, each taken from
				// GetByte indexes 2, 1 and 0. Byte 3 stays zero from array creation.
				byte[] request = new byte[7];
				request[0] = GetByte(segment.Start, 2);
				request[1] = GetByte(segment.Start, 1);
				request[2] = GetByte(segment.Start, 0);
				request[4] = GetByte(segment.Length, 2);
				request[5] = GetByte(segment.Length, 1);
				request[6] = GetByte(segment.Length, 0);
				// The expected answer is blockLength as two bytes. For 256 these are GetByte(256,
				// 1) and GetByte(256, 0).
				if (!StoreExchange(exchangeBuilder, storage, 52, request, new byte[] { GetByte(blockLength, 1), GetByte(blockLength, 0) }, false))
				{
					return false;
				}
				for (uint offset = 0u; offset < segment.Length; offset += frameLength)
				{
					// The last frame carries the remainder. For a 200-byte segment the frames are
					// 128 and 72 bytes, and 196608 bytes give 1536 full frames.
					uint length = Math.Min(frameLength, segment.Length - offset);
					if (!StoreExchange(exchangeBuilder, storage, 54, ReadMemory(memory, segment.Start + offset, length, false), new byte[0], false))
					{
						return false;
					}
				}
				// Each segment is closed before the next segment's download request is stored.
				if (!StoreExchange(exchangeBuilder, storage, 55, new byte[0], new byte[0], false))
				{
					return false;
				}
			}
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void InitializeHost()
		{
			HostInitializer.Initialize();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void RaiseError(object helper, object args)
		{
			((ECUHelper)helper).FireOnError((RallaRix.ErrorEventArgs)args);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool AlwaysTrue()
		{
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool AlwaysFalse()
		{
			return false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetProtocolResource()
		{
			return Resources.rvnmVvpKN();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void AddPeripheral(object target, object name)
		{
			((BitAllocator)target).AddPeripheral((string)name);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetRegisterInfo(object target, object peripheral, object page, object source, bool listed, bool included, object dataByteText)
		{
			((BitAllocator)target).SetRegisterInfo((string)peripheral, (string)page, (string)source, listed, included, (string)dataByteText);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ReserveBitsAligned(object target, object peripheral, object page, object rule, uint address, uint length, uint offset)
		{
			((BitAllocator)target).ReserveBitsAligned((string)peripheral, (string)page, (string)rule, address, length, offset);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static long GetFileLength(object file)
		{
			// FileInfo.Length throws FileNotFoundException when the file does not exist.
			return ((FileInfo)file).Length;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetDefaultFlags(object target, bool listed, bool included)
		{
			((BitAllocator)target).SetDefaultFlags(listed, included);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetRegisterFlags(object target, object page, bool listed, bool included)
		{
			((BitAllocator)target).SetRegisterFlags((string)page, listed, included);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object FormatText(object format, object argument)
		{
			// The format gets a single argument, so only placeholder {0} can be filled.
			return string.Format((string)format, argument);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static DialogResult ShowMessage(object text)
		{
			return MessageBox.Show((string)text);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object PromptCheckList(object utilities, object title, object caption, object columnWidths, object names, object tickedRows, bool multiSelect, object header)
		{
			return ((IScriptUtilities)utilities).ShowCheckList((string)title, (string)caption, columnWidths, names, tickedRows, multiSelect, (string)header);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool IsEmptyText(object text)
		{
			// Null and "" both count as empty.
			return string.IsNullOrEmpty((string)text);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object SplitText(object text, object separators)
		{
			// Adjacent separators give empty strings, because Split is called without removal
			// options.
			return ((string)text).Split((char[])separators);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void MarkNamesUsed(object target, object names)
		{
			((BitAllocator)target).MarkNamesUsed((string[])names);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int CountSegments(object list)
		{
			return ((List<RangeAllocator.Segment>)list).Count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int CountEntries(object list)
		{
			return ((List<PageCache.Entry>)list).Count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ClearMemory(object memory)
		{
			((IMemory)memory).Clear();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ReplaceText(object text, object oldValue, object newValue)
		{
			return ((string)text).Replace((string)oldValue, (string)newValue);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void LoadMemoryFile(object memory, object path, uint start, uint length, uint offset, bool first, bool second)
		{
			((IMemory)memory).LoadFromFile((string)path, start, length, offset, first, second);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void InitializeArrayData(object array, RuntimeFieldHandle field)
		{
			RuntimeHelpers.InitializeArray((Array)array, field);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool StoreExchange(object builder, object storage, byte serviceId, object request, object response, bool scriptable)
		{
			// The builder's result is passed through unchanged. Callers stop at the first false.
			return ((IsoTpExchangeBuilder)builder).StoreExchange((IExchangeStorage)storage, serviceId, (byte[])request, (byte[])response, scriptable);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ReadMemory(object memory, uint start, uint length, bool flag)
		{
			return ((IMemory)memory).ReadData(start, length, flag);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void CopyArrayData(object source, long sourceIndex, object destination, long destinationIndex, long length)
		{
			Array.Copy((Array)source, sourceIndex, (Array)destination, destinationIndex, length);
		}
	}
}
