/*
 * Builds exchange storages that hold script events for reading or writing flash areas of an ECU.
 * OnECUConnected must run first: it builds the shared bit allocator with two reserved registers,
 * and both Generate methods cast that field without a null check. Each Generate method sets the
 * allocator's flags, shows a check list of field names, and marks the names the user picks as
 * used. It then passes the allocator to ProcessProtocol or ProcessWriteProtocol. Those turn the
 * selected ranges and page entries into text events, splitting each range into chunks of at most
 * 0x200 bytes.
 */
using System.Collections.Generic;
using ScriptAPILib;
using CarExchangeStorageLib;
using RallaRix;
using RallaRix.Properties;
using System;
using System.IO;
using System.Windows.Forms;
using RangeAllocation;
using EntryLib;
using EcuFlashing2;
using ScriptEventBinding;
using Strings = StringTable.StringTable;




namespace EcuDataExchange
{

    /// <summary>
    /// ECU helper whose allocator and event writer are kept in fields and reused across connect,
    /// read and write calls.
    /// </summary>
    internal class EcuReadHelper : ECUHelper
    {
        #region Definitions

        /// <summary>
        /// Stored as object and cast back to ScriptEventWriter in both process methods, so one
        /// writer instance serves every sequence this helper builds.
        /// </summary>
        private object scriptEventWriter = new ScriptEventWriter();
        private object auxiliaryObject;
        /// <summary>
        /// Null until OnECUConnected builds it; once set, later connects keep this same allocator
        /// and its flags.
        /// </summary>
        private object bitAllocator;
        // Chosen map for every Delphi unit here: a 1 MiB flash image, and the page 7750 (0x1000
        // bytes at 0x100000).
        private System.UInt32 imageSize = 0x100000;
        private System.UInt32 flashStart = 0x0;
        private System.UInt32 flashLength = 0x100000;
        /// <summary>
        /// The page starts where the flash range ends: flashStart 0x0 plus flashLength 0x100000
        /// gives 0x100000.
        /// </summary>
        private System.UInt32 pageStart = 0x100000;
        private System.UInt32 pageLength = 0x1000;
        private System.UInt32 value6;
        private System.UInt32 value7;

        #endregion // def. //

        #region ECU Service Functions functions

        /// <summary>
        /// Returns a new array of length two on each call, with only index 0 set to Write; index 1
        /// keeps the enum's default value.
        /// </summary>
        public override ECUFunctions[] ecuFunctions
        {
            get
            {
                ECUFunctions[] functions = new ECUFunctions[2];
                functions[0] = ECUFunctions.Write;
                return functions;
            }
        }

        /// <summary>
        /// Hands back the Delphi protocol text from the project resources unchanged.
        /// </summary>
        public override string GetProtocolData()
        {
            return Resources.Delphi;
        }


        /// <summary>
        /// Sets up the memory map once, under the peripheral "".
        /// </summary>
        public override bool OnECUConnected(out string errorMessage)
        {
            // Set to null on every path, so a false result carries no message.
            errorMessage = null;
            if (api == null)
                return false;
            // The allocator is built only once, so a second connect returns true without resetting
            // any flags.
            if (bitAllocator != null)
                return true;
            // Each register gets its info set before its range is reserved: first the flash
            // register over flashStart/flashLength, then the page register over
            // pageStart/pageLength.
            BitAllocator allocator = new BitAllocator();
            allocator.AddPeripheral("");
            allocator.SetRegisterInfo("", Strings.Lookup(8574), Strings.Lookup(78), true, true, Strings.Lookup(92));
            allocator.ReserveBitsAligned("", Strings.Lookup(8574), Strings.Lookup(104), flashStart, flashLength, 0);
            allocator.SetRegisterInfo("", Strings.Lookup(7750), Strings.Lookup(144), true, true, Strings.Lookup(170));
            allocator.ReserveBitsAligned("", Strings.Lookup(7750), Strings.Lookup(8522), pageStart, pageLength, 0);
            // Assigned only after both reservations, so a half-built allocator is never stored.
            bitAllocator = allocator;
            return true;
        }

        /// <summary>
        /// Checks the image size, lets the user pick the areas, then adds one exchange storage
        /// holding the write events for them.
        /// </summary>
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> iExchangeStorages, byte[] data, object fileName)
        {
            if (iExchangeStorages == null)
                return false;

            BitAllocator allocator = (BitAllocator)this.bitAllocator;
            allocator.SetDefaultFlags(false, false);
            // The image must be exactly imageSize bytes (1048576); any other length shows a
            // message and returns false without adding a storage.
            if (new FileInfo((string)fileName).Length != imageSize)
            {
                MessageBox.Show(string.Format(Strings.Lookup(7254), imageSize));
                return false;
            }
            // Default flags were cleared just before, so this re-enables only the flash register
            // for the checklist.
            allocator.SetRegisterFlags(Strings.Lookup(8574), true, true);

            bool success = false;
            uint[] indices = null;
            string[] paramNames = allocator.CollectFieldNames(ref success, ref indices);
            // With collected names the list shows two columns (70 and 30); otherwise it shows one
            // column of 100.
            uint[] widths = success ? new uint[] { 70, 30 } : new uint[] { 100 };
            string chosen = (string)new CoScriptUtilitiesClass().ShowCheckList(Strings.Lookup(1832), Strings.Lookup(1878), widths, paramNames, indices, true, Strings.Lookup(348));
            // An empty selection counts as success, and no storage is added.
            if (string.IsNullOrEmpty(chosen))
                return true;

            // The check list returns the picked names joined by '|'.
            allocator.MarkNamesUsed(chosen.Split(new char[] { '|' }));
            // Uses the same empty parameter name and 0x200 chunk size as the read path.
            return this.ProcessWriteProtocol(ref iExchangeStorages, allocator, (string)fileName, "", 0x200);
        }

        /// <summary>
        /// Resets the flash field value to 0, flags the page field, and enables default flags
        /// before offering the check list, then hands the selection to ProcessProtocol.
        /// </summary>
        public override bool GenerateReadSequence(ref List<IExchangeStorage> iExchangeStorages, object fileName)
        {
            bool success = false;
            uint[] indices = null;
            string[] paramNames = null;
            uint[] widths = null;
            string chosen = null;

            if (iExchangeStorages == null)
                return false;

            BitAllocator allocator = (BitAllocator)this.bitAllocator;
            allocator.SetFieldValue(Strings.Lookup(8574), Strings.Lookup(104), 0);
            allocator.SetFieldFlag(Strings.Lookup(7750), Strings.Lookup(8522), true);
            allocator.SetDefaultFlags(true, true);

            paramNames = allocator.CollectFieldNames(ref success, ref indices);
            // The width list has two entries when field names were collected and one otherwise.
            if (success)
                widths = new uint[] { 70, 30 };
            else
                widths = new uint[] { 100 };

            CoScriptUtilities scriptUtils = new CoScriptUtilities();
            chosen = (string)scriptUtils.ShowCheckList("Read ECU Diagnostic Information",
                                                       "Please note the device indices according to Diagnostic Interface Manager DCM or the card slot.\r\n" +
                                                       "For DCM indices concatenate them with ';'. Select all the ECUs you want to read.", widths, paramNames, indices, true, "Read ECU Diagnostic Information");
            // Cancelling or choosing nothing returns true with no storage added.
            if (string.IsNullOrEmpty(chosen))
                return true;

            allocator.MarkNamesUsed(chosen.Split(new char[] { '|' }));

            // The file name object must hold a string, otherwise this cast throws; the read is
            // built for an empty parameter name with chunks of at most 0x200 bytes.
            return this.ProcessProtocol(ref iExchangeStorages, allocator, (string)fileName, "", 0x200);
        }

        /// <summary>
        /// Builds one read storage: a header event, then each range segment as a header plus chunk
        /// events, then each page entry with its numbered rules, and finally a closing event.
        /// </summary>
        private bool ProcessProtocol(ref List<IExchangeStorage> iExchangeStorages, BitAllocator allocator, string fileName, string paramName, uint maxBlockSize)
        {
            RangeAllocator ranges = null;
            List<PageCache.Entry> dataBlocks = null;

            allocator.GetRegisterFields(paramName, fileName, out ranges, out dataBlocks);

            // If nothing was selected, it returns true and adds no storage.
            if (ranges.segments.Count == 0 && dataBlocks.Count == 0)
                return true;

            IExchangeStorage iExchangeStorage = new CoExchangeStorageClass();
            // The storage is added to the list before any event is written, so when a later
            // AddScriptEvent fails it stays in the list and false is returned.
            iExchangeStorages.Add(iExchangeStorage);
            iExchangeStorage.SetScriptEventByName("AddPhase", "ReadData\n");

            ScriptEventWriter writer = (ScriptEventWriter)this.scriptEventWriter;
            if (!writer.AddScriptEvent(iExchangeStorage, Strings.Lookup(8826)))
                return false;

            if (ranges.segments.Count > 0)
            {
                if (!writer.AddScriptEvent(iExchangeStorage, Strings.Lookup(414) + paramName + Strings.Lookup(450)))
                    return false;

                foreach (RangeAllocator.Segment block in ranges.segments)
                {
                    // Per-segment header built from the start and length, and again from the start
                    // and the last byte's offset (Length - 1).
                    if (!writer.AddScriptEvent(iExchangeStorage, string.Concat(new string[] {
                        Strings.Lookup(8884), paramName, Strings.Lookup(8930),
                        string.Format(Strings.Lookup(8978), block.Start, block.Length),
                        Strings.Lookup(9014), paramName, Strings.Lookup(9204),
                        string.Format(Strings.Lookup(9236), block.Start, block.Length - 1u),
                        Strings.Lookup(9366) })))
                        return false;

                    uint offset = 0;
                    // Splits the segment into chunks of at most maxBlockSize; for a length of
                    // 0x500 and 0x200 this emits lengths 0x200, 0x200 and 0x100 at offsets 0,
                    // 0x200 and 0x400.
                    while (offset < block.Length)
                    {
                        uint currentLength;
                        if (block.Length - offset < maxBlockSize)
                            currentLength = block.Length - offset;
                        else currentLength = maxBlockSize;

                        if (!writer.AddScriptEvent(iExchangeStorage, string.Format("AddBlockAddressAndLengthSequenceID" + paramName + "{0}|{1}|0\n", block.Start + offset, currentLength)))
                            return false;
                        offset += currentLength;
                    }
                }
            }

            if (dataBlocks.Count > 0)
            {
                foreach (PageCache.Entry entry in dataBlocks)
                {
                    string rules = Strings.Lookup(598);
                    int index = 0;
                    // Rules are numbered from 0 in the dictionary's value order, so an entry with
                    // two rules yields indices 0 and 1.
                    foreach (PageCache.Rule rule in entry.rules.Values)
                    {
                        rules += string.Format(Strings.Lookup(7894), new object[] { index, rule.Start, rule.Length, rule.Limit });
                        index++;
                    }

                    // One event per entry, combining its rule list with the entry's Target after
                    // the replacement.
                    if (!writer.AddScriptEvent(iExchangeStorage, rules
                        + string.Format(Strings.Lookup(414) + paramName + Strings.Lookup(1182), new object[0])
                        + entry.Target.Replace(Strings.Lookup(1512), Strings.Lookup(1518))
                        + Strings.Lookup(1526)))
                        return false;
                }
            }

            // The closing event's result becomes the method's result.
            return writer.AddScriptEvent(iExchangeStorage, Strings.Lookup(1580));
        }

        /// <summary>
        /// Mirrors ProcessProtocol but puts page entries before ranges, writes one event per rule
        /// using the entry's Key instead of Target, and uses its own header and closing events.
        /// </summary>
        private bool ProcessWriteProtocol(ref List<IExchangeStorage> iExchangeStorages, BitAllocator allocator, string fileName, string paramName, uint maxBlockSize)
        {
            RangeAllocator ranges = null;
            List<PageCache.Entry> dataBlocks = null;

            allocator.GetRegisterFields(paramName, fileName, out ranges, out dataBlocks);

            if (ranges.segments.Count == 0 && dataBlocks.Count == 0)
                return true;

            IExchangeStorage iExchangeStorage = new CoExchangeStorageClass();
            iExchangeStorages.Add(iExchangeStorage);
            // The phase is set with the same name as in the read path.
            iExchangeStorage.SetScriptEventByName("AddPhase", "ReadData\n");

            ScriptEventWriter writer = (ScriptEventWriter)this.scriptEventWriter;
            if (!writer.AddScriptEvent(iExchangeStorage, Strings.Lookup(9720)))
                return false;

            if (dataBlocks.Count > 0)
            {
                if (!writer.AddScriptEvent(iExchangeStorage, Strings.Lookup(414) + paramName + Strings.Lookup(450)))
                    return false;

                foreach (PageCache.Entry entry in dataBlocks)
                {
                    foreach (PageCache.Rule rule in entry.rules.Values)
                    {
                        // Arguments are passed as Key, Limit, Length, Start, in that order, into
                        // the looked-up format.
                        if (!writer.AddScriptEvent(iExchangeStorage, string.Format(Strings.Lookup(414) + paramName + Strings.Lookup(9884),
                            new object[] { entry.Key.Replace(Strings.Lookup(1512), Strings.Lookup(1518)), rule.Limit, rule.Length, rule.Start })))
                            return false;
                    }
                }
            }

            if (ranges.segments.Count > 0)
            {
                foreach (RangeAllocator.Segment block in ranges.segments)
                {
                    // Each segment first gets one event for its full start and length, followed by
                    // its chunk events.
                    if (!writer.AddScriptEvent(iExchangeStorage, string.Format(Strings.Lookup(2300) + paramName + "{0}|{1}|0\n", block.Start, block.Length)))
                        return false;

                    uint offset = 0;
                    // Same chunking as the read path: the last chunk takes whatever is left below
                    // maxBlockSize.
                    while (offset < block.Length)
                    {
                        uint currentLength;
                        if (block.Length - offset < maxBlockSize)
                            currentLength = block.Length - offset;
                        else currentLength = maxBlockSize;

                        if (!writer.AddScriptEvent(iExchangeStorage, string.Format(Strings.Lookup(2334) + paramName + "{0}|{1}|0\n", block.Start + offset, currentLength)))
                            return false;
                        offset += currentLength;
                    }
                }
            }

            // The final event is written only when every earlier event succeeded.
            return writer.AddScriptEvent(iExchangeStorage, Strings.Lookup(10058));
        }

        #endregion



    }
}
