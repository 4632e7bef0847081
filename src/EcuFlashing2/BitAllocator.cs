using System;
using System.Collections.Generic;
using System.Linq;


namespace EcuFlashing2
{
    class BitAllocator
    {
        public BitAllocator()
        {
            peripherals = new Dictionary<string, EntryLib.PageCache>();
        }

        /// <summary>
        /// Duplicate IDs throw, so a peripheral is registered exactly once.
        /// </summary>
        public void AddPeripheral(string peripheral)
        {
            if (peripherals.Keys.Contains(peripheral))
                throw new Exception();
            peripherals[peripheral] = new EntryLib.PageCache();
        }

        public bool HasPeripheral(string peripheral)
        {
            return peripherals.ContainsKey(peripheral);
        }

        public void SetRegisterInfo(string peripheral, string page, string source, bool listed, bool included, string dataByteText)
        {
            if (!peripherals.Keys.Contains(peripheral))
                throw new Exception();
            peripherals[peripheral].AddPage(page, source, listed, included, dataByteText);
        }

        /// <summary>
        /// The Reserve methods differ only in the last two AddRule flags; a false return from
        /// AddRule throws.
        /// </summary>
        public void ReserveBits(string peripheral, string page, string rule, uint address, uint length, uint offset, bool aligned)
        {
            if (!peripherals.Keys.Contains(peripheral))
                throw new Exception();
            if (!peripherals[peripheral].AddRule(page, rule, address, length, offset, aligned, false))
                throw new Exception();
        }

        public void ReserveBitsAligned(string peripheral, string page, string rule, uint address, uint length, uint offset)
        {
            if (!peripherals.Keys.Contains(peripheral))
                throw new Exception();
            if (!peripherals[peripheral].AddRule(page, rule, address, length, offset, true, false))
                throw new Exception();
        }

        public void ReserveBitsChecked(string peripheral, string page, string rule, uint address, uint length, uint offset, bool aligned)
        {
            if (!peripherals.Keys.Contains(peripheral))
                throw new Exception();
            if (!peripherals[peripheral].AddRule(page, rule, address, length, offset, aligned, true))
                throw new Exception();
        }

        public void ReserveBitsStrict(string peripheral, string page, string rule, uint address, uint length, uint offset)
        {
            if (!peripherals.Keys.Contains(peripheral))
                throw new Exception();
            if (!peripherals[peripheral].AddRule(page, rule, address, length, offset, true, true))
                throw new Exception();
        }

        /// <summary>
        /// Scans every peripheral's pages for the key page, not only one peripheral, and spans all
        /// matching rules. Example: rules at 0x1000 len 0x100 and 0x2000 len 0x10 give start
        /// 0x1000, length 0x1010.
        /// </summary>
        public void GetBitRange(string page, out uint FlashStartAddress, out uint FlashLength)
        {
            uint MinAddress;
            uint MaxAddress;
            FlashStartAddress = 0;
            FlashLength = 0;
            MinAddress = UInt32.MaxValue;
            MaxAddress = 0;
            foreach (var cache in peripherals.Values)
            {
                if (cache.Pages().ContainsKey(page))
                {
                    var entry = cache.Pages()[page];
                    foreach (var rule in entry.rules.Values)
                    {
                        // Zero-length rules are skipped, so they neither widen the range nor cause
                        // underflow in Start + Length - 1.
                        if (rule.Length <= 0) continue;
                        if (rule.Start < MinAddress)
                        {
                            MinAddress = rule.Start;
                        }
                        // Start + Length - 1 is the last byte covered; uint arithmetic wraps if a
                        // rule ends past UInt32.MaxValue.
                        if (rule.Start + rule.Length - 1 > MaxAddress)
                        {
                            MaxAddress = rule.Start + rule.Length - 1;
                        }
                    }
                }
            }
            // With no non-empty rule found, Min stays UInt32.MaxValue and Max stays 0, so this is
            // the empty case and it throws.
            if (MaxAddress < MinAddress)
            {
                throw new Exception();
            }
            else
            {
                FlashStartAddress = MinAddress;
                FlashLength = MaxAddress - MinAddress + 1;
            }
        }

        /// <summary>
        /// Throws in the same cases as GetBitRange, since the start address is discarded.
        /// </summary>
        public uint GetBitWidth(string page)
        {
            uint length = 0;
            uint start = 0;
            GetBitRange(page, out start, out length);
            return length;
        }

        /// <summary>
        /// First pass only decides withSources: true as soon as any page in any peripheral has a
        /// non-empty Source.
        /// </summary>
        public string[] CollectFieldNames(ref bool withSources, ref uint[] includedIndexes)
        {
            var hasSource = false;
            foreach (var cache in peripherals.Values)
            {
                foreach (var page in cache.Pages().Values.ToArray())
                {
                    if (!string.IsNullOrEmpty(page.Source))
                    {
                        hasSource = true;
                        break;
                    }
                }
                if (hasSource) break;
            }
            var names = new List<string>();
            var indexes = new List<uint>();
            uint index;
            index = 0;
            foreach (var cache in peripherals.Values)
            {
                foreach (var page in cache.Pages().Values.ToArray())
                {
                    // Only pages with Listed set are listed; each adds two names, the page name
                    // then its Source or an empty string.
                    if (!page.Listed) continue;
                    names.Add(page.Name);
                    if (string.IsNullOrEmpty(page.Source))
                        names.Add("");
                    else
                        names.Add(page.Source);
                    // index counts every listed page, so the indexes are among Listed pages,
                    // recorded only for Included ones. Example: Listed pages A, B, C with only B
                    // and C Included give indexes 1 and 2.
                    if (page.Included)
                    {
                        indexes.Add(index);
                    }
                    index++;
                }
            }
            withSources = hasSource;
            includedIndexes = indexes.ToArray();
            return names.ToArray();
        }

        public void SetDefaultFlags(bool listed, bool included)
        {
            // Included is only allowed together with Listed; the same rule is enforced in
            // SetRegisterFlags and MarkNamesUsed.
            if (!listed && included) throw new Exception();
            foreach (var cache in peripherals.Values)
            {
                uint cnt;
                cnt = 0;
                for (; cnt < cache.Pages().Count; cnt++)
                {
                    string name;
                    // The entry is read, changed and written back by key, since changes to a
                    // copied entry would not otherwise reach the dictionary.
                    name = cache.Pages().ToArray()[cnt].Key;
                    EntryLib.PageCache.Entry entry;
                    entry = cache.Pages()[name];
                    entry.Listed = listed;
                    entry.Included = included;
                    cache.Pages()[name] = entry;
                }
            }
        }

        /// <summary>
        /// Updates the page with this key in every peripheral that has one; throws only if none has
        /// it.
        /// </summary>
        public void SetRegisterFlags(string page, bool listed, bool included)
        {
            var ok = false;
            if (!listed && included) throw new Exception();
            foreach (var cache in peripherals.Values)
            {
                if (cache.Pages().ContainsKey(page))
                {
                    var entry = cache.Pages()[page];
                    entry.Listed = listed;
                    entry.Included = included;
                    cache.Pages()[page] = entry;
                    ok = true;
                }
            }
            if (!ok) throw new Exception();

        }

        /// <summary>
        /// Throws unless at least one peripheral has both the page and the named rule; all matches
        /// are updated.
        /// </summary>
        public void SetFieldValue(string page, string rule, uint limit)
        {
            var ok = false;
            foreach (var cache in peripherals.Values)
            {
                if (cache.Pages().ContainsKey(page))
                {
                    var entry = cache.Pages()[page];
                    if (entry.rules.ContainsKey(rule))
                    {
                        var value = entry.rules[rule];
                        value.Limit = limit;
                        entry.rules[rule] = value;
                        ok = true;
                    }
                }
            }
            if (!ok) throw new Exception();

        }

        public void SetFieldFlag(string page, string rule, bool enabled)
        {
            var ok = false;
            foreach (var cache in peripherals.Values)
            {
                if (cache.Pages().ContainsKey(page))
                {
                    var entry = cache.Pages()[page];
                    if (entry.rules.ContainsKey(rule))
                    {
                        var value = entry.rules[rule];
                        value.Enabled = enabled;
                        entry.rules[rule] = value;
                        ok = true;
                    }
                }
            }
            if (!ok) throw new Exception();
        }

        /// <summary>
        /// Sets Included on every page by whether its key is in names, clearing it for the rest;
        /// throws if a named page is not Listed, possibly after earlier pages were already changed.
        /// </summary>
        public void MarkNamesUsed(string[] names)
        {
            foreach (var cache in peripherals.Values)
            {
                for (int cnt = 0; cnt < cache.Pages().Count; cnt++)
                {
                    string key;
                    // Keys are copied to an array each pass because the dictionary is written to
                    // inside the loop.
                    key = cache.Pages().Keys.ToArray()[cnt];
                    EntryLib.PageCache.Entry entry;
                    entry = cache.Pages()[key];
                    var chosen = names.Contains(key);
                    if (chosen && !entry.Listed) throw new Exception();
                    entry.Included = chosen;
                    cache.Pages()[key] = entry;
                }
            }
        }

        /// <summary>
        /// An unknown peripheral yields an empty allocator and empty list rather than an exception.
        /// </summary>
        public void GetRegisterFields(string peripheral, string path, out RangeAllocation.RangeAllocator ranges, out List<EntryLib.PageCache.Entry> entries)
        {
            if (peripherals.Keys.Contains(peripheral))
            {
                peripherals[peripheral].CollectPages(path, out ranges, out entries);
                return;
            }
            ranges = new RangeAllocation.RangeAllocator();
            entries = new List<EntryLib.PageCache.Entry>();
        }

        private Dictionary<string, EntryLib.PageCache> peripherals;
    }
}
