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
        public void AddPeripheral(string ID)
        {
            if (peripherals.Keys.Contains(ID))
                throw new Exception();
            peripherals[ID] = new EntryLib.PageCache();
        }

        public bool HasPeripheral(string ECUID)
        {
            return peripherals.ContainsKey(ECUID);
        }

        public void SetRegisterInfo(string ECUID, string ProgrammingBlockName, string ProgrammingBlockSGBDText, bool RAM, bool hashBlock, string dataByteText)
        {
            if (!peripherals.Keys.Contains(ECUID))
                throw new Exception();
            peripherals[ECUID].AddPage(ProgrammingBlockName, ProgrammingBlockSGBDText, RAM, hashBlock, dataByteText);
        }

        /// <summary>
        /// The Reserve methods differ only in the last two AddRule flags; a false return from
        /// AddRule throws.
        /// </summary>
        public void ReserveBits(string ECUID, string ProgrammingBlockName, string ProgrammingBlockSGBDText, uint Address, uint Length, uint Pagesize, bool eepromBlock)
        {
            if (!peripherals.Keys.Contains(ECUID))
                throw new Exception();
            if (!peripherals[ECUID].AddRule(ProgrammingBlockName, ProgrammingBlockSGBDText, Address, Length, Pagesize, eepromBlock, false))
                throw new Exception();
        }

        public void ReserveBitsAligned(string ECUID, string ProgrammingBlockName, string ProgrammingBlockSGBDText, uint Address, uint Length, uint Pagesize)
        {
            if (!peripherals.Keys.Contains(ECUID))
                throw new Exception();
            if (!peripherals[ECUID].AddRule(ProgrammingBlockName, ProgrammingBlockSGBDText, Address, Length, Pagesize, true, false))
                throw new Exception();
        }

        public void ReserveBitsChecked(string ECUID, string ProgrammingBlockName, string ProgrammingBlockSGBDText, uint Address, uint Length, uint Pagesize, bool eepromBlock)
        {
            if (!peripherals.Keys.Contains(ECUID))
                throw new Exception();
            if (!peripherals[ECUID].AddRule(ProgrammingBlockName, ProgrammingBlockSGBDText, Address, Length, Pagesize, eepromBlock, true))
                throw new Exception();
        }

        public void ReserveBitsStrict(string ECUID, string ProgrammingBlockName, string ProgrammingBlockSGBDText, uint Address, uint Length, uint Pagesize)
        {
            if (!peripherals.Keys.Contains(ECUID))
                throw new Exception();
            if (!peripherals[ECUID].AddRule(ProgrammingBlockName, ProgrammingBlockSGBDText, Address, Length, Pagesize, true, true))
                throw new Exception();
        }

        /// <summary>
        /// Scans every peripheral's pages for the key ECUID, not only one peripheral, and spans all
        /// matching rules. Example: rules at 0x1000 len 0x100 and 0x2000 len 0x10 give start
        /// 0x1000, length 0x1010.
        /// </summary>
        public void GetBitRange(string ECUID, out uint FlashStartAddress, out uint FlashLength)
        {
            uint MinAddress;
            uint MaxAddress;
            FlashStartAddress = 0;
            FlashLength = 0;
            MinAddress = UInt32.MaxValue;
            MaxAddress = 0;
            foreach (var ECU in peripherals.Values)
            {
                if (ECU.Pages().ContainsKey(ECUID))
                {
                    var PB = ECU.Pages()[ECUID];
                    foreach (var BLen in PB.rules.Values)
                    {
                        // Zero-length rules are skipped, so they neither widen the range nor cause
                        // underflow in Start + Length - 1.
                        if (BLen.Length <= 0) continue;
                        if (BLen.Start < MinAddress)
                        {
                            MinAddress = BLen.Start;
                        }
                        // Start + Length - 1 is the last byte covered; uint arithmetic wraps if a
                        // rule ends past UInt32.MaxValue.
                        if (BLen.Start + BLen.Length - 1 > MaxAddress)
                        {
                            MaxAddress = BLen.Start + BLen.Length - 1;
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
        public uint GetBitWidth(string ECUID)
        {
            uint Laenge = 0;
            uint Startaddr = 0;
            GetBitRange(ECUID, out Startaddr, out Laenge);
            return Laenge;
        }

        /// <summary>
        /// First pass only decides needBufferconfig: true as soon as any page in any peripheral has
        /// a non-empty Source.
        /// </summary>
        public string[] CollectFieldNames(ref bool needBufferconfig, ref uint[] BlockOffsets)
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
            uint tmpoff;
            tmpoff = 0;
            foreach (var ECU in peripherals.Values)
            {
                foreach (var PB2 in ECU.Pages().Values.ToArray())
                {
                    // Only pages with Hidden set are listed; each adds two names, the page name
                    // then its Source or an empty string.
                    if (!PB2.Hidden) continue;
                    FBlockNames.Add(PB2.Name);
                    if (string.IsNullOrEmpty(PB2.Source))
                        FBlockNames.Add("");
                    else
                        FBlockNames.Add(PB2.Source);
                    // tmpoff counts every listed page, so offsets are indexes among Hidden pages,
                    // recorded only for Included ones. Example: Hidden pages A, B, C with only B
                    // and C Included give offsets 1 and 2.
                    if (PB2.Included)
                    {
                        FBlockOffsets.Add(tmpoff);
                    }
                    tmpoff++;
                }
            }
            needBufferconfig = hasSource;
            BlockOffsets = FBlockOffsets.ToArray();
            return FBlockNames.ToArray();
        }

        public void SetDefaultFlags(bool RAM, bool hashBlock)
        {
            // Included is only allowed together with Hidden; the same rule is enforced in
            // SetRegisterFlags and MarkNamesUsed.
            if (!RAM && hashBlock) throw new Exception();
            foreach (var ECU2 in peripherals.Values)
            {
                uint cnt;
                cnt = 0;
                for (; cnt < ECU2.Pages().Count; cnt++)
                {
                    string pbname;
                    // The entry is read, changed and written back by key, since changes to a
                    // copied entry would not otherwise reach the dictionary.
                    pbname = ECU2.Pages().ToArray()[cnt].Key;
                    EntryLib.PageCache.Entry PB;
                    PB = ECU2.Pages()[pbname];
                    PB.Hidden = RAM;
                    PB.Included = hashBlock;
                    ECU2.Pages()[pbname] = PB;
                }
            }
        }

        /// <summary>
        /// Updates the page with this key in every peripheral that has one; throws only if none has
        /// it.
        /// </summary>
        public void SetRegisterFlags(string ID, bool RAM, bool hashBlock)
        {
            var ok = false;
            if (!RAM && hashBlock) throw new Exception();
            foreach (var ECU in peripherals.Values)
            {
                if (ECU.Pages().ContainsKey(ID))
                {
                    var PB = ECU.Pages()[ID];
                    PB.Hidden = RAM;
                    PB.Included = hashBlock;
                    ECU.Pages()[ID] = PB;
                    ok = true;
                }
            }
            if (!ok) throw new Exception();

        }

        /// <summary>
        /// Throws unless at least one peripheral has both the page and the named rule; all matches
        /// are updated.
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
                        PB.rules[ProgrammingBlockName] = BP;
                        ok = true;
                    }
                }
            }
            if (!ok) throw new Exception();

        }

        public void SetFieldFlag(string ECUOptionID, string ProgrammingBlockName, bool ramSet)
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
                        BP.Enabled = ramSet;
                        PB.rules[ProgrammingBlockName] = BP;
                        ok = true;
                    }
                }
            }
            if (!ok) throw new Exception();
        }

        /// <summary>
        /// Sets Included on every page by whether its key is in CodeBlocks, clearing it for the
        /// rest; throws if a listed page is not Hidden, possibly after earlier pages were already
        /// changed.
        /// </summary>
        public void MarkNamesUsed(string[] CodeBlocks)
        {
            foreach (var ECU in peripherals.Values)
            {
                for (int cnt = 0; cnt < ECU.Pages().Count; cnt++)
                {
                    string key;
                    // Keys are copied to an array each pass because the dictionary is written to
                    // inside the loop.
                    key = ECU.Pages().Keys.ToArray()[cnt];
                    EntryLib.PageCache.Entry PB;
                    PB = ECU.Pages()[key];
                    var checkthis = CodeBlocks.Contains(key);
                    if (checkthis && !PB.Hidden) throw new Exception();
                    PB.Included = checkthis;
                    ECU.Pages()[key] = PB;
                }
            }
        }

        /// <summary>
        /// Unknown ID yields an empty allocator and empty list rather than an exception.
        /// </summary>
        public void GetRegisterFields(string ID, string PBName, out RangeAllocation.RangeAllocator ProgCode, out List<EntryLib.PageCache.Entry> blocks)
        {
            if (peripherals.Keys.Contains(ID))
            {
                peripherals[ID].CollectPages(PBName, out ProgCode, out blocks);
                return;
            }
            ProgCode = new RangeAllocation.RangeAllocator();
            blocks = new List<EntryLib.PageCache.Entry>();
        }

        private Dictionary<string, EntryLib.PageCache> peripherals;
    }
}
