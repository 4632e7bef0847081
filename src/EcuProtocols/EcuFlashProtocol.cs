/*
 * Drives reading and writing of an ECU's flash through the host's script exchange. When the ECU
 * connects, a BitAllocator is built once with two registers covering three address ranges. The
 * read and write sequence methods then flag which registers to offer, show a checklist of their
 * fields, mark the picked names as used and pass the allocator to a builder. The builders ask the
 * allocator for the chosen segments and page entries and turn them into text script events in one
 * new exchange storage, framed by an opening and a closing event. The static members at the end
 * are thin casting wrappers over the same library calls.
 */
using RallaRix.Properties;

using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;

using ScriptAPILib;
using ServiceAPILib;
using CarExchangeStorageLib;
using MSXML2;
using RallaRix;
using EcuFlashing2;
using EntryLib;
using RangeAllocation;
using ScriptEventBinding;

using static StringTable.StringTable;

namespace EcuProtocols
{
	class EcuFlashProtocol : ECUHelper
	{
		/// <summary>
		/// One writer is shared by both builders; every event goes through it, and a false result
		/// from it aborts the build.
		/// </summary>
		ScriptEventWriter scriptEventWriter = new ScriptEventWriter();
		/// <summary>
		/// Stays null until OnECUConnected succeeds; both Generate methods dereference it, so that
		/// call must come first.
		/// </summary>
		BitAllocator allocator;
		
		/// <summary>
		/// The first register covers 0xA0000000 up to 0xA0178000 (1540096 = 0x178000 bytes), below
		/// secondOffset; a write file of exactly this length selects it.
		/// </summary>
		uint firstOffset = 0xA0000000u;
		uint firstLength = 1540096u;
		// The second register (chosen place, above the first): 0x4000 bytes, then 0x40000 bytes
		// that follow them in the file.
		uint secondOffset = 0xA0180000u;
		uint secondLength = 0x4000u;
		/// <summary>
		/// Third range: 0x40000 bytes from 0xA01C0000, leaving a gap after the second range, which
		/// ends at 0xA0184000. A write file of secondLength + thirdLength = 0x44000 (278528) bytes
		/// selects the second register.
		/// </summary>
		uint thirdOffset = 0xA01C0000u;
		uint thirdLength = 0x40000u;
		
		public override ECUFunctions[] ecuFunctions
		{
			get
			{
				// Slot 0 keeps the enum's default value; only slot 1 is set.
				ECUFunctions[] value = new ECUFunctions[2];
				
				value[1] = ECUFunctions.Write;
				
				return value;
			}
		}
		
		public override string GetProtocolData()
		{
            return (string)GetResourceData();
		}
		
		public override bool OnECUConnected(out String errorMessage)
		{
			errorMessage = null;
			// Without the host API the connection fails, with errorMessage still null.
			if (api == null)
			{
				return false;
			}
			// The allocator is built only once; later connects reuse it, with flags and used names
			// as earlier sequences left them.
			if (allocator != null)
			{
				return true;
			}
			allocator = new BitAllocator();
			allocator.AddPeripheral(Lookup(64));
			// The Lookup(64) text serves both as the peripheral name and as the first register's
			// page name; Lookup(116) names the second register.
			allocator.SetRegisterInfo(Lookup(64), Lookup(64), Lookup(78), true, true, Lookup(92));
			allocator.ReserveBitsAligned(Lookup(64), Lookup(64), Lookup(104), firstOffset, firstLength, 0u);
			allocator.SetRegisterInfo(Lookup(64), Lookup(116), Lookup(144), true, true, Lookup(170));
			allocator.ReserveBitsAligned(Lookup(64), Lookup(116), Lookup(194), secondOffset, secondLength, 0u);
			// The third range goes into the same register as the second, with offset 0x4000, equal
			// to secondLength.
			allocator.ReserveBitsAligned(Lookup(64), Lookup(116), Lookup(208), thirdOffset, thirdLength, 0x4000u);
			
			return true;
		}
		
		public override bool GenerateReadSequence(ref List<IExchangeStorage> exchangeStorages, object fileInfoPath)
		{
			if (exchangeStorages == null)
			{
				return false;
			}
			uint[] tickedRows;
			string[] fieldNames;
			uint[] columnWidths;
			string selection;
			bool hasValues;
			
			// Every register is offered for reading, unlike the write path, which flags only the
			// one matching the file size.
			allocator.SetDefaultFlags(true, true);
			hasValues = false;
			tickedRows = null;
			// The allocator fills hasValues and tickedRows; tickedRows gives the rows ticked when
			// the checklist opens.
			fieldNames = allocator.CollectFieldNames(ref hasValues, ref tickedRows);
			columnWidths = new uint[1];
			columnWidths[0] = 100u;
			// When CollectFieldNames reports values, the checklist shows two columns split 70/30.
			// Otherwise it shows one full-width column.
			if (hasValues)
			{
				columnWidths = new uint[2];
				columnWidths[0] = 70u;
				columnWidths[1] = 30u;
			}
			CoScriptUtilities scriptUtilities = new CoScriptUtilities();
			selection = (string)scriptUtilities.ShowCheckList(Lookup(222), Lookup(268), columnWidths, fieldNames, tickedRows, true, Lookup(348));
			// An empty selection, such as from a cancelled dialog, returns true without adding any
			// storage.
			if (string.IsNullOrEmpty(selection))
			{
				return true;
			}
			// The checklist returns the ticked names joined by '|'.
			allocator.MarkNamesUsed(selection.Split('|'));
			// Reads go in 4096-byte requests.
			if (!BuildReadStorages(ref exchangeStorages, allocator, (string)fileInfoPath, Lookup(64), 4096u))
			{
				return false;
			}
			return true;
		}
		
		public override bool GenerateWriteSequence(ref List<IExchangeStorage> exchangeStorages, byte[] outDataBytes, object fileInfoPath)
		{
			if (exchangeStorages == null)
			{
				return false;
			}
			long fileSize;
			bool hasValues;
			uint[] tickedRows;
			string[] fieldNames;
			uint[] columnWidths;
			string selection;
			
			// The file's length alone picks the target register; the path must name an existing
			// file for the size checks below to match.
			fileSize = new FileInfo((string)fileInfoPath).Length;
			allocator.SetDefaultFlags(false, false);
			if (fileSize == firstLength)
			{
				allocator.SetRegisterFlags(Lookup(64), true, true);
			}
			else if (fileSize == secondLength + thirdLength)
			{
				allocator.SetRegisterFlags(Lookup(116), true, true);
			}
			else
			{
				// Any other size shows the two accepted lengths and aborts; for example, a
				// 1540097-byte file matches neither.
				ShowMessage(string.Format(Lookup(1664), firstLength, secondLength + thirdLength));
				return false;
			}
			hasValues = false;
			tickedRows = null;
			fieldNames = allocator.CollectFieldNames(ref hasValues, ref tickedRows);
			columnWidths = new uint[1];
			columnWidths[0] = 100u;
			if (hasValues)
			{
				columnWidths = new uint[2];
				columnWidths[0] = 70u;
				columnWidths[1] = 30u;
			}
			CoScriptUtilities scriptUtilities = new CoScriptUtilities();
			selection = (string)scriptUtilities.ShowCheckList(Lookup(1832), Lookup(1878), columnWidths, fieldNames, tickedRows, true, Lookup(348));
			if (string.IsNullOrEmpty(selection))
			{
				return true;
			}
			allocator.MarkNamesUsed(selection.Split('|'));
			// Erases use 32768-byte blocks and transfers use 4096-byte blocks.
			if (!BuildWriteStorages(ref exchangeStorages, allocator, (string)fileInfoPath, Lookup(64), 32768u, 4096u))
			{
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Builds the read script: an opening event, then a header and one chunked read request per
		/// block of every segment, then one event per page entry, then the closing event.
		/// </summary>
		private bool BuildReadStorages(ref List<IExchangeStorage> exchangeStorages, BitAllocator bitAllocator, string filePath, string peripheral, uint blockSize)
		{
			RangeAllocator ranges = null;
			List<PageCache.Entry> entries = null;
			bitAllocator.GetRegisterFields(peripheral, filePath, out ranges, out entries);
			// When nothing is selected, no storage is added and the build still succeeds.
			if (ranges.segments.Count <= 0 && entries.Count <= 0)
			{
				return true;
			}
			IExchangeStorage storage = new CoExchangeStorageClass();
			// The storage joins the caller's list before any event is written to it.
			exchangeStorages.Add(storage);
			if (!scriptEventWriter.AddScriptEvent(storage, Lookup(354)))
			{
				return false;
			}
			if (ranges.segments.Count > 0)
			{
				if (!scriptEventWriter.AddScriptEvent(storage, Lookup(414) + peripheral + Lookup(450)))
				{
					return false;
				}
				foreach (RangeAllocator.Segment segment in ranges.segments)
				{
					uint offset = 0u;
					while (offset < segment.Length)
					{
						uint address = segment.Start + offset;
						// The last chunk is the remainder: a 10000-byte segment with blockSize
						// 4096 gives requests of 4096, 4096 and 1808 bytes at Start, Start+4096
						// and Start+8192.
						uint length = ((segment.Length - offset < blockSize) ? (segment.Length - offset) : blockSize);
						if (!scriptEventWriter.AddScriptEvent(storage, string.Format(Lookup(476) + peripheral + Lookup(508), address, length)))
						{
							return false;
						}
						offset += length;
					}
				}
			}
			if (entries.Count > 0)
			{
				foreach (PageCache.Entry entry in entries)
				{
					// Each entry's event is one string: Lookup(598), then every rule formatted
					// with its zero-based position, start, length and limit, then the peripheral
					// part, and finally the entry's Target with Lookup(1512) replaced by
					// Lookup(1518).
					string text = Lookup(598);
					int index = 0;
					foreach (PageCache.Rule rule in entry.rules.Values)
					{
						text = text + string.Format(Lookup(976), new object[] { index, rule.Start, rule.Length, rule.Limit });
						index++;
					}
					if (!scriptEventWriter.AddScriptEvent(storage, text + string.Format(Lookup(414) + peripheral + Lookup(1182), new object[0]) + entry.Target.Replace(Lookup(1512), Lookup(1518)) + Lookup(1526)))
					{
						return false;
					}
				}
			}
			return scriptEventWriter.AddScriptEvent(storage, Lookup(1580));
		}

        /// <summary>
        /// Builds the write script inside the same opening and closing events as the read script.
        /// Here page-entry events come first, and each segment gets its erase requests before its
        /// transfer requests.
        /// </summary>
        private bool BuildWriteStorages(ref List<IExchangeStorage> exchangeStorages, BitAllocator bitAllocator, string filePath, string peripheral, uint eraseBlockSize, uint transferBlockSize)
		{
			RangeAllocator ranges = null;
			List<PageCache.Entry> entries = null;
			bitAllocator.GetRegisterFields(peripheral, filePath, out ranges, out entries);
			if (ranges.segments.Count <= 0 && entries.Count <= 0)
			{
				return true;
			}
			IExchangeStorage storage = new CoExchangeStorageClass();
			exchangeStorages.Add(storage);
			if (!scriptEventWriter.AddScriptEvent(storage, Lookup(354)))
			{
				return false;
			}
			if (entries.Count > 0)
			{
				if (!scriptEventWriter.AddScriptEvent(storage, Lookup(414) + peripheral + Lookup(450)))
				{
					return false;
				}
				foreach (PageCache.Entry entry in entries)
				{
					foreach (PageCache.Rule rule in entry.rules.Values)
					{
						// One event per rule, carrying the entry's Key with the same replacement
						// as the read path, then limit, length and start in that order.
						if (!scriptEventWriter.AddScriptEvent(storage, string.Format(Lookup(414) + peripheral + Lookup(1960), new object[] { entry.Key.Replace(Lookup(1512), Lookup(1518)), rule.Limit, rule.Length, rule.Start })))
						{
							return false;
						}
					}
				}
			}
			if (ranges.segments.Count > 0)
			{
				foreach (RangeAllocator.Segment segment in ranges.segments)
				{
					// A segment with exactly the first register's start and length gets the fixed
					// event sequence from AddSpecialSegmentEvents instead of per-block erase
					// requests. Its transfer requests below are still emitted.
					if (segment.Start == firstOffset && segment.Length == firstLength)
					{
						if (!AddSpecialSegmentEvents(storage))
						{
							return false;
						}
					}
					else if (eraseBlockSize > 0u)
					{
						uint eraseOffset = 0u;
						while (eraseOffset < segment.Length)
						{
							uint eraseAddress = segment.Start + eraseOffset;
							// For a 0x40000-byte segment this gives eight 32768-byte erase
							// requests, followed below by sixty-four 4096-byte transfer requests.
							uint eraseLength = ((segment.Length - eraseOffset < eraseBlockSize) ? (segment.Length - eraseOffset) : eraseBlockSize);
							if (!scriptEventWriter.AddScriptEvent(storage, string.Format(Lookup(2300) + peripheral + Lookup(508), eraseAddress, eraseLength)))
							{
								return false;
							}
							eraseOffset += eraseLength;
						}
					}
					uint offset = 0u;
					while (offset < segment.Length)
					{
						uint address = segment.Start + offset;
						uint length = ((segment.Length - offset < transferBlockSize) ? (segment.Length - offset) : transferBlockSize);
						if (!scriptEventWriter.AddScriptEvent(storage, string.Format(Lookup(2334) + peripheral + Lookup(508), address, length)))
						{
							return false;
						}
						offset += length;
					}
				}
			}
			return scriptEventWriter.AddScriptEvent(storage, Lookup(1580));
		}

		/// <summary>
		/// Writes five fixed events in order for the first register's full segment; the first
		/// failure skips the rest and returns false.
		/// </summary>
		private bool AddSpecialSegmentEvents(IExchangeStorage storage)
		{
			if (!scriptEventWriter.AddScriptEvent(storage, Lookup(23036)))
			{
				return false;
			}
			if (!scriptEventWriter.AddScriptEvent(storage, Lookup(2644)))
			{
				return false;
			}
			if (!scriptEventWriter.AddScriptEvent(storage, Lookup(2782)))
			{
				return false;
			}
			if (!scriptEventWriter.AddScriptEvent(storage, Lookup(23174)))
			{
				return false;
			}
			return scriptEventWriter.AddScriptEvent(storage, Lookup(23312));
		}
		
		internal static void InitializeHost()
		{
            // Runs the host's diagnostic initialisation.
            Diagnostics2.HostInitializer.Initialize();
        }

		/// <summary>
		/// The casts throw InvalidCastException unless helper is an ECUHelper and args is a
		/// RallaRix.ErrorEventArgs.
		/// </summary>
		internal static void RaiseError(object helper, object args)
		{
			((ECUHelper)helper).FireOnError((RallaRix.ErrorEventArgs)args);
		}

		internal static bool AlwaysTrue()
		{
			return true;
		}

		internal static bool AlwaysFalse()
		{
			return false;
		}

		internal static object GetResourceData()
		{
			// Returns the protocol data resource, which GetProtocolData casts to string.
			return RallaRix.Properties.Resources.NOjKPo5a5();
		}

		/// <summary>
		/// The static wrappers from here on take object parameters and cast each one to the type
		/// the forwarded call expects; a value of the wrong type throws InvalidCastException.
		/// </summary>
		internal static void RegisterPeripheral(object target, object name)
		{
			((BitAllocator)target).AddPeripheral((string)name);
		}

		internal static void SetRegisterInfo(object target, object peripheral, object page, object source, bool listed, bool included, object dataByteText)
		{
			((BitAllocator)target).SetRegisterInfo((string)peripheral, (string)page, (string)source, listed, included, (string)dataByteText);
		}

		internal static void ReserveBitsAligned(object target, object peripheral, object page, object rule, uint address, uint length, uint offset)
		{
			((BitAllocator)target).ReserveBitsAligned((string)peripheral, (string)page, (string)rule, address, length, offset);
		}

		internal static void SetDefaultFlags(object target, bool listed, bool included)
		{
			((BitAllocator)target).SetDefaultFlags(listed, included);
		}

		internal static object ShowSelectionList(object utilities, object text, object caption, object columns, object items, object selection, bool multiSelect, object header)
		{
			return ((IScriptUtilities)utilities).ShowCheckList((string)text, (string)caption, columns, items, selection, multiSelect, (string)header);
		}

		internal static bool IsNullOrEmptyString(object value)
		{
			return string.IsNullOrEmpty((string)value);
		}

		internal static object SplitString(object value, object separators)
		{
			// separators must be a char[], unlike the instance code, which passes a single '|'
			// char.
			return ((string)value).Split((char[])separators);
		}

		internal static void MarkNamesUsed(object target, object names)
		{
			((BitAllocator)target).MarkNamesUsed((string[])names);
		}

		internal static int CountSegments(object list)
		{
			return ((List<RangeAllocator.Segment>)list).Count;
		}

		internal static int CountEntries(object list)
		{
			return ((List<PageCache.Entry>)list).Count;
		}

		internal static bool AddScriptEvent(object writer, object storage, object text)
		{
			return ((ScriptEventWriter)writer).AddScriptEvent((CarExchangeStorageLib.IExchangeStorage)storage, (string)text);
		}

		internal static object ConcatStrings(object first, object second, object third)
		{
			return string.Concat((string)first, (string)second, (string)third);
		}

		internal static object FormatString(object format, object first, object second)
		{
			// Formats with exactly two arguments, as the chunk request events do with address and
			// length.
			return string.Format((string)format, first, second);
		}

		internal static object FormatArgs(object format, object args)
		{
			return string.Format((string)format, (object[])args);
		}

		internal static object AppendString(object first, object second)
		{
			return string.Concat((string)first, (string)second);
		}

		internal static object ReplaceText(object value, object oldText, object newText)
		{
			return ((string)value).Replace((string)oldText, (string)newText);
		}

		internal static object ConcatStrings(object first, object second, object third, object fourth)
		{
			return string.Concat((string)first, (string)second, (string)third, (string)fourth);
		}

		internal static long GetFileLength(object fileInfo)
		{
			// fileInfo must already be a FileInfo, not a path string.
			return ((FileInfo)fileInfo).Length;
		}

		internal static void SetRegisterFlags(object target, object page, bool listed, bool included)
		{
			((BitAllocator)target).SetRegisterFlags((string)page, listed, included);
		}

		internal static System.Windows.Forms.DialogResult ShowMessage(object text)
		{
			// Shows a modal box with an empty caption and an OK button, and returns the button
			// pressed.
			return System.Windows.Forms.MessageBox.Show((string)text);
		}
	}
}
