/*
 * Builds a flash memory map for a set of ECU types and turns the user's choices from it into
 * queued exchange-storage scripts for reading and writing. OnECUConnected fills a BitAllocator
 * once and keeps it in bitAllocator. Both Generate methods cast that field, so the connection call
 * must come first. Each Generate method switches registers and fields on or off for its operation,
 * shows a checklist of the allocator's field names and marks the ticked ones. It then passes the
 * allocator to an Append method, which asks it for the chosen ranges and page entries and writes
 * them as script events into one new storage added to the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using CarExchangeStorageLib;
using ScriptAPILib;
using EcuFlashing2;
using EntryLib;
using RangeAllocation;
using ScriptEventBinding;
using Strings = StringTable.StringTable;

namespace EcuSequenceProtocol
{
    internal class EcuSequenceProtocolHelper : RallaRix.ECUHelper
    {
        /// <summary>
        /// Held as object and cast to ScriptEventWriter in both Append methods, so one writer
        /// serves every sequence.
        /// </summary>
        private object eventWriter = new ScriptEventWriter();
        /// <summary>
        /// Null until OnECUConnected builds the map; a non-null value tells later connections the
        /// map already exists.
        /// </summary>
        private object bitAllocator;
        private object scriptHost;
        // Chosen map from 0xC00000: boot 0x8000 bytes (repair only), program to 0xC6FFFF,
        // calibration 0x10000 bytes after it, and the page 7750 (0x1000 bytes at 0xC80000).
        private uint fullImageSize = 0x80000;
        private uint calibrationStart = 0xC00000;
        /// <summary>
        /// segmentStart - calibrationStart (0x8000) is both the length of the first field and the
        /// file offset of the second.
        /// </summary>
        private uint segmentStart = 0xC08000;
        private uint segmentLength = 0x68000;
        private uint blockStart = 0xC80000;
        private uint blockLength = 0x1000;
        /// <summary>
        /// Used only to spot a 0x20000-byte file (0x10000 + 0x10000) in GenerateWriteSequence.
        /// </summary>
        private uint calibrationTailSize = 0x10000;
        /// <summary>
        /// Equals segmentStart + segmentLength (0xC08000 + 0x68000), so this block starts right
        /// where the program field ends. calibrationEnd - calibrationStart = 0x70000 is its offset
        /// inside a full 0x80000 image.
        /// </summary>
        private uint calibrationEnd = 0xC70000;
        private uint calibrationSize = 0x10000;

        public override ECUFunctions[] ecuFunctions { get { return new ECUFunctions[] { ECUFunctions.Read, ECUFunctions.Write }; } }

        /// <summary>
        /// Sets up the memory map once, under the peripheral Lookup(64).
        /// </summary>
        public override bool OnECUConnected(out string errorMessage) {
            errorMessage = null;
            // Without api nothing is built and the connection reports failure.
            if (api == null)
                return false;
            // A repeat connection keeps the earlier map instead of reserving the same ranges
            // again.
            if (bitAllocator != null)
                return true;
            BitAllocator allocator = new BitAllocator();
            allocator.AddPeripheral(Strings.Lookup(64));
            allocator.SetRegisterInfo(Strings.Lookup(64), Strings.Lookup(64), Strings.Lookup(78), true, true, Strings.Lookup(92));
            // Field 8522 spans 0xC00000 to 0xC07FFF at file offset 0. The next field spans
            // 0xC08000 to 0xC6FFFF at file offset 0x8000, so the two tile register 64 with no gap.
            allocator.ReserveBitsAligned(Strings.Lookup(64), Strings.Lookup(64), Strings.Lookup(8522), calibrationStart, segmentStart - calibrationStart, 0);
            allocator.ReserveBitsAligned(Strings.Lookup(64), Strings.Lookup(64), Strings.Lookup(194), segmentStart, segmentLength, segmentStart - calibrationStart);
            allocator.SetRegisterInfo(Strings.Lookup(64), Strings.Lookup(116), Strings.Lookup(144), true, true, Strings.Lookup(170));
            // Register 116 holds one 0x10000 field at 0xC70000. Its file offset starts at 0 here
            // and is changed per operation by SetFieldValue.
            allocator.ReserveBitsAligned(Strings.Lookup(64), Strings.Lookup(116), Strings.Lookup(104), calibrationEnd, calibrationSize, 0);
            allocator.SetRegisterInfo(Strings.Lookup(64), Strings.Lookup(7750), Strings.Lookup(144), true, true, Strings.Lookup(170));
            // Page 7750 reuses the field name 8522, so the Generate methods toggle field 8522 in
            // registers 64 and 7750 separately.
            allocator.ReserveBitsAligned(Strings.Lookup(64), Strings.Lookup(7750), Strings.Lookup(8522), blockStart, blockLength, 0);
            // Stored only after every reservation, so the early return above sees a complete map.
            bitAllocator = allocator;
            return true;
        }

        public override string GetProtocolData() {
            // Repair variants share one protocol, M74_5_CAN and M86_Protect share another, and the
            // remaining listed types use a third. Any other type gets null.
            switch (ecuType) {
            case ECUType.M74_5:
                return RallaRix.Properties.Resources.protocol_N_M74_M12_NF_5;
            case ECUType.M74_5_CAN:
                return RallaRix.Properties.Resources.protocol_N_M86_NF;
            case ECUType.M74_5_Repair:
                return RallaRix.Properties.Resources.protocol_N_Electrical_Repair;
            case ECUType.M75:
                return RallaRix.Properties.Resources.protocol_N_M74_M12_NF_5;
            case ECUType.M75_Repair:
                return RallaRix.Properties.Resources.protocol_N_Electrical_Repair;
            case ECUType.Mikas12:
                return RallaRix.Properties.Resources.protocol_N_M74_M12_NF_5;
            case ECUType.Mikas12_Repair:
                return RallaRix.Properties.Resources.protocol_N_Electrical_Repair;
            case ECUType.M86_Protect:
                return RallaRix.Properties.Resources.protocol_N_M86_NF;
            case ECUType.M86_Protect_Repair:
                return RallaRix.Properties.Resources.protocol_N_Electrical_Repair;
            }
            return null;
        }

        public override bool GenerateReadSequence(ref List<IExchangeStorage> queue, object fileName) {
            bool twoColumns;
            uint[] selection;
            uint[] widths;
            string[] names;
            IScriptUtilities scriptUtilities;
            String result;

            // A null queue fails before the allocator is touched.
            if (queue == null)
                return false;

            BitAllocator allocator = (BitAllocator)bitAllocator;
            // On read, both 8522 fields are switched on for every type, whereas a write switches
            // them on only for repair types.
            allocator.SetFieldFlag(Strings.Lookup(64), Strings.Lookup(8522), true);
            allocator.SetFieldFlag(Strings.Lookup(7750), Strings.Lookup(8522), true);
            // File offset 0 places the register 116 block at the start of its output.
            allocator.SetFieldValue(Strings.Lookup(116), Strings.Lookup(104), 0);
            allocator.SetDefaultFlags(true, true);
            allocator.SetRegisterFlags(Strings.Lookup(7750), true, false);

            twoColumns = false;
            selection = null;
            // CollectFieldNames fills twoColumns and selection, which shape the checklist shown
            // next.
            names = allocator.CollectFieldNames(ref twoColumns, ref selection);
            // With twoColumns set, two values (70, 30) are passed to the checklist instead of one
            // (100). Both sets sum to 100.
            if (twoColumns) {
                widths = new uint[2];
                widths[0] = 70;
                widths[1] = 30;
            } else {
                widths = new uint[1];
                widths[0] = 100;
            }

            scriptUtilities = new CoScriptUtilitiesClass();
            result = (string)scriptUtilities.ShowCheckList(Strings.Lookup(222), Strings.Lookup(268), widths, names, selection, true, Strings.Lookup(348));
            // The checklist returns the chosen names joined by '|'; each piece is marked as used
            // in the allocator.
            allocator.MarkNamesUsed(result.Split(new char[] { '|' }));
            // Reads are issued in blocks of at most 4096 bytes over register 64's ranges.
            return AppendReadStorage(ref queue, allocator, (string)fileName, Strings.Lookup(64), 4096);
        }

        private bool AppendReadStorage(ref List<IExchangeStorage> queue, BitAllocator allocator, string fileName, string register, uint blockSize) {
            RangeAllocator ranges = null;
            List<PageCache.Entry> entries = null;
            ScriptEventWriter writer = (ScriptEventWriter)eventWriter;

            allocator.GetRegisterFields(register, fileName, out ranges, out entries);
            // When nothing is selected, the method succeeds without adding any storage to the
            // queue.
            if (ranges.segments.Count <= 0 && entries.Count <= 0)
                return true;

            IExchangeStorage storage = new CoExchangeStorageClass();
            // The storage is queued before any event is written, so a failing event later leaves
            // it partly filled in the queue while false is returned.
            queue.Add(storage);
            if (!writer.AddScriptEvent(storage, Strings.Lookup(354)))
                return false;

            if (ranges.segments.Count > 0) {
                if (!writer.AddScriptEvent(storage, Strings.Lookup(414) + register + Strings.Lookup(450)))
                    return false;
                foreach (RangeAllocator.Segment segment in ranges.segments) {
                    uint offset = 0;
                    while (offset < segment.Length) {
                        uint address = segment.Start + offset;
                        // blockSize must be nonzero or offset never advances. For example, a
                        // 0x1800-byte segment gives blocks of 4096 and then 2048; a 0x68000
                        // segment gives 104 full blocks.
                        uint length = segment.Length - offset >= blockSize ? blockSize : segment.Length - offset;
                        if (!writer.AddScriptEvent(storage, string.Format(Strings.Lookup(476) + register + Strings.Lookup(508), address, length)))
                            return false;
                        offset += length;
                    }
                }
            }

            if (entries.Count > 0) {
                foreach (PageCache.Entry entry in entries) {
                    string text = Strings.Lookup(598);
                    int index = 0;
                    // index restarts at 0 for each entry and numbers its rules in the order of
                    // rules.Values.
                    foreach (PageCache.Rule rule in entry.rules.Values) {
                        text = text + string.Format(Strings.Lookup(7894), index, rule.Start, rule.Length, rule.Limit);
                        index++;
                    }
                    // One event per entry: the rule text, the register command, then Target with
                    // Lookup(1512) replaced by Lookup(1518), closed by Lookup(1526).
                    if (!writer.AddScriptEvent(storage, text + string.Format(Strings.Lookup(414) + register + Strings.Lookup(1182), new object[0]) + entry.Target.Replace(Strings.Lookup(1512), Strings.Lookup(1518)) + Strings.Lookup(1526)))
                        return false;
                }
            }

            // Closing event; its result is the method's result.
            return writer.AddScriptEvent(storage, Strings.Lookup(1580));
        }

        public override bool GenerateWriteSequence(ref List<IExchangeStorage> queue, byte[] data, object fileName) {
            if (queue == null)
                return false;

            BitAllocator allocator = (BitAllocator)bitAllocator;
            // Normal types leave both 8522 fields off, repair types include them, and any other
            // type fails before the file is read.
            switch (ecuType) {
            case ECUType.M74_5:
            case ECUType.M74_5_CAN:
            case ECUType.M75:
            case ECUType.Mikas12:
            case ECUType.M86_Protect:
                allocator.SetFieldFlag(Strings.Lookup(64), Strings.Lookup(8522), false);
                allocator.SetFieldFlag(Strings.Lookup(7750), Strings.Lookup(8522), false);
                break;
            case ECUType.M74_5_Repair:
            case ECUType.M75_Repair:
            case ECUType.Mikas12_Repair:
            case ECUType.M86_Protect_Repair:
                allocator.SetFieldFlag(Strings.Lookup(64), Strings.Lookup(8522), true);
                allocator.SetFieldFlag(Strings.Lookup(7750), Strings.Lookup(8522), true);
                break;
            default:
                return false;
            }

            // The file's byte length alone decides which registers are written.
            long fileLength = new FileInfo((string)fileName).Length;
            switch (ecuType) {
            case ECUType.M74_5:
            case ECUType.M74_5_CAN:
            case ECUType.M74_5_Repair:
                // Only the M74_5 family is clamped: an oversized file gets a message and is
                // treated as a full 0x80000 image.
                if (fileLength > fullImageSize) {
                    MessageBox.Show(string.Format(Strings.Lookup(13306), fileLength, fullImageSize));
                    fileLength = fullImageSize;
                }
                // A 0x20000 file is reported and then treated as a 0x10000 calibration file.
                if (fileLength == calibrationSize + calibrationTailSize) {
                    MessageBox.Show(string.Format(Strings.Lookup(13306), fileLength, calibrationSize));
                    fileLength = calibrationSize;
                }
                break;
            }

            // Everything is switched off first, so only the register chosen by length below is
            // written.
            allocator.SetDefaultFlags(false, false);
            uint registerSize = allocator.GetBitWidth(Strings.Lookup(64));
            // The full image is tested first, so it wins if registerSize also equals 0x80000.
            if (fileLength == fullImageSize) {
                allocator.SetRegisterFlags(Strings.Lookup(64), true, true);
                allocator.SetRegisterFlags(Strings.Lookup(116), true, false);
                // Offset 0x70000 points the register 116 block at its place inside the full file.
                allocator.SetFieldValue(Strings.Lookup(116), Strings.Lookup(104), calibrationEnd - calibrationStart);
            } else if (fileLength == registerSize) {
                allocator.SetRegisterFlags(Strings.Lookup(64), true, true);
            } else if (fileLength == calibrationSize) {
                allocator.SetRegisterFlags(Strings.Lookup(116), true, true);
                // A calibration-only file holds the block at offset 0.
                allocator.SetFieldValue(Strings.Lookup(116), Strings.Lookup(104), 0);
            } else {
                // Any other length shows the three accepted sizes and queues nothing.
                MessageBox.Show(string.Format(Strings.Lookup(13400), fullImageSize, registerSize, calibrationSize));
                return false;
            }

            bool twoColumns = false;
            uint[] selection = null;
            string[] names = allocator.CollectFieldNames(ref twoColumns, ref selection);
            uint[] widths;
            if (twoColumns) {
                widths = new uint[2];
                widths[0] = 70;
                widths[1] = 30;
            } else {
                widths = new uint[1];
                widths[0] = 100;
            }

            IScriptUtilities scriptUtilities = new CoScriptUtilitiesClass();
            string result = (string)scriptUtilities.ShowCheckList(Strings.Lookup(1832), Strings.Lookup(1878), widths, names, selection, true, Strings.Lookup(348));
            allocator.MarkNamesUsed(result.Split(new char[] { '|' }));
            // Large blocks of 32768 bytes and small blocks of 4096 bytes.
            return AppendWriteStorage(ref queue, allocator, (string)fileName, Strings.Lookup(64), 32768, 4096);
        }

        private bool AppendWriteStorage(ref List<IExchangeStorage> queue, BitAllocator allocator, string fileName, string register, uint largeBlockSize, uint smallBlockSize) {
            RangeAllocator ranges = null;
            List<PageCache.Entry> entries = null;
            ScriptEventWriter writer = (ScriptEventWriter)eventWriter;

            allocator.GetRegisterFields(register, fileName, out ranges, out entries);
            // Same empty-selection rule as the read path: success with no storage queued.
            if (ranges.segments.Count <= 0 && entries.Count <= 0)
                return true;

            IExchangeStorage storage = new CoExchangeStorageClass();
            queue.Add(storage);
            if (!writer.AddScriptEvent(storage, Strings.Lookup(354)))
                return false;

            // Page entries are written before the memory ranges, the reverse of the read order.
            if (entries.Count > 0) {
                if (!writer.AddScriptEvent(storage, Strings.Lookup(414) + register + Strings.Lookup(450)))
                    return false;
                foreach (PageCache.Entry entry in entries) {
                    foreach (PageCache.Rule rule in entry.rules.Values) {
                        // One event per rule, with Key (after the same replacement as the read
                        // path), then Limit, Length and Start.
                        if (!writer.AddScriptEvent(storage, string.Format(Strings.Lookup(414) + register + Strings.Lookup(1960), entry.Key.Replace(Strings.Lookup(1512), Strings.Lookup(1518)), rule.Limit, rule.Length, rule.Start)))
                            return false;
                    }
                }
            }

            if (ranges.segments.Count > 0) {
                // A single event with fixed numbers, in the same format as the large blocks,
                // precedes all segments. It is emitted only when there are ranges.
                if (!writer.AddScriptEvent(storage, string.Format(Strings.Lookup(2300) + register + Strings.Lookup(508), 12586752, 128)))
                    return false;
                foreach (RangeAllocator.Segment segment in ranges.segments) {
                    // A zero largeBlockSize skips the large pass entirely.
                    if (largeBlockSize > 0) {
                        uint largeOffset = 0;
                        while (largeOffset < segment.Length) {
                            uint address = segment.Start + largeOffset;
                            uint length = segment.Length - largeOffset >= largeBlockSize ? largeBlockSize : segment.Length - largeOffset;
                            if (!writer.AddScriptEvent(storage, string.Format(Strings.Lookup(2300) + register + Strings.Lookup(508), address, length)))
                                return false;
                            largeOffset += length;
                        }
                    }

                    // The small pass covers each whole segment again with Lookup(2334) events. For
                    // example, 36864 bytes give large blocks of 32768 and 4096, then nine
                    // 4096-byte small blocks.
                    uint smallOffset = 0;
                    while (smallOffset < segment.Length) {
                        uint address = segment.Start + smallOffset;
                        uint length = segment.Length - smallOffset >= smallBlockSize ? smallBlockSize : segment.Length - smallOffset;
                        if (!writer.AddScriptEvent(storage, string.Format(Strings.Lookup(2334) + register + Strings.Lookup(508), address, length)))
                            return false;
                        smallOffset += length;
                    }
                }
            }

            // Closing event; its result is the method's result.
            return writer.AddScriptEvent(storage, Strings.Lookup(1580));
        }
    }
}
