using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;

using ScriptAPILib;
using EcuAPILib;
using ServiceAPILib;
using DiscoAPILib;
using ECUConfiguratorLib;
using CarExchangeStorageLib;
using System.Runtime.CompilerServices;

using RallaRix;
using RallaRix.Properties;
using EcuFlashing2;
using EntryLib;
using RangeAllocation;
using Kwp2000Exchange;
using ScriptEventBinding;

namespace EcuDataExport
{
    partial class EcuDataExporter : ECUHelper
    {
        private object scriptEventWriter = new ScriptEventWriter(), exchangeBuilder = new KwpExchangeBuilder(default(KWP2000Packet_PacketType)), bitAllocator;

        /// <summary>
        /// limitedSegmentStart, limitedSegmentLength and availableLength together decide whether
        /// one segment is read only in part. mailboxAddress is where dataBlock and the segment
        /// request of the Lookup(7818) block are addressed.
        /// </summary>
        private uint flashStart, flashLength, limitedSegmentStart, limitedSegmentLength, availableLength, routineAddress, setting4, setting5, setting6, mailboxAddress;
        private object helperObject1, helperObject2, dataBlock;

        public override ECUHelper.ECUFunctions[] ecuFunctions
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                ECUHelper.ECUFunctions[] functions = new ECUHelper.ECUFunctions[2];
                functions[0] = ECUHelper.ECUFunctions.Write;
                return functions;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetProtocolData()
        {
            return (string)LoadProtocolResource();
        }

        /// <summary>
        /// Sets up the memory map once: the flash under Lookup(64), read directly, and the
        /// protected area under Lookup(7818), read through the unit's copy routine.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnECUConnected(out string error)
        {
            error = null;
            if (api == null)
                return false;
            if (bitAllocator != null)
                return true;
            // Chosen map: 1.5 MiB of flash from 0; a 0x5000-byte protected area at 0x1000,
            // served through the buffer at 0xFFB000, of which 0x4000 bytes are read; the
            // routine's mailbox at 0xFFA000 and its entry at 0xFFA100.
            flashStart = 0x000000;
            flashLength = 0x180000;
            limitedSegmentStart = 0x1000;
            limitedSegmentLength = 0x4000;
            availableLength = 0x5000;
            mailboxAddress = 0xFFA000;
            routineAddress = 0xFFA100;
            // The mailbox is cleared before the first request; a request is 17 bytes.
            dataBlock = new byte[17];
            BitAllocator allocator = new BitAllocator();
            AddPeripheral(allocator, StringTable.StringTable.Lookup(64));
            SetRegisterInfo(allocator, StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(78), true, true, StringTable.StringTable.Lookup(92));
            ReserveBitsAligned(allocator, StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(104), flashStart, flashLength, 0);
            AddPeripheral(allocator, StringTable.StringTable.Lookup(7818));
            SetRegisterInfo(allocator, StringTable.StringTable.Lookup(7818), StringTable.StringTable.Lookup(7818), StringTable.StringTable.Lookup(78), true, true, StringTable.StringTable.Lookup(92));
            ReserveBitsAligned(allocator, StringTable.StringTable.Lookup(7818), StringTable.StringTable.Lookup(7818), StringTable.StringTable.Lookup(104), limitedSegmentStart, availableLength, 0);
            bitAllocator = allocator;
            return true;
        }

        /// <summary>
        /// Lets the user pick the areas, then adds one storage of reads per peripheral.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GenerateReadSequence(ref List<IExchangeStorage> storages, object fileName)
        {
            if (storages == null)
                return false;
            BitAllocator allocator = (BitAllocator)bitAllocator;
            SetDefaultFlags(allocator, true, true);
            bool twoColumns = false;
            uint[] selection = null;
            string[] names = allocator.CollectFieldNames(ref twoColumns, ref selection);
            uint[] widths = twoColumns ? new uint[] { 70u, 30u } : new uint[] { 100u };
            string chosen = (string)ShowCheckList(new CoScriptUtilitiesClass(), StringTable.StringTable.Lookup(222), StringTable.StringTable.Lookup(268), widths, names, selection, true, StringTable.StringTable.Lookup(348));
            if (IsNullOrEmpty(chosen))
                return true;
            MarkNamesUsed(allocator, SplitText(chosen, new char[] { '|' }));
            return BuildExchanges(ref storages, allocator, (string)fileName, StringTable.StringTable.Lookup(64), 128)
                && BuildExchanges(ref storages, allocator, (string)fileName, StringTable.StringTable.Lookup(7818), 128);
        }

        /// <summary>
        /// Writes the whole flash image from its start, in pieces of at most 240 bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> storages, byte[] data, object fileName)
        {
            if (storages == null)
                return false;
            if (GetFileLength(new FileInfo((string)fileName)) != flashLength)
            {
                ShowMessage(FormatValue(StringTable.StringTable.Lookup(7254), flashLength));
                return false;
            }
            IExchangeStorage storage = new CoExchangeStorageClass();
            storages.Add(storage);
            return WriteDataBlock(storage, flashStart, data, 240);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool BuildExchanges(ref List<IExchangeStorage> storages, BitAllocator allocator, string fileName, string blockName, uint chunkSize)
        {
            RangeAllocator ranges = null;
            List<PageCache.Entry> entries = null;
            allocator.GetRegisterFields(blockName, fileName, out ranges, out entries);
            // If there are no segments and no entries, nothing is added to storages and the call
            // still counts as success.
            if (GetSegmentCount(ranges.segments) <= 0 && GetRecordCount(entries) <= 0)
                return true;

            // The storage joins the caller's list before anything is written to it, so after a
            // false return the list holds a partly filled storage.
            IExchangeStorage storage = new CoExchangeStorageClass();
            storages.Add(storage);
            if (!AddScriptEvent(scriptEventWriter, storage, StringTable.StringTable.Lookup(354)))
                return false;

            if (GetSegmentCount(ranges.segments) > 0)
            {
                if (!AddScriptEvent(scriptEventWriter, storage, ConcatThree(StringTable.StringTable.Lookup(414), blockName, StringTable.StringTable.Lookup(450))))
                    return false;
                // For the block named by Lookup(7818), dataBlock is written once, before any
                // segment, in pieces of at most 240 bytes.
                if (IsEqualText(StringTable.StringTable.Lookup(7818), blockName) && !WriteDataBlock(storage, mailboxAddress, (byte[])dataBlock, 240))
                    return false;

                foreach (RangeAllocator.Segment segment in ranges.segments)
                {
                    if (!AddScriptEvent(scriptEventWriter, storage, ConcatStrings(new string[]
                    {
                        StringTable.StringTable.Lookup(10396),
                        blockName,
                        StringTable.StringTable.Lookup(10458),
                        (string)FormatText(StringTable.StringTable.Lookup(8978), segment.Start, segment.Length),
                        StringTable.StringTable.Lookup(10532),
                        (string)FormatText(StringTable.StringTable.Lookup(9236), segment.Start, segment.Length - 1u),
                        StringTable.StringTable.Lookup(9366)
                    })))
                        return false;

                    if (IsEqualText(StringTable.StringTable.Lookup(7818), blockName) && !SendSegmentRequest(storage, mailboxAddress, 225, segment.Start, segment.Length, 0, 0, 0, 0))
                        return false;

                    uint length = segment.Length;
                    // When this segment starts at limitedSegmentStart and availableLength exceeds
                    // limitedSegmentLength, only the first limitedSegmentLength bytes are read.
                    // The range event written above still carries the full segment.Length. For
                    // example, a 0x8000-byte segment with a 0x6000 limit is read for 0x6000 bytes.
                    if (segment.Start == limitedSegmentStart && availableLength > limitedSegmentLength)
                        length = limitedSegmentLength;

                    for (uint offset = 0; offset < length; )
                    {
                        uint address = segment.Start + offset;
                        // count is the smaller of chunkSize and the bytes still left. With length
                        // 0x250 and chunkSize 0x80 this gives four chunks of 0x80 and one of 0x50.
                        // A chunkSize of zero leaves offset unchanged, so the loop never ends when
                        // length is nonzero.
                        uint count = length - offset >= chunkSize ? chunkSize : length - offset;
                        uint requestAddress = address;
                        // For the block named by Lookup(7818), the request address is shifted by
                        // 0xFFB000, while the script event below keeps the unshifted address. Only
                        // the low 24 bits are sent: 0x0010 becomes FF B0 10, and addresses from
                        // 0x5000 upward carry past 24 bits and wrap.
                        if (IsEqualText(StringTable.StringTable.Lookup(7818), blockName))
                            requestAddress += 0xFFB000;

                        // The request is three big-endian address bytes and one length byte. Only
                        // the low 8 bits of count are kept, so a chunkSize above 255 no longer
                        // matches the length byte.
                        if (!StoreExchange(exchangeBuilder, storage, 35, new byte[]
                        {
                            (byte)(requestAddress >> 16 & 0xFF),
                            (byte)(requestAddress >> 8 & 0xFF),
                            (byte)(requestAddress & 0xFF),
                            (byte)count
                        }, new byte[0], true))
                            return false;

                        // The item taken is the last one in the storage, which is expected to be
                        // the exchange stored just above.
                        IScriptableExchangeData item = (IScriptableExchangeData)GetExchangeItem(storage, GetExchangeCount(storage) - 1u);
                        SetScriptEvent(item, StringTable.StringTable.Lookup(4492), ConcatStrings(new string[]
                        {
                            StringTable.StringTable.Lookup(414),
                            blockName,
                            StringTable.StringTable.Lookup(10726),
                            (string)FormatValue(StringTable.StringTable.Lookup(4548), address),
                            StringTable.StringTable.Lookup(10756),
                            (string)FormatValue(StringTable.StringTable.Lookup(4548), count),
                            StringTable.StringTable.Lookup(10826)
                        }));
                        offset += count;
                    }
                }
            }

            if (GetRecordCount(entries) > 0)
            {
                foreach (PageCache.Entry entry in entries)
                {
                    string rulesText = StringTable.StringTable.Lookup(598);
                    int index = 0;
                    // index starts again at 0 for each entry, so rule numbers are local to that
                    // entry.
                    foreach (PageCache.Rule rule in entry.rules.Values)
                    {
                        rulesText = (string)ConcatTwo(rulesText, FormatArguments(StringTable.StringTable.Lookup(7894), new object[]
                        {
                            index,
                            rule.Start,
                            rule.Length,
                            rule.Limit
                        }));
                        index++;
                    }

                    // Formatting with no arguments still turns doubled braces into single ones,
                    // and any placeholder in that text throws FormatException. In the entry's
                    // Target, every Lookup(1512) is replaced by Lookup(1518) before it is
                    // embedded.
                    if (!AddScriptEvent(scriptEventWriter, storage, ConcatFour(rulesText, FormatArguments(ConcatThree(StringTable.StringTable.Lookup(414), blockName, StringTable.StringTable.Lookup(1182)), new object[0]), ReplaceText(entry.Target, StringTable.StringTable.Lookup(1512), StringTable.StringTable.Lookup(1518)), StringTable.StringTable.Lookup(1526))))
                        return false;
                }
            }

            // The closing event is written whenever the storage was created, whether it holds
            // segments, entries or both.
            return AddScriptEvent(scriptEventWriter, storage, StringTable.StringTable.Lookup(1580));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool WriteDataBlock(IExchangeStorage storage, uint baseAddress, byte[] data, byte maxChunkLength)
        {
            uint offset, address;
            byte chunkLength;
            byte[] request;
            for (offset = 0; offset < data.Length; offset += chunkLength)
            {
                address = baseAddress + offset;
                // Chunks are at most maxChunkLength bytes, so 500 bytes with a limit of 240 give
                // 240, 240 and 20. Empty data sends nothing and returns true. A limit of zero with
                // non-empty data never advances offset.
                chunkLength = data.Length - offset > maxChunkLength ? maxChunkLength : (byte)(data.Length - offset);
                // The layout matches the read requests, three address bytes and a length byte,
                // followed by that many data bytes.
                request = new byte[4 + chunkLength];
                request[0] = (byte)(address >> 16 & 0xFF);
                request[1] = (byte)(address >> 8 & 0xFF);
                request[2] = (byte)(address & 0xFF);
                request[3] = chunkLength;
                CopyArrayRange(data, offset, request, 4, chunkLength);
                if (!StoreExchange(exchangeBuilder, storage, 61, request, new byte[0], false))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Has the unit's routine copy a segment into its read buffer: the request (command, start
        /// and length big-endian, four option bytes) and its CRC go into the mailbox, then the
        /// routine is started.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool SendSegmentRequest(IExchangeStorage storage, uint mailboxAddress, byte command, uint start, uint length, byte option1, byte option2, byte option3, byte option4)
        {
            byte[] body = new byte[]
            {
                command,
                GetByte(start, 3), GetByte(start, 2), GetByte(start, 1), GetByte(start, 0),
                GetByte(length, 3), GetByte(length, 2), GetByte(length, 1), GetByte(length, 0),
                option1, option2, option3, option4
            };
            uint crc = ComputeCrc(body);
            byte[] request = new byte[body.Length + 4];
            CopyArray(body, request, body.Length);
            request[body.Length] = GetByte(crc, 3);
            request[body.Length + 1] = GetByte(crc, 2);
            request[body.Length + 2] = GetByte(crc, 1);
            request[body.Length + 3] = GetByte(crc, 0);
            return WriteDataBlock(storage, mailboxAddress, request, 240) && SendAddressRequest(storage, routineAddress);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool SendAddressRequest(IExchangeStorage storage, uint address)
        {
            // Only the low 24 bits of address are sent, big-endian, with no length byte.
            byte[] request = new byte[3];
            request[0] = (byte)(address >> 16 & 0xFF);
            request[1] = (byte)(address >> 8 & 0xFF);
            request[2] = (byte)(address & 0xFF);
            if (!StoreExchange(exchangeBuilder, storage, 56, request, new byte[0], false))
                return false;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        uint ComputeCrc(byte[] data)
        {
            // This is the reflected CRC-32 polynomial with an initial value of all ones. No final
            // XOR is applied, so the result is the bitwise complement of the common CRC-32 value,
            // and an empty array returns 0xFFFFFFFF.
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < data.Length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 1u) != 0u)
                    {
                        crc >>= 1;
                        crc ^= 0xEDB88320;
                    }
                    else
                        crc >>= 1;
                }
            }
            return crc;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize()
        {
            Diagnostics2.HostInitializer.Initialize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RaiseError(object helper, object args)
        {
            ((ECUHelper)helper).FireOnError((RallaRix.ErrorEventArgs)args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object LoadProtocolResource()
        {
            return Resources.UxHskWLE7();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetProtocol(object manager)
        {
            return ((CarAPILib.IProtocolManager)manager).Protocol;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetScript(object protocol)
        {
            return ((ECUConfiguratorLib.IProtocol)protocol).Script;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetScriptHost(object script)
        {
            return ((ECUConfiguratorLib.IScript)script).ScriptHost;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object EvaluateExpression(object host, object expression, double defaultValue)
        {
            return ((ScriptAPILib.IScriptHost)host).Evaluate((string)expression, defaultValue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddPeripheral(object allocator, object name)
        {
            ((BitAllocator)allocator).AddPeripheral((string)name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetRegisterInfo(object allocator, object peripheral, object page, object source, bool listed, bool included, object dataByteText)
        {
            ((BitAllocator)allocator).SetRegisterInfo((string)peripheral, (string)page, (string)source, listed, included, (string)dataByteText);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ReserveBitsAligned(object allocator, object peripheral, object page, object rule, uint address, uint length, uint offset)
        {
            ((BitAllocator)allocator).ReserveBitsAligned((string)peripheral, (string)page, (string)rule, address, length, offset);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetFieldValue(object allocator, object page, object rule, uint limit)
        {
            ((BitAllocator)allocator).SetFieldValue((string)page, (string)rule, limit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static System.Windows.Forms.DialogResult ShowMessage(object text)
        {
            return MessageBox.Show((string)text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetDefaultFlags(object allocator, bool listed, bool included)
        {
            ((BitAllocator)allocator).SetDefaultFlags(listed, included);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetRegisterFlags(object allocator, object page, bool listed, bool included)
        {
            ((BitAllocator)allocator).SetRegisterFlags((string)page, listed, included);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ShowCheckList(object utilities, object title, object text, object columnWidths, object names, object selection, bool multiSelect, object header)
        {
            return ((ScriptAPILib.IScriptUtilities)utilities).ShowCheckList((string)title, (string)text, columnWidths, names, selection, multiSelect, (string)header);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsNullOrEmpty(object text)
        {
            return string.IsNullOrEmpty((string)text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object SplitText(object text, object separators)
        {
            return ((string)text).Split((char[])separators);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void MarkNamesUsed(object allocator, object names)
        {
            ((BitAllocator)allocator).MarkNamesUsed((string[])names);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetSegmentCount(object list)
        {
            // Throws if the list is null or is not a List of RangeAllocator.Segment.
            return ((List<RangeAllocator.Segment>)list).Count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetRecordCount(object list)
        {
            return ((List<PageCache.Entry>)list).Count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool AddScriptEvent(object writer, object storage, object text)
        {
            return ((ScriptEventWriter)writer).AddScriptEvent((IExchangeStorage)storage, (string)text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatThree(object first, object second, object third)
        {
            return string.Concat((string)first, (string)second, (string)third);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsEqualText(object first, object second)
        {
            // This is an ordinal, case-sensitive comparison, and two nulls compare equal.
            return (string)first == (string)second;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FormatText(object format, object first, object second)
        {
            return string.Format((string)format, first, second);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatStrings(object parts)
        {
            return string.Concat((string[])parts);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool StoreExchange(object builder, object storage, byte service, object request, object response, bool scriptable)
        {
            // The boolean is passed through unchanged. Read requests pass true, while data and
            // address writes pass false.
            return ((KwpExchangeBuilder)builder).StoreExchange((IExchangeStorage)storage, service, (byte[])request, (byte[])response, scriptable);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint GetExchangeCount(object storage)
        {
            return ((IExchangeStorage)storage).count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExchangeItem(object storage, uint index)
        {
            return ((IExchangeStorage)storage).get_Items(index);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FormatValue(object format, object value)
        {
            return string.Format((string)format, value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetScriptEvent(object data, object eventName, object script)
        {
            ((IScriptableExchangeData)data).SetScriptEventByName((string)eventName, (string)script);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FormatArguments(object format, object arguments)
        {
            return string.Format((string)format, (object[])arguments);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatTwo(object first, object second)
        {
            return string.Concat((string)first, (string)second);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ReplaceText(object text, object oldValue, object newValue)
        {
            return ((string)text).Replace((string)oldValue, (string)newValue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatFour(object first, object second, object third, object fourth)
        {
            return string.Concat((string)first, (string)second, (string)third, (string)fourth);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long GetFileLength(object file)
        {
            return ((FileInfo)file).Length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FormatThree(object format, object first, object second, object third)
        {
            return string.Format((string)format, first, second, third);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetExchangeScriptEvent(object storage, object eventName, object script)
        {
            ((IExchangeStorage)storage).SetScriptEventByName((string)eventName, (string)script);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CopyArray(object source, object destination, int length)
        {
            Array.Copy((Array)source, (Array)destination, length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CopyArrayRange(object source, long sourceIndex, object destination, long destinationIndex, long length)
        {
            // Uses the long-index overload, so the uint offsets from WriteDataBlock are accepted
            // without a cast.
            Array.Copy((Array)source, sourceIndex, (Array)destination, destinationIndex, length);
        }
    }
}
