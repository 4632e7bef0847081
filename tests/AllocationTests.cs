using System;
using System.Collections.Generic;
using System.Linq;
using EntryLib;
using RangeAllocation;
using Xunit;
using static RallaRix.Tests.HelperTests;
using static StringTable.StringTable;
using T = RallaRix.ECUHelper.ECUType;

namespace RallaRix.Tests
{
    /// <summary>
    /// The rules the sequences rest on: how ranges merge, which pages and rules are collected, which
    /// page a file's size picks, and which sizes are refused.
    /// </summary>
    public class AllocationTests
    {
        /// <summary>
        /// Projects each segment to a value tuple so Assert.Equal compares segments field by field.
        /// </summary>
        private static IEnumerable<(uint, uint, uint, bool)> Segments(RangeAllocator ranges)
        {
            return ranges.segments.Select(s => (s.Start, s.Length, s.Offset, s.IsMarked));
        }

        [Fact]
        public void RangesWithTheSameShiftMergeWhenTheyOverlapAndStaySeparateWhenTheyOnlyTouch()
        {
            RangeAllocator ranges = new RangeAllocator();
            // All four ranges have the same shift, offset − start = −0xF0. 0x180 overlaps the
            // first range and merges into 0x100..0x27F (length 0x180). 0x120 lies inside it. 0x280
            // only touches its end, so it stays a separate segment.
            ranges.AllocateRange(0x100, 0x100, 0x10, false);
            ranges.AllocateRange(0x180, 0x100, 0x90, false);
            ranges.AllocateRange(0x120, 0x20, 0x30, false);
            ranges.AllocateRange(0x280, 0x10, 0x190, false);
            Assert.Equal(new[] { (0x100u, 0x180u, 0x10u, false), (0x280u, 0x10u, 0x190u, false) }, Segments(ranges));
            // 0x270..0x28F overlaps both segments with the same shift, so they become one segment
            // 0x100..0x28F, length 0x190.
            ranges.AllocateRange(0x270, 0x20, 0x180, false);
            Assert.Equal(new[] { (0x100u, 0x190u, 0x10u, false) }, Segments(ranges));
        }

        [Fact]
        public void AnOverlapWithAnotherShiftThrowsAndChangesNothing()
        {
            RangeAllocator ranges = new RangeAllocator();
            ranges.AllocateRange(0x100, 0x100, 0x10, false);
            // The shift here is 0x10 − 0x1F0, not −0xF0, and the range overlaps 0x1F0..0x1FF, so
            // the call throws and leaves the segment list as it was.
            Assert.Throws<Exception>(() => ranges.AllocateRange(0x1F0, 0x20, 0x10, false));
            Assert.Equal(new[] { (0x100u, 0x100u, 0x10u, false) }, Segments(ranges));
        }

        [Fact]
        public void ACoveredRangeWithAnotherMarkThrowsWhileAPartialOverlapIsKeptBeside()
        {
            RangeAllocator ranges = new RangeAllocator();
            ranges.AllocateRange(0x100, 0x100, 0, false);
            // The shift is the same (−0x100) but the range is marked. A range lying wholly inside
            // an unmarked segment throws.
            Assert.Throws<Exception>(() => ranges.AllocateRange(0x110, 0x10, 0x10, true));
            // This range lies only partly inside, so it is kept as its own marked segment from
            // 0x1F0, beside the unmarked one.
            ranges.AllocateRange(0x1F0, 0x20, 0xF0, true);
            Assert.Equal(new[] { (0x100u, 0x100u, 0u, false), (0x1F0u, 0x20u, 0xF0u, true) }, Segments(ranges));
        }

        [Fact]
        public void AddRuleRefusesAMissingPageAndARepeatedRule()
        {
            PageCache cache = new PageCache();
            cache.AddPage("A", "", true, true, "");
            Assert.False(cache.AddRule("B", "r", 0x100, 0x10, 0, true, false));
            Assert.True(cache.AddRule("A", "r", 0x100, 0x10, 0x20, true, false));
            // The repeated name is refused and the first rule keeps its values; Limit starts at 0.
            Assert.False(cache.AddRule("A", "r", 0x200, 0x30, 0, true, false));
            PageCache.Rule rule = Assert.Single(cache.Pages()["A"].rules).Value;
            Assert.Equal((0x100u, 0x10u, 0x20u, 0u, true), (rule.Start, rule.Length, rule.Offset, rule.Limit, rule.Enabled));
            Assert.False(cache.Pages().ContainsKey("B"));
        }

        [Fact]
        public void CollectPagesTakesTheEnabledRulesOfIncludedPagesAtOffsetPlusLimit()
        {
            PageCache cache = new PageCache();
            cache.AddPage("A", "a", true, true, "");
            cache.AddPage("B", "b", true, false, "");
            cache.AddRule("A", "on", 0x1000, 0x100, 0x10, true, false);
            cache.AddRule("A", "off", 0x5000, 0x100, 0, true, false);
            cache.AddRule("B", "b", 0x8000, 0x10, 0, true, false);
            Dictionary<string, PageCache.Rule> rules = cache.Pages()["A"].rules;
            PageCache.Rule on = rules["on"];
            on.Limit = 0x200;
            rules["on"] = on;
            PageCache.Rule off = rules["off"];
            off.Enabled = false;
            rules["off"] = off;
            RangeAllocator ranges;
            List<PageCache.Entry> entries;
            cache.CollectPages("file", out ranges, out entries);
            // Only the enabled rule of the included page reaches the ranges, shifted to Offset +
            // Limit = 0x10 + 0x200 = 0x210. Page B, added with the fourth flag false, gives
            // nothing.
            Assert.Equal(new[] { (0x1000u, 0x100u, 0x210u, false) }, Segments(ranges));
            PageCache.Entry entry = Assert.Single(entries);
            // The entry still holds both rules of page A, including the disabled one.
            Assert.Equal(("A", "file", "file", 2), (entry.Name, entry.Key, entry.Target, entry.rules.Count));
        }

        [Fact]
        public void EcuFlashProtocolPicksTheSecondRegisterForAnImageOfItsSize()
        {
            Result r = Build(Connect(T.ME17_9_7_Repair), new byte[0x44000]);
            Assert.True(r.Ok);
            string reg = Lookup(64), erase = L(2300) + reg + L(508), write = L(2334) + reg + L(508);
            // The erase and write runs come in two parts, 4 writes and then 64; 4 + 64 blocks of
            // 4096 make the 0x44000 bytes of the image.
            Assert.Equal(Seq(L(354), L(414) + reg + L(450), (L(414) + reg + L(1960), 2), (erase, 1), (write, 4), (erase, 8), (write, 64), L(1580)), Scripts(Assert.Single(r.Storages)));
        }

        [Fact]
        public void EcuProtocolHelperPicksTheCalibrationForACalibrationFile()
        {
            Result r = Build(Connect(T.M74_orCAN), new byte[0x10000]);
            Assert.True(r.Ok);
            string reg = Lookup(64);
            // A 0x10000 file takes 16 writes of 4096 bytes, and L(22514) comes before the erases.
            Assert.Equal(Seq(L(354), L(414) + reg + L(450), L(414) + reg + L(1960), L(22514), (L(2300) + reg + L(508), 2), (L(2334) + reg + L(508), 16), L(1580)), Scripts(Assert.Single(r.Storages)));
        }

        [Fact]
        public void EcuSequenceProtocolHelperPicksPagesBySizeAndClampsOnlyM74_5Files()
        {
            string reg = Lookup(64), erase = L(2300) + reg + L(508), write = L(2334) + reg + L(508);
            // 104 writes of 4096 make 0x68000 for a program file; a calibration file takes 16
            // writes, that is 0x10000.
            List<string> program = Seq(L(354), L(414) + reg + L(450), (L(414) + reg + L(1960), 2), (erase, 1 + 13), (write, 104), L(1580));
            List<string> calibration = Seq(L(354), L(414) + reg + L(450), L(414) + reg + L(1960), (erase, 1 + 2), (write, 16), L(1580));
            ECUHelper m75 = Connect(T.M75), m74 = Connect(T.M74_5);
            // 0x80001 is one byte over 0x80000. M74_5 accepts it as a program file and shows
            // Lookup(13306) before the usual text, while M75 refuses the same size in the
            // size-check test.
            foreach (var c in new[] { (m75, 0x70000, program), (m75, 0x10000, calibration), (m74, 0x80001, program), (m74, 0x20000, calibration) })
            {
                Result r = Build(c.Item1, new byte[c.Item2]);
                Assert.True(r.Ok);
                Assert.Equal(c.Item1 == m74 ? new[] { Lookup(13306), Lookup(1832) } : new[] { Lookup(1832) }, r.Texts);
                Assert.Equal(c.Item3, Scripts(Assert.Single(r.Storages)));
            }
        }

        [Fact]
        public void EachSizeCheckShowsItsMessageAndAddsNoStorage()
        {
            // Each size lies just outside what ValidSize accepts for that unit: 0x44001 is one
            // byte over 0x44000, and 0xCFFFF is one byte under 0xD0000. For M74_orCAN, 0x70000 is
            // neither 0x80000 nor 0x10000.
            foreach (var c in new[] { (T.ME17_9_71, 0x44001, 1664), (T.M7_9_8, 0xCFFFF, 7386), (T.M7_9_8_Repair, 0xD0001, 7254), (T.EMS3125, 0x200000, 7254), (T.EMS3132, 0x17FFFF, 7254), (T.M74_orCAN, 0x70000, 22290), (T.M75, 0x80001, 13400), (T.M86_OBD_NoProtect, 0x10FFFF, 7254), (T.Delphi_HV240, 0x100001, 7254) })
            {
                Result r = Build(Connect(c.Item1), new byte[c.Item2]);
                Assert.False(r.Ok, c.Item1.ToString());
                Assert.Equal(new[] { Lookup(c.Item3) }, r.Texts);
                Assert.Empty(r.Storages);
            }
        }
    }
}
