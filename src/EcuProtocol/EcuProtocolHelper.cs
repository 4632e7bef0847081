/*
 * Builds ECU memory read and write requests for the script exchange layer. On connection a
 * BitAllocator is built once and kept in allocator, holding the program range, the calibration
 * range and one extra page; both sequence builders depend on it. Each builder sets which pages are
 * listed and included, shows a check list of the allocator's field names, and marks the user's
 * picks. It then turns the chosen ranges and page entries into script events inside one exchange
 * storage appended to the packet list. For writing, the file's length picks between a full image
 * and a calibration-only image, and the static members are thin casting wrappers around library
 * calls.
 */
namespace EcuProtocol
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows.Forms;
    using System.Xml.Linq;
    using ScriptAPILib;
    using CarExchangeStorageLib;
    using EntryLib;
    using RangeAllocation;
    using RallaRix;
    using EcuFlashing2;
    using System.Runtime.CompilerServices;
    using ScriptEventBinding;
    using Strings = global::StringTable.StringTable;

    internal class EcuProtocolHelper : ECUHelper
    {
        /// <summary>
        /// Held as object; AddScriptEvent casts it back to ScriptEventWriter, and this one writer
        /// receives every event of both builders.
        /// </summary>
        private object eventWriter = new ScriptEventWriter();
        /// <summary>
        /// Stays null until OnECUConnected completes; being non-null makes later connects return
        /// early, and both sequence builders cast and call into it, so a connect must have run
        /// first.
        /// </summary>
        private object allocator;
        // Chosen map: a 0x80000-byte image of program (0x0-0x6FFFF) and calibration (0x70000-0x7FFFF);
        // a calibration file holds the calibration alone.
        private uint primaryImageSize = 0x80000u;
        /// <summary>
        /// With rangeEnd this bounds the program range: 0x70000 - 0x0 = 0x70000 bytes.
        /// </summary>
        private uint rangeStart = 0x0u;
        private uint currentOffset;
        private uint currentAddress;
        private uint imageLength;
        /// <summary>
        /// Also the start of the calibration range, so program and calibration sit back to back.
        /// </summary>
        private uint rangeEnd = 0x70000u;
        /// <summary>
        /// Serves both as the calibration reservation length and as the exact length a
        /// calibration-only file must have.
        /// </summary>
        private uint secondaryImageSize = 0x10000u;
        /// <summary>
        /// Returns an array of declared ECU functions for this Helper
        /// </summary>
        public override ECUFunctions[] ecuFunctions
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // A new array is built on every get, with Write in the first slot.
                ECUFunctions[] functions = new ECUFunctions[2];
                functions[0] = ECUFunctions.Write;
                return functions;
            }
        }
        /// <summary>
        /// Returns the protocol definition data for this Helper
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetProtocolData()
        {
            // The resource result is cast to string, so a non-string value throws
            // InvalidCastException here.
            return (string)GetProtocolResource();
        }
        /// <summary>
        /// Sets up the memory map once: program, calibration and the page 7750 (an EEPROM copy at
        /// 0x80000, chosen) under the peripheral Lookup(64).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnECUConnected(out string errorMessage)
        {
            errorMessage = null;
            // Without an api this fails with errorMessage still null, so callers get no text to
            // show.
            if (api == null)
            {
                return false;
            }
            // A repeated connect keeps the existing allocator, including any flags and field
            // values set by earlier sequences.
            if (allocator != null)
            {
                return true;
            }
            BitAllocator bitAllocator = new BitAllocator();
            // The peripheral has to exist before its registers are described and reserved below.
            AddPeripheral(bitAllocator, Strings.Lookup(64));
            SetRegisterInfo(bitAllocator, Strings.Lookup(64), Strings.Lookup(64), Strings.Lookup(78), true, true, Strings.Lookup(92));
            // Program reservation: start 0x0, length rangeEnd - rangeStart = 0x70000.
            ReserveBitsAligned(bitAllocator, Strings.Lookup(64), Strings.Lookup(64), Strings.Lookup(194), rangeStart, rangeEnd - rangeStart, 0u);
            SetRegisterInfo(bitAllocator, Strings.Lookup(64), Strings.Lookup(116), Strings.Lookup(144), true, true, Strings.Lookup(170));
            // Calibration reservation: 0x70000 for 0x10000 bytes, ending at 0x80000, which equals
            // primaryImageSize.
            ReserveBitsAligned(bitAllocator, Strings.Lookup(64), Strings.Lookup(116), Strings.Lookup(104), rangeEnd, secondaryImageSize, 0u);
            SetRegisterInfo(bitAllocator, Strings.Lookup(64), Strings.Lookup(7750), Strings.Lookup(144), true, true, Strings.Lookup(170));
            // This page begins exactly where calibration ends, at 0x80000, and spans 0x800 bytes.
            ReserveBitsAligned(bitAllocator, Strings.Lookup(64), Strings.Lookup(7750), Strings.Lookup(208), primaryImageSize, 0x800u, 0u);
            // Assigned only after every reservation, so an exception partway leaves allocator null
            // and the next connect rebuilds from scratch.
            allocator = bitAllocator;
            return true;
        }
        /// <summary>
        /// Builds a sequence of exchange packet lists based on a function to perform
        /// </summary>
        /// <param name="packets">Ref to list of sequenced packets to exchange with the ECU</param>
        /// <param name="fileName">Path of the file for the read data</param>
        /// <returns>Success/Fail</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GenerateReadSequence(ref List<IExchangeStorage> packets, Object fileName)
        {
            if (packets == null)
            {
                return false;
            }
            // The calibration field value is reset to 0 before reading, overriding whatever a
            // write sequence last stored.
            SetFieldValue(allocator, Strings.Lookup(116), Strings.Lookup(104), 0u);
            // Every register starts listed and included; the following call keeps page 7750 listed
            // but passes included=false.
            SetDefaultFlags(allocator, true, true);
            SetRegisterFlags(allocator, Strings.Lookup(7750), true, false);
            bool extended = false;
            uint[] values = null;
            // CollectFieldNames returns the names for the check list and fills values and the
            // extended flag.
            string[] names = ((BitAllocator)allocator).CollectFieldNames(ref extended, ref values);
            uint[] weights = new uint[1];
            weights[0] = 100u;
            // Weights are a single 100 entry, or a 70/30 pair when CollectFieldNames reports
            // extended.
            if (extended)
            {
                weights = new uint[2];
                weights[0] = 70u;
                weights[1] = 30u;
            }
            CoScriptUtilities script_utils = new CoScriptUtilitiesClass();
            string result = (string)ShowCheckList(script_utils, Strings.Lookup(222), Strings.Lookup(268), weights, names, values, true, Strings.Lookup(348));
            // A null or empty selection returns true without touching packets, so the caller sees
            // success with an unchanged list.
            if (IsEmptyString(result))
            {
                return true;
            }
            // The reply is '|'-separated; "A|B" marks the two names A and B as used.
            MarkNamesUsed(allocator, SplitString(result, new char[] { '|' }));
            return GenerateReadRequests(ref packets, (BitAllocator)allocator, (string)fileName, Strings.Lookup(64), 4096u);
        }
        /// <summary>
        /// Adds the chunked read requests of the selected memory ranges to the packet list
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool GenerateReadRequests(ref List<IExchangeStorage> packets, BitAllocator bitAllocator, string fileName, string section, uint chunkSize)
        {
            RangeAllocator ranges = null;
            List<PageCache.Entry> entries = null;
            // GetRegisterFields yields the selected address segments and the page entries for this
            // section and file.
            bitAllocator.GetRegisterFields(section, fileName, out ranges, out entries);
            // With no segments and no entries nothing is added to packets and the call still
            // succeeds.
            if (0 >= CountSegments(ranges.segments) && 0 >= CountEntries(entries))
            {
                return true;
            }
            // The storage joins packets before any event is written, so a later false return
            // leaves a partly filled storage in the list.
            IExchangeStorage storage = new CoExchangeStorageClass();
            packets.Add(storage);
            if (!AddScriptEvent(eventWriter, storage, Strings.Lookup(354)))
            {
                return false;
            }
            if (0 < CountSegments(ranges.segments))
            {
                if (!AddScriptEvent(eventWriter, storage, ConcatThree(Strings.Lookup(414), section, Strings.Lookup(450))))
                {
                    return false;
                }
                // Each segment is split into requests of at most chunkSize bytes; a nonzero
                // chunkSize is needed for offset to advance.
                foreach (RangeAllocator.Segment segment in ranges.segments)
                {
                    uint offset = 0u;
                    while (offset < segment.Length)
                    {
                        uint address = segment.Start + offset;
                        // Example with chunkSize 0x1000 and a segment at 0x70000 of length 0x2800:
                        // requests (0x70000, 0x1000), (0x71000, 0x1000), (0x72000, 0x800), after
                        // which offset equals the length and the loop stops.
                        uint length = segment.Length - offset >= chunkSize ? chunkSize : segment.Length - offset;
                        if (!AddScriptEvent(eventWriter, storage, FormatText(ConcatThree(Strings.Lookup(476), section, Strings.Lookup(508)), address, length)))
                        {
                            return false;
                        }
                        offset += length;
                    }
                }
            }
            if (0 < CountEntries(entries))
            {
                foreach (PageCache.Entry entry in entries)
                {
                    // Starts from a fixed prefix and gains one formatted line per rule, numbered
                    // by a running index from 0.
                    string text = Strings.Lookup(598);
                    int index = 0;
                    foreach (PageCache.Rule rule in entry.rules.Values)
                    {
                        // Arguments are index, start, length, limit in that order, which must
                        // match the placeholders of the format text.
                        text = (string)ConcatStrings(text, FormatWithArgs(Strings.Lookup(7894), new object[]
                        {
                            index,
                            rule.Start,
                            rule.Length,
                            rule.Limit
                        }));
                        index++;
                    }
                    // One event per entry: the rule lines, the section line formatted with an
                    // empty argument array, the entry Target with its text replacement, and a
                    // fixed suffix.
                    if (!AddScriptEvent(eventWriter, storage, ConcatFour(text, FormatWithArgs(ConcatThree(Strings.Lookup(414), section, Strings.Lookup(1182)), new object[0]), ReplaceText(entry.Target, Strings.Lookup(1512), Strings.Lookup(1518)), Strings.Lookup(1526))))
                    {
                        return false;
                    }
                }
            }
            // The closing event comes last, and its success is the method's result.
            return AddScriptEvent(eventWriter, storage, Strings.Lookup(1580));
        }
        /// <summary>
        /// Builds a sequence of exchange packet lists for writing a flash file to the ECU
        /// </summary>
        /// <param name="packets">Ref to list of sequenced packets to exchange with the ECU</param>
        /// <param name="buffer">Flash data buffer</param>
        /// <param name="fileName">Path of the flash file</param>
        /// <returns>Success/Fail</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> packets, byte[] buffer, Object fileName)
        {
            if (packets == null)
            {
                return false;
            }
            // The file length is read from the path given in fileName. The buffer parameter
            // is not consulted when choosing the image kind.
            long fileLength = GetFileLength(new FileInfo((string)fileName));
            // Defaults are cleared first, so only registers flagged below become candidates; page
            // 7750 keeps these cleared flags.
            SetDefaultFlags(allocator, false, false);
            // Full image: program listed and included, calibration listed only, and the field
            // value becomes 0x70000 - 0x0 = 0x70000, the calibration's position inside a full
            // image.
            if (fileLength == primaryImageSize)
            {
                SetRegisterFlags(allocator, Strings.Lookup(64), true, true);
                SetRegisterFlags(allocator, Strings.Lookup(116), true, false);
                SetFieldValue(allocator, Strings.Lookup(116), Strings.Lookup(104), rangeEnd - rangeStart);
            }
            else if (fileLength == secondaryImageSize)
            {
                // Calibration-only file: calibration listed and included with field value 0, its
                // position inside that file; program keeps the cleared defaults.
                SetRegisterFlags(allocator, Strings.Lookup(116), true, true);
                SetFieldValue(allocator, Strings.Lookup(116), Strings.Lookup(104), 0u);
            }
            else
            {
                // Any other length, for example 0x40000, shows the two expected sizes and the
                // actual one and fails with no packets added, though the flags above are already
                // changed.
                ShowMessage(FormatThreeArgs(Strings.Lookup(22290), primaryImageSize, secondaryImageSize, fileLength));
                return false;
            }
            bool extended = false;
            uint[] values = null;
            string[] names = ((BitAllocator)allocator).CollectFieldNames(ref extended, ref values);
            uint[] weights = new uint[1];
            weights[0] = 100u;
            if (extended)
            {
                weights = new uint[2];
                weights[0] = 70u;
                weights[1] = 30u;
            }
            CoScriptUtilities script = new CoScriptUtilitiesClass();
            // Same weights, selection and '|' parsing as the read path, under a different title
            // and prompt.
            string result = (string)ShowCheckList(script, Strings.Lookup(1832), Strings.Lookup(1878), weights, names, values, true, Strings.Lookup(348));
            if (IsEmptyString(result))
            {
                return true;
            }
            MarkNamesUsed(allocator, SplitString(result, new char[] { '|' }));
            // Blocks of 32768 bytes and chunks of 4096 bytes; see the two passes in
            // GenerateWriteRequests.
            return GenerateWriteRequests(ref packets, (BitAllocator)allocator, (string)fileName, Strings.Lookup(64), 32768u, 4096u);
        }
        /// <summary>
        /// Adds the block and chunk write requests of the selected memory ranges to the packet list
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool GenerateWriteRequests(ref List<IExchangeStorage> packets, BitAllocator bitAllocator, string fileName, string section, uint blockSize, uint chunkSize)
        {
            RangeAllocator ranges = null;
            List<PageCache.Entry> entries = null;
            bitAllocator.GetRegisterFields(section, fileName, out ranges, out entries);
            if (0 >= CountSegments(ranges.segments) && 0 >= CountEntries(entries))
            {
                return true;
            }
            IExchangeStorage storage = new CoExchangeStorageClass();
            packets.Add(storage);
            if (!AddScriptEvent(eventWriter, storage, Strings.Lookup(354)))
            {
                return false;
            }
            // Page entries come before the address ranges here, the reverse of the read path.
            if (0 < CountEntries(entries))
            {
                if (!AddScriptEvent(eventWriter, storage, ConcatThree(Strings.Lookup(414), section, Strings.Lookup(450))))
                {
                    return false;
                }
                foreach (PageCache.Entry entry in entries)
                {
                    foreach (PageCache.Rule rule in entry.rules.Values)
                    {
                        // One event per rule, using the entry Key (not Target) and the argument
                        // order limit, length, start.
                        if (!AddScriptEvent(eventWriter, storage, FormatWithArgs(ConcatThree(Strings.Lookup(414), section, Strings.Lookup(1960)), new object[]
                        {
                            ReplaceText(entry.Key, Strings.Lookup(1512), Strings.Lookup(1518)),
                            rule.Limit,
                            rule.Length,
                            rule.Start
                        })))
                        {
                            return false;
                        }
                    }
                }
            }
            // This fixed event separates page writes from range writes and is sent even when there
            // are no entries.
            if (!AddScriptEvent(eventWriter, storage, Strings.Lookup(22514)))
            {
                return false;
            }
            if (0 < CountSegments(ranges.segments))
            {
                foreach (RangeAllocator.Segment segment in ranges.segments)
                {
                    // A blockSize of 0 skips the block pass entirely and leaves only chunk
                    // requests.
                    if (0u < blockSize)
                    {
                        uint offset = 0u;
                        while (offset < segment.Length)
                        {
                            uint address = segment.Start + offset;
                            // Example: calibration at 0x70000 of length 0x10000 with blockSize
                            // 0x8000 gives blocks at 0x70000 and 0x78000, each 0x8000 long.
                            uint length = segment.Length - offset >= blockSize ? blockSize : segment.Length - offset;
                            if (!AddScriptEvent(eventWriter, storage, FormatText(ConcatThree(Strings.Lookup(2300), section, Strings.Lookup(508)), address, length)))
                            {
                                return false;
                            }
                            offset += length;
                        }
                    }
                    // The chunk pass covers the same segment again from its start; the 0x10000
                    // example then gives 16 chunks of 0x1000.
                    uint position = 0u;
                    while (position < segment.Length)
                    {
                        uint chunkAddress = segment.Start + position;
                        uint chunkLength = segment.Length - position >= chunkSize ? chunkSize : segment.Length - position;
                        if (!AddScriptEvent(eventWriter, storage, FormatText(ConcatThree(Strings.Lookup(2334), section, Strings.Lookup(508)), chunkAddress, chunkLength)))
                        {
                            return false;
                        }
                        position += chunkLength;
                    }
                }
            }
            // The closing event ends the storage and decides the result.
            return AddScriptEvent(eventWriter, storage, Strings.Lookup(1580));
        }
        /// <summary>
        /// Casts helper to ECUHelper and args to the library's ErrorEventArgs, then raises the
        /// error through FireOnError.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RaiseErrorEvent(object helper, object args)
        {
            ((ECUHelper)helper).FireOnError((global::RallaRix.ErrorEventArgs)args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetProtocolResource()
        {
            // Result of the library resource call, returned uncast; GetProtocolData turns it into
            // a string.
            return global::RallaRix.Properties.Resources.wC9ATam0X();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetProtocolFromManager(object manager)
        {
            // Reads Protocol from an IProtocolManager; any other object type throws
            // InvalidCastException.
            return ((CarAPILib.IProtocolManager)manager).Protocol;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetProtocolScript(object protocol)
        {
            // Reads Script from an IProtocol.
            return ((ECUConfiguratorLib.IProtocol)protocol).Script;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetScriptHost(object script)
        {
            // Reads ScriptHost from an IScript.
            return ((ECUConfiguratorLib.IScript)script).ScriptHost;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object EvaluateScript(object host, object expression, double value)
        {
            // Passes the expression text and the numeric value to the host's Evaluate and returns
            // its result unchanged.
            return ((IScriptHost)host).Evaluate((string)expression, value);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ParseXmlDocument(object text)
        {
            // XDocument.Parse throws XmlException on malformed text.
            return XDocument.Parse((string)text);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetXmlRoot(object document)
        {
            // Root is null for a document with no root element.
            return ((XDocument)document).Root;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ToXName(object name)
        {
            // Uses the implicit string-to-XName conversion.
            return (XName)(string)name;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetXmlAttribute(object element, object name)
        {
            // XElement.Attribute returns null when no attribute of that name exists.
            return ((XElement)element).Attribute((XName)name);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetAttributeValue(object attribute)
        {
            // Value of the attribute; callers must pass a non-null attribute.
            return ((XAttribute)attribute).Value;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint ParseUInt32(object text, int fromBase)
        {
            // fromBase must be 2, 8, 10 or 16; for example ("1F", 16) gives 31, and values above
            // uint.MaxValue throw OverflowException.
            return Convert.ToUInt32((string)text, fromBase);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool StringEquals(object left, object right)
        {
            // String value equality, so two nulls compare equal.
            return (string)left == (string)right;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddPeripheral(object target, object section)
        {
            ((BitAllocator)target).AddPeripheral((string)section);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetRegisterInfo(object target, object section, object page, object source, bool listed, bool included, object description)
        {
            ((BitAllocator)target).SetRegisterInfo((string)section, (string)page, (string)source, listed, included, (string)description);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ReserveBitsAligned(object target, object section, object page, object rule, uint start, uint length, uint offset)
        {
            ((BitAllocator)target).ReserveBitsAligned((string)section, (string)page, (string)rule, start, length, offset);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetFieldValue(object target, object page, object rule, uint value)
        {
            ((BitAllocator)target).SetFieldValue((string)page, (string)rule, value);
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
        internal static object ShowCheckList(object utilities, object title, object text, object weights, object names, object values, bool multiSelect, object header)
        {
            // Passes weights, names and values through untyped to the library check list and
            // returns its reply, which the sequence builders split on '|'.
            return ((IScriptUtilities)utilities).ShowCheckList((string)title, (string)text, weights, names, values, multiSelect, (string)header);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsEmptyString(object text)
        {
            // True for both null and "", which the builders treat as no selection.
            return string.IsNullOrEmpty((string)text);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object SplitString(object text, object separators)
        {
            // Empty pieces are kept, so "A||B" gives three elements.
            return ((string)text).Split((char[])separators);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void MarkNamesUsed(object target, object names)
        {
            ((BitAllocator)target).MarkNamesUsed((string[])names);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int CountSegments(object segments)
        {
            // Throws InvalidCastException unless given a List of RangeAllocator.Segment.
            return ((List<RangeAllocator.Segment>)segments).Count;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int CountEntries(object entries)
        {
            // Same cast rule for a List of PageCache.Entry.
            return ((List<PageCache.Entry>)entries).Count;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool AddScriptEvent(object writer, object storage, object text)
        {
            // Returns the writer's success flag, which every caller checks to stop building on
            // failure.
            return ((ScriptEventWriter)writer).AddScriptEvent((IExchangeStorage)storage, (string)text);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatThree(object first, object second, object third)
        {
            // Plain concatenation used to wrap the section name between a prefix and a suffix.
            return string.Concat((string)first, (string)second, (string)third);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FormatText(object format, object first, object second)
        {
            // The first argument fills {0} and the second {1}; the builders pass address then
            // length.
            return string.Format((string)format, first, second);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FormatWithArgs(object format, object args)
        {
            // An empty argument array leaves no values to fill, so the format text may only
            // contain literal text or escaped braces.
            return string.Format((string)format, (object[])args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatStrings(object first, object second)
        {
            // Used to grow the rule text one line at a time.
            return string.Concat((string)first, (string)second);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ReplaceText(object text, object oldValue, object newValue)
        {
            // Replaces every occurrence of oldValue in text.
            return ((string)text).Replace((string)oldValue, (string)newValue);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatFour(object first, object second, object third, object fourth)
        {
            // Joins the four parts of a page-entry event in order.
            return string.Concat((string)first, (string)second, (string)third, (string)fourth);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long GetFileLength(object file)
        {
            // FileInfo.Length throws FileNotFoundException when the path does not exist.
            return ((FileInfo)file).Length;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FormatThreeArgs(object format, object first, object second, object third)
        {
            // Fills {0}, {1} and {2}; the write path uses it for the size mismatch message.
            return string.Format((string)format, first, second, third);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowMessage(object text)
        {
            // Shows a modal message box with only the text and an OK button.
            return MessageBox.Show((string)text);
        }
    }
}
