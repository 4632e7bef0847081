/*
 * Builds script-event sequences that read or write a device's memory regions, using a BitAllocator
 * that OnECUConnected creates once and both Generate methods then query. Each Generate call shows
 * a checklist of field names and marks the picked names as used. It then turns the allocator's
 * ranges and entries into steps on a new exchange storage, which it appends to the caller's list.
 * Ranges are split into fixed-size chunks with one event per chunk, and every storage ends with
 * the same closing event. Writing also requires the firmware file to be exactly expectedFileSize
 * bytes and adds a fixed set of preparation steps before the range writes.
 */
using CarExchangeStorageLib;
using EcuFlashing2;
using EntryLib;
using RallaRix;
using RallaRix.Properties;
using RangeAllocation;
using ScriptAPILib;
using ScriptEventBinding;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace EcuExchange
{
    /// <summary>
    /// The state kept between calls is the allocator and one ScriptEventWriter, both held per
    /// instance.
    /// </summary>
    internal class EcuExchangeProtocol : ECUHelper
    {
        public override ECUHelper.ECUFunctions[] ecuFunctions
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // Reports the enum's default member plus Write. A new array is built on each get,
                // so a caller that changes it does not affect later reads.
                return new ECUHelper.ECUFunctions[]
                {
                    default(ECUHelper.ECUFunctions),
                    ECUHelper.ECUFunctions.Write
                };
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string GetProtocolData()
        {
            return (string)Resources.AwJ1StH95();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool OnECUConnected(out string errorMessage)
        {
            // errorMessage is null on every path, including the false return when api is missing.
            errorMessage = null;
            if (api == null)
            {
                return false;
            }
            // The allocator is built only once per instance. Later connections return true at once
            // and reuse it, along with any flags and used names that earlier Generate calls set on
            // it.
            if (allocator != null)
            {
                return true;
            }
            allocator = new BitAllocator();
            allocator.AddPeripheral(StringTable.StringTable.Lookup(64));
            allocator.SetRegisterInfo(StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(78), true, true, StringTable.StringTable.Lookup(92));
            // The second reservation below is placed at file offset secondRangeStart (0x18000), its
            // own address, so the two areas are set at fixed offsets rather than by where the first
            // one ends.
            allocator.ReserveBitsAligned(StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(23450), firstRangeStart, firstRangeLength, 0u);
            // This area ends at 0x18000 + 0xB8000 = 0xD0000, which is exactly expectedFileSize, so
            // it runs to the end of the accepted file. Offsets 0x8000-0x17FFF belong to neither
            // area.
            allocator.ReserveBitsAligned(StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(64), StringTable.StringTable.Lookup(23464), secondRangeStart, secondRangeLength, secondRangeStart);
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool GenerateReadSequence(ref List<IExchangeStorage> lStorages, object fileName)
        {
            if (lStorages == null)
            {
                return false;
            }
            // allocator is assigned only in OnECUConnected, so a successful connect must come
            // first. Read and write set different default flags on the same allocator, so each
            // Generate call sets its own.
            allocator.SetDefaultFlags(true, true);
            bool twoColumns = false;
            uint[] selection = null;
            // twoColumns and selection are filled in through the ref parameters and passed on to
            // the checklist.
            string[] names = allocator.CollectFieldNames(ref twoColumns, ref selection);
            uint[] widths = new uint[]
            {
                100u
            };
            // One column of width 100, or two columns of 70 and 30 when the allocator reports two
            // columns.
            if (twoColumns)
            {
                widths = new uint[]
                {
                    70u,
                    30u
                };
            }
            IScriptUtilities scriptUtilities = new CoScriptUtilitiesClass();
            string result = (string)scriptUtilities.ShowCheckList(StringTable.StringTable.Lookup(222), StringTable.StringTable.Lookup(268), widths, names, selection, true, StringTable.StringTable.Lookup(348));
            // A null or empty result counts as success with no storage added, so an empty
            // checklist answer is not an error.
            if (string.IsNullOrEmpty(result))
            {
                return true;
            }
            // The result holds names separated by '|'; for example, "A|B" marks the two names A
            // and B as used.
            string[] selectedNames = result.Split(new char[]
            {
                '|'
            });
            allocator.MarkNamesUsed(selectedNames);
            // Reads are split into chunks of at most 4096 bytes.
            if (!ReadRegions(ref lStorages, allocator, (string)fileName, StringTable.StringTable.Lookup(64), 4096u))
            {
                return false;
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ReadRegions(ref List<IExchangeStorage> lStorages, BitAllocator allocator, string fileName, string peripheral, uint maxData)
        {
            RangeAllocator ranges;
            List<PageCache.Entry> entries;
            allocator.GetRegisterFields(peripheral, fileName, out ranges, out entries);
            // When there are no ranges and no entries, the method succeeds without adding a
            // storage.
            if (0 >= ranges.segments.Count && 0 >= entries.Count)
            {
                return true;
            }
            IExchangeStorage exchangeStorage = new CoExchangeStorageClass();
            // The storage is added before any events are written. If a later step fails, it stays
            // in lStorages partly filled and the method returns false.
            lStorages.Add(exchangeStorage);
            if (!scriptEventWriter.AddScriptEvent(exchangeStorage, StringTable.StringTable.Lookup(354)))
            {
                return false;
            }
            if (0 < ranges.segments.Count)
            {
                // This header is written once, before all range reads, and only when ranges exist.
                if (!scriptEventWriter.AddScriptEvent(exchangeStorage, StringTable.StringTable.Lookup(414) + peripheral + StringTable.StringTable.Lookup(450)))
                {
                    return false;
                }
                foreach (RangeAllocator.Segment memoryRegion in ranges.segments)
                {
                    uint offset = 0u;
                    // A zero-length region adds no read steps. Each pass advances offset by a
                    // nonzero chunk while offset is below Length, so the loop ends without passing
                    // the region end.
                    while (memoryRegion.Length > offset)
                    {
                        uint address = memoryRegion.Start + offset;
                        // The chunk is the smaller of maxData and the bytes left. For example, a
                        // region of Length 0x2800 with maxData 4096 gives chunks of 0x1000, 0x1000
                        // and 0x800 at Start, Start+0x1000 and Start+0x2000.
                        uint length = (memoryRegion.Length - offset >= maxData) ? maxData : (memoryRegion.Length - offset);
                        if (!scriptEventWriter.AddScriptEvent(exchangeStorage, string.Format(StringTable.StringTable.Lookup(476) + peripheral + StringTable.StringTable.Lookup(508), address, length)))
                        {
                            return false;
                        }
                        offset += length;
                    }
                }
            }
            if (0 < entries.Count)
            {
                foreach (PageCache.Entry entry in entries)
                {
                    // Entry events come after all range reads. Each entry builds one text with a
                    // part for every rule, numbered from 0 in the order of rules.Values.
                    string text = StringTable.StringTable.Lookup(598);
                    int index = 0;
                    foreach (PageCache.Rule rule in entry.rules.Values)
                    {
                        text += string.Format(StringTable.StringTable.Lookup(976), index, rule.Start, rule.Length, rule.Limit);
                        index++;
                    }
                    // Each entry becomes a single event: the rule text, then the peripheral
                    // header, then Target with the replacement applied, then a fixed suffix.
                    if (!scriptEventWriter.AddScriptEvent(exchangeStorage, text + string.Format(StringTable.StringTable.Lookup(414) + peripheral + StringTable.StringTable.Lookup(1182), new object[0]) + entry.Target.Replace(StringTable.StringTable.Lookup(1512), StringTable.StringTable.Lookup(1518)) + StringTable.StringTable.Lookup(1526)))
                    {
                        return false;
                    }
                }
            }
            // The closing event is reached only when every earlier event succeeded.
            if (!scriptEventWriter.AddScriptEvent(exchangeStorage, StringTable.StringTable.Lookup(1580)))
            {
                return false;
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> lStorages, byte[] fwData, object fwFile)
        {
            if (lStorages == null)
            {
                return false;
            }
            long fileLength = new FileInfo((string)fwFile).Length;
            allocator.SetDefaultFlags(false, false);
            // The flags above are already set when this check runs, so a rejected file still
            // changes the allocator. A wrong length returns false before any dialog appears or any
            // storage is added; only 0xD0000 (851968) bytes passes.
            if (fileLength != expectedFileSize)
            {
                MessageBox.Show(string.Format(StringTable.StringTable.Lookup(7254), expectedFileSize));
                return false;
            }
            // After the defaults are cleared, only the flags of this one register are set again.
            allocator.SetRegisterFlags(StringTable.StringTable.Lookup(64), true, true);
            bool twoColumns = false;
            uint[] selection = null;
            string[] names = allocator.CollectFieldNames(ref twoColumns, ref selection);
            uint[] widths = new uint[]
            {
                100u
            };
            if (twoColumns)
            {
                widths = new uint[]
                {
                    70u,
                    30u
                };
            }
            IScriptUtilities scriptUtilities = new CoScriptUtilitiesClass();
            string result = (string)scriptUtilities.ShowCheckList(StringTable.StringTable.Lookup(1832), StringTable.StringTable.Lookup(1878), widths, names, selection, true, StringTable.StringTable.Lookup(348));
            if (string.IsNullOrEmpty(result))
            {
                return true;
            }
            string[] selectedNames = result.Split(new char[]
            {
                '|'
            });
            allocator.MarkNamesUsed(selectedNames);
            // Writes are split into 4096-byte blocks by blockSize.
            if (!WriteRegions(ref lStorages, allocator, (string)fwFile, StringTable.StringTable.Lookup(64), 32768u, 4096u))
            {
                return false;
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool WriteRegions(ref List<IExchangeStorage> lStorages, BitAllocator allocator, string fileName, string peripheral, uint maxData, uint blockSize)
        {
            RangeAllocator ranges;
            List<PageCache.Entry> entries;
            allocator.GetRegisterFields(peripheral, fileName, out ranges, out entries);
            if (0 >= ranges.segments.Count && 0 >= entries.Count)
            {
                return true;
            }
            IExchangeStorage exchangeStorage = new CoExchangeStorageClass();
            lStorages.Add(exchangeStorage);
            if (!scriptEventWriter.AddScriptEvent(exchangeStorage, StringTable.StringTable.Lookup(354)))
            {
                return false;
            }
            // Writing reverses the read order: entry events come first, then the preparation
            // steps, then the range blocks.
            if (0 < entries.Count)
            {
                // Here the peripheral header comes before the entry events and appears only when
                // entries exist.
                if (!scriptEventWriter.AddScriptEvent(exchangeStorage, StringTable.StringTable.Lookup(414) + peripheral + StringTable.StringTable.Lookup(450)))
                {
                    return false;
                }
                foreach (PageCache.Entry entry in entries)
                {
                    foreach (PageCache.Rule rule in entry.rules.Values)
                    {
                        // Each rule gives its own event, with Limit, Length and Start passed in
                        // the reverse of the read order.
                        if (!scriptEventWriter.AddScriptEvent(exchangeStorage, string.Format(StringTable.StringTable.Lookup(414) + peripheral + StringTable.StringTable.Lookup(1960), entry.Key.Replace(StringTable.StringTable.Lookup(1512), StringTable.StringTable.Lookup(1518)), rule.Limit, rule.Length, rule.Start)))
                        {
                            return false;
                        }
                    }
                }
            }
            if (0 < ranges.segments.Count)
            {
                // The preparation steps are added once per storage, before the first block, and
                // only when ranges exist.
                if (!AddPreparationSteps(exchangeStorage))
                {
                    return false;
                }
                foreach (RangeAllocator.Segment memoryRegion in ranges.segments)
                {
                    uint offset = 0u;
                    while (memoryRegion.Length > offset)
                    {
                        uint address = memoryRegion.Start + offset;
                        // Chunks work as in reads but use blockSize. For example, a region of
                        // Length 0xB8000 gives 184 blocks of 0x1000.
                        uint length = (memoryRegion.Length - offset >= blockSize) ? blockSize : (memoryRegion.Length - offset);
                        if (!scriptEventWriter.AddScriptEvent(exchangeStorage, string.Format(StringTable.StringTable.Lookup(2334) + peripheral + StringTable.StringTable.Lookup(508), address, length)))
                        {
                            return false;
                        }
                        offset += length;
                    }
                }
            }
            if (!scriptEventWriter.AddScriptEvent(exchangeStorage, StringTable.StringTable.Lookup(1580)))
            {
                return false;
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool AddPreparationSteps(IExchangeStorage exchangeStorage)
        {
            // Sixteen string-table steps, added in the order of this array.
            int[] steps = new int[]
            {
                23478, 23616, 23754, 23892, 24030, 24168, 24306, 24444,
                24582, 24720, 24858, 24996, 25134, 25272, 25410, 25548
            };
            foreach (int step in steps)
            {
                // The first failure stops the loop, so the remaining steps are not added and
                // WriteRegions returns false.
                if (!scriptEventWriter.AddScriptEvent(exchangeStorage, StringTable.StringTable.Lookup(step)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A single writer serves every storage that this instance builds.
        /// </summary>
        private ScriptEventWriter scriptEventWriter = new ScriptEventWriter();

        /// <summary>
        /// Null until OnECUConnected runs with a non-null api.
        /// </summary>
        private BitAllocator allocator;

        // The 0xD0000-byte M7.9.x image: 0x0000-0x7FFF, then 0x18000-0xCFFFF at its own offset.
        private uint firstRangeStart = 0x0u;

        /// <summary>
        /// 0x8000 bytes, so the first area covers offsets 0x0000-0x7FFF.
        /// </summary>
        private uint firstRangeLength = 0x8000u;

        private uint secondRangeStart = 0x18000u;

        private uint secondRangeLength = 0xB8000u;

        /// <summary>
        /// GenerateWriteSequence accepts only a firmware file of exactly this length.
        /// </summary>
        private uint expectedFileSize = 0xD0000u;
    }
}
