/*
 * Keeps, per peripheral ID, a PageCache of named pages, each holding keyed rules with Start,
 * Length, Limit and Enabled fields. Callers first use AddPeripheral, then SetRegisterInfo to add
 * pages, then one of the Reserve methods to add rules; each of these later steps throws if the
 * peripheral ID is unknown. Other calls look pages up by key across all peripherals at once:
 * GetBitRange spans a page's rules, the flag and field setters change every matching page, and
 * CollectFieldNames flattens the Listed and Included state into a name list with index offsets.
 * Failures are signalled only by a bare Exception.
 */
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

        public void AddPeripheral(string ID)
        {
            // A duplicate ID throws instead of replacing the existing PageCache and its pages.
            if (peripherals.Keys.Contains(ID))
                throw new Exception();
            peripherals[ID] = new EntryLib.PageCache();
        }

        public bool HasPeripheral(string ECUID)
        {
            return peripherals.ContainsKey(ECUID);
        }

        public void SetRegisterInfo(string ECUID, string ProgrammingBlockName, string ProgrammingBlockSGBDText, bool listed, bool included, string dataByteText)
        {
            if (!peripherals.Keys.Contains(ECUID))
                throw new Exception();
            peripherals[ECUID].AddPage(ProgrammingBlockName, ProgrammingBlockSGBDText, listed, included, dataByteText);
        }

        /// <summary>
        /// The four Reserve methods differ only in the last two AddRule arguments: aligned is
        /// passed through or forced true, and the final flag is false (ReserveBits,
        /// ReserveBitsAligned) or true (ReserveBitsChecked, ReserveBitsStrict). A false result from
        /// AddRule becomes an Exception.
        /// </summary>
        public void ReserveBits(string ECUID, string ProgrammingBlockName, string ProgrammingBlockSGBDText, uint Address, uint Length, uint offset, bool aligned)
        {
            if (!peripherals.Keys.Contains(ECUID))
                throw new Exception();
            if (!peripherals[ECUID].AddRule(ProgrammingBlockName, ProgrammingBlockSGBDText, Address, Length, offset, aligned, false))
                throw new Exception();
        }

        public void ReserveBitsAligned(string ECUID, string ProgrammingBlockName, string ProgrammingBlockSGBDText, uint Address, uint Length, uint offset)
        {
            if (!peripherals.Keys.Contains(ECUID))
                throw new Exception();
            if (!peripherals[ECUID].AddRule(ProgrammingBlockName, ProgrammingBlockSGBDText, Address, Length, offset, true, false))
                throw new Exception();
        }

        public void ReserveBitsChecked(string ECUID, string ProgrammingBlockName, string ProgrammingBlockSGBDText, uint Address, uint Length, uint offset, bool aligned)
        {
            if (!peripherals.Keys.Contains(ECUID))
                throw new Exception();
            if (!peripherals[ECUID].AddRule(ProgrammingBlockName, ProgrammingBlockSGBDText, Address, Length, offset, aligned, true))
                throw new Exception();
        }

        public void ReserveBitsStrict(string ECUID, string ProgrammingBlockName, string ProgrammingBlockSGBDText, uint Address, uint Length, uint offset)
        {
            if (!peripherals.Keys.Contains(ECUID))
                throw new Exception();
            if (!peripherals[ECUID].AddRule(ProgrammingBlockName, ProgrammingBlockSGBDText, Address, Length, offset, true, true))
                throw new Exception();
        }

        /// <summary>
        /// Here ECUID is matched against page keys in every peripheral, not against peripheral IDs,
        /// and rules from all matching pages merge into one inclusive span. Example: rules at 0x100
        /// with length 0x20 and at 0x200 with length 0x10 give Min 0x100 and Max 0x20F, so the
        /// start is 0x100 and the length is 0x110.
        /// </summary>
        public void GetBitRange(string ECUID, out uint FlashStartAddress, out uint FlashLength)
        {
            uint MinAddress;
            uint MaxAddress;
            FlashStartAddress = 0;
            FlashLength = 0;
            // Starting Min at the top and Max at zero lets the first real rule replace both; if no
            // rule does, Max stays below Min.
            MinAddress = UInt32.MaxValue;
            MaxAddress = 0;
            foreach (var ECU in peripherals.Values)
            {
                if (ECU.Pages().ContainsKey(ECUID))
                {
                    var PB = ECU.Pages()[ECUID];
                    foreach (var BLen in PB.rules.Values)
                    {
                        // Length is unsigned, so this skips only zero-length rules, whose end
                        // would otherwise fall one below their start.
                        if (BLen.Length <= 0) continue;
                        if (BLen.Start < MinAddress)
                        {
                            MinAddress = BLen.Start;
                        }
                        if (BLen.Start + BLen.Length - 1 > MaxAddress)
                        {
                            MaxAddress = BLen.Start + BLen.Length - 1;
                        }
                    }
                }
            }
            // Reached when no page has that key or all of its rules have zero length.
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
        /// Returns only the length from GetBitRange and passes on its exception when there are no
        /// non-empty rules.
        /// </summary>
        public uint GetBitWidth(string ECUID)
        {
            uint Laenge = 0;
            uint Startaddr = 0;
            GetBitRange(ECUID, out Startaddr, out Laenge);
            return Laenge;
        }

        /// <summary>
        /// First pass only decides withSources: true as soon as any page in any peripheral has a
        /// non-empty Source.
        /// </summary>
        public string[] CollectFieldNames(ref bool withSources, ref uint[] includedIndexes)
        {
            var hasSource = false;
            foreach (var ECU in peripherals.Values)
            {
                foreach (var PB2 in ECU.Pages().Values.ToArray())
                {
                    if (!string.IsNullOrEmpty(PB2.Source))
                    {
                        hasSource = true;
                        break;
                    }
                }
                if (hasSource) break;
            }
            var FBlockNames = new List<string>();
            var FBlockOffsets = new List<uint>();
            uint index;
            index = 0;
            // Both passes walk peripherals and pages in the dictionaries' enumeration order, which
            // fixes the order of the names and the offsets.
            foreach (var ECU in peripherals.Values)
            {
                foreach (var PB2 in ECU.Pages().Values.ToArray())
                {
                    // Only pages with Listed set are listed; each adds two names, the page name
                    // then its Source or an empty string.
                    if (!PB2.Listed) continue;
                    FBlockNames.Add(PB2.Name);
                    if (string.IsNullOrEmpty(PB2.Source))
                        FBlockNames.Add("");
                    else
                        FBlockNames.Add(PB2.Source);
                    // index counts every listed page, so offsets are indexes among Listed pages,
                    // recorded only for Included ones. Example: Listed pages A, B, C with only B
                    // and C Included give offsets 1 and 2.
                    if (PB2.Included)
                    {
                        FBlockOffsets.Add(index);
                    }
                    index++;
                }
            }
            withSources = hasSource;
            includedIndexes = FBlockOffsets.ToArray();
            // Names come in pairs, so an offset i in includedIndexes points at the page name at
            // 2*i and its source at 2*i+1 of the returned array.
            return FBlockNames.ToArray();
        }

        public void SetDefaultFlags(bool listed, bool included)
        {
            // Included is only allowed together with Listed; the same rule is enforced in
            // SetRegisterFlags and MarkNamesUsed.
            if (!listed && included) throw new Exception();
            // Overwrites both flags on every page of every peripheral.
            foreach (var ECU2 in peripherals.Values)
            {
                uint cnt;
                cnt = 0;
                // Loops by index and reads the key from a fresh array on each pass, so the entry
                // written back below is not stored while Pages() is being enumerated.
                for (; cnt < ECU2.Pages().Count; cnt++)
                {
                    string pbname;
                    pbname = ECU2.Pages().ToArray()[cnt].Key;
                    EntryLib.PageCache.Entry PB;
                    PB = ECU2.Pages()[pbname];
                    PB.Listed = listed;
                    PB.Included = included;
                    // PB is read as a copy and stored back; if Entry is a value type, changing PB
                    // alone would leave the cache unchanged.
                    ECU2.Pages()[pbname] = PB;
                }
            }
        }

        public void SetRegisterFlags(string ID, bool listed, bool included)
        {
            var ok = false;
            if (!listed && included) throw new Exception();
            // ID is a page key here; every peripheral holding a page with that key is updated, and
            // only a key found in none of them throws.
            foreach (var ECU in peripherals.Values)
            {
                if (ECU.Pages().ContainsKey(ID))
                {
                    var PB = ECU.Pages()[ID];
                    PB.Listed = listed;
                    PB.Included = included;
                    ECU.Pages()[ID] = PB;
                    ok = true;
                }
            }
            if (!ok) throw new Exception();

        }

        /// <summary>
        /// Changes Limit on the named rule of the named page in every peripheral that has both; a
        /// page lacking the rule is skipped, and the method throws only when no peripheral has the
        /// pair.
        /// </summary>
        public void SetFieldValue(string ECUOptionID, string ProgrammingBlockName, uint newValue)
        {
            var ok = false;
            foreach (var ECU in peripherals.Values)
            {
                if (ECU.Pages().ContainsKey(ECUOptionID))
                {
                    var PB = ECU.Pages()[ECUOptionID];
                    if (PB.rules.ContainsKey(ProgrammingBlockName))
                    {
                        var BP = PB.rules[ProgrammingBlockName];
                        BP.Limit = newValue;
                        // The changed copy of the rule is stored back under the same name, as the
                        // page entries are in the flag setters.
                        PB.rules[ProgrammingBlockName] = BP;
                        ok = true;
                    }
                }
            }
            if (!ok) throw new Exception();

        }

        /// <summary>
        /// Uses the same lookup and failure rule as SetFieldValue, but sets Enabled.
        /// </summary>
        public void SetFieldFlag(string ECUOptionID, string ProgrammingBlockName, bool enabled)
        {
            var ok = false;
            foreach (var ECU in peripherals.Values)
            {
                if (ECU.Pages().ContainsKey(ECUOptionID))
                {
                    var PB = ECU.Pages()[ECUOptionID];
                    if (PB.rules.ContainsKey(ProgrammingBlockName))
                    {
                        var BP = PB.rules[ProgrammingBlockName];
                        BP.Enabled = enabled;
                        PB.rules[ProgrammingBlockName] = BP;
                        ok = true;
                    }
                }
            }
            if (!ok) throw new Exception();
        }

        /// <summary>
        /// Sets Included on every page by whether its key is in CodeBlocks, clearing it for the
        /// rest; throws if a named page is not Listed, possibly after earlier pages were already
        /// changed.
        /// </summary>
        public void MarkNamesUsed(string[] CodeBlocks)
        {
            foreach (var ECU in peripherals.Values)
            {
                for (int cnt = 0; cnt < ECU.Pages().Count; cnt++)
                {
                    string key;
                    key = ECU.Pages().Keys.ToArray()[cnt];
                    EntryLib.PageCache.Entry PB;
                    PB = ECU.Pages()[key];
                    // Names in CodeBlocks that match no page are ignored; a match needs the exact
                    // page key.
                    var chosen = CodeBlocks.Contains(key);
                    if (chosen && !PB.Listed) throw new Exception();
                    PB.Included = chosen;
                    ECU.Pages()[key] = PB;
                }
            }
        }

        public void GetRegisterFields(string ID, string path, out RangeAllocation.RangeAllocator ranges, out List<EntryLib.PageCache.Entry> blocks)
        {
            // ID is a peripheral ID again; an unknown ID is not an error, and the caller gets an
            // empty RangeAllocator and an empty list.
            if (peripherals.Keys.Contains(ID))
            {
                peripherals[ID].CollectPages(path, out ranges, out blocks);
                return;
            }
            ranges = new RangeAllocation.RangeAllocator();
            blocks = new List<EntryLib.PageCache.Entry>();
        }

        /// <summary>
        /// Keyed by peripheral ID; page keys sit one level down and may repeat across peripherals,
        /// which is why the page-keyed methods scan all values.
        /// </summary>
        private Dictionary<string, EntryLib.PageCache> peripherals;
    }
}
