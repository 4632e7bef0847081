using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using DeviceType = CarAPILib.DeviceType;
using CarExchangeStorageLib;
using Xunit;
using static StringTable.StringTable;
using T = RallaRix.ECUHelper.ECUType;

namespace RallaRix.Tests
{
    /// <summary>
    /// The sequence builders, driven as the program drives them: created for a unit type, given the
    /// stand-in adapter, connected, then asked for the read or write sequence of a file.
    /// </summary>
    public class HelperTests
    {
        /// <summary>
        /// Ok is what the generator returned, Texts are the dialog texts shown during the build,
        /// and Path is the file handed to it.
        /// </summary>
        internal sealed class Result
        {
            public bool Ok;
            public List<IExchangeStorage> Storages = new List<IExchangeStorage>();
            public List<string> Texts;
            public string Path;
        }

        internal static ECUHelper Connect(T type)
        {
            ECUHelper helper = RallaRix.CreateHelper(type);
            CarAPIUtilities.CarAPIUtilities api = new CarAPIUtilities.CarAPIUtilities();
            // Each step is asserted, so a unit that fails to open, load or connect fails here
            // rather than inside a build.
            Assert.True(api.OpenDevice(DeviceType.DT_SCANMASTER_CAN, Lookup(16656), ""));
            Assert.True(helper.LoadProtocol(api));
            string error;
            Assert.True(helper.OnECUConnected(out error));
            return helper;
        }

        /// <summary>
        /// Builds the read sequence (data null) or the write sequence of data from a new file,
        /// answering the dialogs; the file is gone afterwards.
        /// </summary>
        internal static Result Build(ECUHelper helper, byte[] data, params DialogResult[] answers)
        {
            // A read still gets a file path, holding an empty file, because the entry events name
            // that path.
            Result result = new Result { Path = Ui.TempFile(data ?? new byte[0]) };
            try
            {
                Ui.Run(() =>
                {
                    // When no answers are given, every dialog is answered OK.
                    using (Ui.Dialogs dialogs = Ui.Answer(answers.Length > 0 ? answers : new[] { DialogResult.OK }))
                    {
                        result.Ok = data == null
                            ? helper.GenerateReadSequence(ref result.Storages, result.Path)
                            : helper.GenerateWriteSequence(ref result.Storages, data, result.Path);
                        result.Texts = dialogs.Texts;
                    }
                });
            }
            finally
            {
                // Deletes the whole containing folder recursively, so Ui.TempFile must give each
                // file a folder of its own. This also runs when the build throws.
                Directory.Delete(System.IO.Path.GetDirectoryName(result.Path), true);
            }
            return result;
        }

        internal static byte[] Bytes(int length, int seed = 1)
        {
            byte[] data = new byte[length];
            // The data is not constant, so a frame taken from the wrong file offset fails to match
            // Hex(data, ...). The fixed seed keeps such failures repeatable.
            new Random(seed).NextBytes(data);
            return data;
        }

        internal static List<XElement> Items(IExchangeStorage storage)
        {
            // Leaves out the storage's own ScriptEvent children, such as AddPhase, so item indexes
            // count exchange items only.
            return XElement.Parse(((IXMLDOMNode)storage.ToXML()).xml).Elements().Where(e => e.Name != "ScriptEvent").ToList();
        }

        /// <summary>"sid data" of an item's request or response, null when it has none.</summary>
        internal static string Packet(XElement item, string kind = "Request")
        {
            // Takes the first match anywhere below the item. An empty data attribute still leaves
            // a trailing space, as in "7D ".
            XElement packet = item.Descendants(kind).FirstOrDefault();
            return packet == null ? null : packet.Attribute("sid").Value + " " + packet.Attribute("data").Value;
        }

        internal static string Event(XElement item, int id)
        {
            // Gives null when the item has no such event; SingleOrDefault throws when it has two.
            return item.Elements("ScriptEvent").Where(e => e.Attribute("name").Value == Lookup(id)).Select(e => e.Value).SingleOrDefault();
        }

        /// <summary>The script text (event Lookup(4840)) of every item.</summary>
        internal static List<string> Scripts(IExchangeStorage storage)
        {
            return Items(storage).Select(i => Event(i, 4840)).ToList();
        }

        /// <summary>Request SIDs of the items, runs written as "36*137", "-" for no request.</summary>
        internal static string Sids(IExchangeStorage storage)
        {
            List<string> runs = new List<string>();
            string last = null;
            int count = 0;
            // The null appended at the end flushes the last run. Real items never give null,
            // because a missing request becomes "-". For example, 36,36,37 gives "36*2,37", and an
            // empty storage gives "".
            foreach (string sid in Items(storage).Select(i => (Packet(i) ?? "-").Split(' ')[0]).Concat(new string[] { null }))
            {
                if (sid == last)
                {
                    count++;
                    continue;
                }
                // On the first pass last is null, so this only starts a run.
                if (last != null)
                {
                    runs.Add(count > 1 ? last + "*" + count : last);
                }
                last = sid;
                count = 1;
            }
            return string.Join(",", runs);
        }

        /// <summary>Strings and (string, count) runs, flattened.</summary>
        internal static List<string> Seq(params object[] parts)
        {
            List<string> list = new List<string>();
            foreach (object part in parts)
            {
                // Only (string, int) tuples are expanded; any other part that is not a string
                // throws on the cast. Seq("a", ("b", 2)) gives a, b, b, and a count of 0 adds
                // nothing.
                if (part is ValueTuple<string, int>)
                {
                    ValueTuple<string, int> run = (ValueTuple<string, int>)part;
                    list.AddRange(Enumerable.Repeat(run.Item1, run.Item2));
                }
                else
                {
                    list.Add((string)part);
                }
            }
            return list;
        }

        internal static string L(params int[] ids)
        {
            // L(1, 2) is Lookup(1) + Lookup(2), joined with nothing between.
            return string.Concat(ids.Select(Lookup));
        }

        internal static string Hex(IEnumerable<byte> bytes)
        {
            // Gives uppercase pairs without separators, the form packet data takes: { 0x0A, 0xFF }
            // gives "0AFF".
            return BitConverter.ToString(bytes.ToArray()).Replace("-", "");
        }

        internal static string Hex(byte[] data, int offset, int length)
        {
            // Skip and Take stop at the end of the array, so a slice that runs past it comes back
            // shorter instead of failing.
            return Hex(data.Skip(offset).Take(length));
        }

        /// <summary>Reflected CRC, computed bit by bit (CRC-32: 0xEDB88320, ~0, ~0; X-25: 0x8408, 0xFFFF, 0xFFFF).</summary>
        internal static uint Crc(IEnumerable<byte> data, uint poly, uint init, uint xorOut)
        {
            uint crc = init;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    // Shifts LSB first. The standard check value over "123456789" is CBF43926 with
                    // the CRC-32 settings and 906E with the X-25 settings.
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ poly : crc >> 1;
                }
            }
            return crc ^ xorOut;
        }

        internal static string Crc32(byte[] data, int offset, int length)
        {
            // Eight uppercase digits, the form the CRC takes at the end of a 31 01 request.
            return Crc(data.Skip(offset).Take(length), 0xEDB88320, 0xFFFFFFFF, 0xFFFFFFFF).ToString("X8");
        }

        /// <summary>The entry event of a page with the given number of rules.</summary>
        internal static string Entry(int ruleId, int rules, string register, string path)
        {
            // The rule text is repeated once per rule, so Entry(976, 2, ...) names two rules.
            return Lookup(598) + string.Concat(Enumerable.Repeat(Lookup(ruleId), rules)) + Lookup(414) + register + Lookup(1182) + path + Lookup(1526);
        }

        [Fact]
        public void EcuWriteProtocolWritesTheThreeVazRegionsWithEraseTransferAndCrcCheck()
        {
            byte[] data = Bytes(0x100000);
            Result r = Build(Connect(T.ME17_9_7_VAZ), data);
            Assert.True(r.Ok);
            IExchangeStorage storage = Assert.Single(r.Storages);
            // 0x8000 bytes in frames of 240 need 137 frames: 136 × 240 = 32640, then a last frame
            // of 128. 0xC0000 needs 3277 frames and 0x20000 needs 547.
            Assert.Equal("31,33,34,36*137,37,31*2,33,34,36*3277,37,31*2,33,34,36*547,37,31", Sids(storage));
            List<XElement> items = Items(storage);
            // An erase request is 02, then the start, then the inclusive end. 000000..007FFF is
            // the same 0x8000 bytes the first CRC covers. The regions go 0x0, 0x40000, 0x20000,
            // which is not address order.
            Assert.Equal(new[] { "02000000007FFF", "020400000FFFFF", "0202000003FFFF" }, items.Select(i => Packet(i)).Where(p => p.StartsWith("31 02")).Select(p => p.Substring(3)));
            Assert.Equal(L(6930) + "15000" + L(5546), Event(items[0], 4840));
            Assert.Equal(Lookup(12438), Event(items[0], 4492));
            Assert.Equal("71 02", Packet(items[0], "Response"));
            Assert.Equal(Lookup(12472), Event(items[1], 4574));
            // The last eight hex digits carry the length: 0x8000 here and 0xC0000 at items[144].
            Assert.Equal("34 00000000008000", Packet(items[2]));
            Assert.Equal("36 " + Hex(data, 0, 240), Packet(items[3]));
            // items[3..139] are the 137 transfers, so items[139] is the 128-byte tail at 0x7F80.
            // items[140] is the 0x37 and items[141] the check.
            Assert.Equal("36 " + Hex(data, 0x7F80, 128), Packet(items[139]));
            Assert.Equal("31 01000000007FFF" + Crc32(data, 0, 0x8000), Packet(items[141]));
            Assert.Equal(L(6930) + "15000" + L(5546), Event(items[141], 4840));
            Assert.Equal("34 040000000C0000", Packet(items[144]));
            Assert.Equal("36 " + Hex(data, 0x40000, 240), Packet(items[145]));
            // The first region takes 142 items. The second check lands at 3423 after its erase,
            // 33, 34, 3277 transfers and 37.
            Assert.Equal("31 010400000FFFFF" + Crc32(data, 0x40000, 0xC0000), Packet(items[3423]));
            Assert.Equal("31 0102000003FFFF" + Crc32(data, 0x20000, 0x20000), Packet(items.Last()));
        }

        [Fact]
        public void EcuWriteProtocolUazVariantsChangeRegionOrderResultRequestsAndStorages()
        {
            byte[] data = Bytes(0x100000);
            Result e3 = Build(Connect(T.ME17_9_7_UAZ_ME_E3), data);
            Assert.True(e3.Ok);
            IExchangeStorage storage = Assert.Single(e3.Storages);
            // 0xB000 bytes take 188 frames of 240: 187 full frames, then 176 bytes.
            Assert.Equal("31,33,34,36*188,37,31,33,31,33,34,36*3277,37,31,33,31,33,34,36*137,37,31,33,31,33,34,36*547,37,31,33", Sids(storage));
            List<string> requests = Items(storage).Select(i => Packet(i)).ToList();
            Assert.Equal("31 02008000013FFF", requests[0]);
            Assert.Equal("34 0080000000B000", requests[2]);
            // The erase covers 008000..013FFF (0xC000 bytes), but only 0xB000 bytes,
            // 008000..012FFF, are written and checked. Items 3..190 are the transfers and 191 is
            // the 0x37.
            Assert.Equal("31 01008000012FFF" + Crc32(data, 0x8000, 0xB000), requests[192]);
            Assert.Equal(Lookup(12472), Event(Items(storage)[193], 4574));

            Result e4 = Build(Connect(T.ME17_9_7_UAZ_M_ME_E4), data);
            Assert.True(e4.Ok);
            // E4 puts each region in a storage of its own; 0xC000 bytes take 205 frames of 240
            // here.
            Assert.Equal(new[] { "31,33,34,36*205,37,31", "31,33,34,36*137,37,31", "31,33,34,36*3277,37,31", "31,33,34,36*547,37,31" }, e4.Storages.Select(Sids));
            XElement verify = Items(e4.Storages[0]).Last();
            Assert.Equal("31 01008000013FFF" + Crc32(data, 0x8000, 0xC000), Packet(verify));
            Assert.Equal(L(6930) + "3000" + L(5546), Event(verify, 4840));
        }

        [Fact]
        public void EcuFlashProtocolReadsTheTickedRegistersInBlocksOf4096()
        {
            Result r = Build(Connect(T.ME17_9_7_Repair), null);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Lookup(222) }, r.Texts);
            string reg = Lookup(64);
            // 376 blocks of 4096 make 1540096 bytes, the image size of the ME17_9_71 write. 4 + 64
            // blocks make 0x44000. The two pages hold one rule and two rules.
            Assert.Equal(Seq(L(354), L(414) + reg + L(450), (L(476) + reg + L(508), 376 + 4 + 64), Entry(976, 1, reg, r.Path), Entry(976, 2, reg, r.Path), L(1580)), Scripts(Assert.Single(r.Storages)));
        }

        [Fact]
        public void EcuFlashProtocolWritesTheFirstRegisterWithItsFixedEraseEvents()
        {
            Result r = Build(Connect(T.ME17_9_71), new byte[1540096]);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Lookup(1832) }, r.Texts);
            string reg = Lookup(64);
            // 376 writes of 4096 cover all 1540096 bytes. The five fixed events sit between the
            // register events and the writes.
            Assert.Equal(Seq(L(354), L(414) + reg + L(450), L(414) + reg + L(1960), L(23036), L(2644), L(2782), L(23174), L(23312), (L(2334) + reg + L(508), 376), L(1580)), Scripts(Assert.Single(r.Storages)));
        }

        [Fact]
        public void WriteSequenceHelperErasesThenWritesAndChecksBothRegionsByCrc32()
        {
            byte[] data = Bytes(0xD0000);
            Result r = Build(Connect(T.M7_9_7), data);
            Assert.True(r.Ok);
            IExchangeStorage storage = Assert.Single(r.Storages);
            // One erase covers 000000..0CFFFF, but only 0x0..0x7FFF and 0x18000..0xCFFFF are
            // written. The second region, 0xB8000 bytes, takes 3141 frames.
            Assert.Equal("31,33,34,36*137,37,31,33,34,36*3141,37,31,33", Sids(storage));
            List<XElement> items = Items(storage);
            Assert.Equal("31 020000000CFFFF", Packet(items[0]));
            Assert.Equal(L(6930) + "15000" + L(5546), Event(items[0], 4840));
            Assert.Equal(Lookup(7514), Event(items[1], 4574));
            Assert.Equal("34 00000000008000", Packet(items[2]));
            Assert.Equal("36 " + Hex(data, 0, 240), Packet(items[3]));
            Assert.Equal("36 " + Hex(data, 0x7F80, 128), Packet(items[139]));
            Assert.Equal("31 01000000007FFF" + Crc32(data, 0, 0x8000), Packet(items[141]));
            Assert.Equal("34 018000000B8000", Packet(items[143]));
            Assert.Equal("36 " + Hex(data, 0x18000, 240), Packet(items[144]));
            // The last of the 3141 frames holds 0xB8000 − 3140 × 240 = 64 bytes, starting at
            // 0xCFFC0.
            Assert.Equal("36 " + Hex(data, 0xCFFC0, 64), Packet(items[3284]));
            Assert.Equal("31 010180000CFFFF" + Crc32(data, 0x18000, 0xB8000), Packet(items[3286]));
            Assert.Equal(Lookup(7514), Event(items[3287], 4574));
        }

        [Fact]
        public void EcuWriterWritesOnlyTheA0000RegionWhenTheBootAreaIsErased()
        {
            // Everything is 0xFF except the first and last bytes of 0xA0000..0xBFFFF. No question
            // is shown (Texts is empty) and only that region is sent.
            byte[] data = Enumerable.Repeat((byte)0xFF, 0xD0000).ToArray();
            data[0xA0000] = 0x12;
            data[0xBFFFF] = 0x34;
            Result r = Build(Connect(T.M7_9_8), data);
            Assert.True(r.Ok);
            Assert.Empty(r.Texts);
            IExchangeStorage storage = Assert.Single(r.Storages);
            // 0x20000 bytes in frames of 254 take 517 frames: 516 × 254 = 131064, leaving 8 bytes
            // from 0xBFFF8. Then come the 0x37 and an 11 request at items[520].
            Assert.Equal("31,34,36*517,37,11", Sids(storage));
            List<XElement> items = Items(storage);
            // Every item, whether routine, transfer or 11, uses the ISO 15765 packet type.
            Assert.All(items, i => Assert.Equal("C_PACKET_ISO15765", i.DescendantsAndSelf("Exchange").Single().Attribute("type").Value));
            Assert.Equal("31 0100", Packet(items[0]));
            Assert.Equal("71 01", Packet(items[0], "Response"));
            Assert.Equal(L(6930) + "10000" + L(5546), Event(items[0], 4840));
            Assert.Equal("34 0A000000020000", Packet(items[1]));
            Assert.Equal("36 " + Hex(data, 0xA0000, 254), Packet(items[2]));
            Assert.Equal("36 " + Hex(data, 0xBFFF8, 8), Packet(items[518]));
            Assert.Equal("11 01", Packet(items[520]));
        }

        [Fact]
        public void EcuWriterWritesAllRegionsWhenTheUserDoesNotKeepTheBootArea()
        {
            // Answering No to the boot-area question writes all four regions, each after its own
            // 31 routine.
            Result r = Build(Connect(T.M7_9_8), new byte[0xD0000], DialogResult.No);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Lookup(6734) }, r.Texts);
            IExchangeStorage storage = Assert.Single(r.Storages);
            // The last region, 0x10000 bytes in frames of 254, takes 259 frames: 258 × 254 =
            // 65532, leaving 4 bytes.
            Assert.Equal("31,34,36*130,37,31,34,36*2194,37,31,34,36*517,37,31,34,36*259,37,11", Sids(storage));
            Assert.Equal(new[] { "31 0000", "31 0001", "31 0100", "31 0002" }, Items(storage).Select(i => Packet(i)).Where(p => p.StartsWith("31")));
        }

        [Fact]
        public void EcuExchangeProtocolReadsBothRangesOfTheImage()
        {
            Result r = Build(Connect(T.M7_9_8_Repair), null);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Lookup(222) }, r.Texts);
            string reg = Lookup(64);
            // 8 + 184 blocks of 4096 make 0xC0000; both ranges sit in one page with two rules.
            Assert.Equal(Seq(L(354), L(414) + reg + L(450), (L(476) + reg + L(508), 8 + 184), Entry(976, 2, reg, r.Path), L(1580)), Scripts(Assert.Single(r.Storages)));
        }

        [Fact]
        public void EcuExchangeProtocolWritesTheRulesThePreparationStepsThenTheChunks()
        {
            Result r = Build(Connect(T.M7_9_8_Repair), new byte[0xD0000]);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Lookup(1832) }, r.Texts);
            string reg = Lookup(64);
            // Sixteen fixed steps, with text ids spaced 138 apart, run between the register events
            // and the 192 writes.
            List<string> steps = Enumerable.Range(0, 16).Select(i => Lookup(23478 + 138 * i)).ToList();
            Assert.Equal(Seq(new object[] { L(354), L(414) + reg + L(450), (L(414) + reg + L(1960), 2) }.Concat(steps).Concat(new object[] { (L(2334) + reg + L(508), 192), L(1580) }).ToArray()), Scripts(Assert.Single(r.Storages)));
        }

        [Fact]
        public void EcuDataReaderReadsCalibrationAndProgramInChunksOf4096()
        {
            Result r = Build(Connect(T.EMS3120), null);
            Assert.True(r.Ok);
            List<XElement> items = Items(Assert.Single(r.Storages));
            // One opening item, four 21 requests, a pair per chunk (a script-only item, then 35
            // 80), and the closing save item.
            Assert.Equal(1 + 4 + 2 * 356 + 1, items.Count);
            Assert.Equal(L(4868, 4680, 4548, 4750, 4548, 4812, 4894), Event(items[0], 4840));
            Assert.Equal(new[] { "21 F0", "21 F1", "21 FE", "21 FF" }, items.Skip(1).Take(4).Select(i => Packet(i)));
            Assert.Equal(new[] { Lookup(4902), Lookup(5030), Lookup(5158), Lookup(5286) }, items.Skip(1).Take(4).Select(i => Event(i, 4492)));
            for (int i = 5; i < items.Count - 1; i += 2)
            {
                Assert.Null(Packet(items[i]));
                Assert.Equal(L(5414, 4548, 5504, 4548, 5546), Event(items[i], 4840));
                Assert.Equal("35 80", Packet(items[i + 1]));
                Assert.Equal(new[] { Lookup(5552), Lookup(5598), Lookup(5980) }, new[] { 4840, 4492, 4574 }.Select(id => Event(items[i + 1], id)));
            }
            Assert.Equal(L(6500, 4548, 6540, 4548, 6548) + r.Path + Lookup(6558), Event(items.Last(), 4840));
        }

        [Fact]
        public void EcuDataReaderErasesAndWritesTheNonEmptyBlocksWithCrc16FramesThenTheConfiguration()
        {
            byte[] data = new byte[0x200000];
            // Only the 128-byte blocks holding these two bytes are non-zero: 0x40007 lies in the
            // block at 0x40000, and 0x1C085 in the one at 0x1C080. No other block sends a frame.
            data[0x40000 + 7] = 0x5A;
            data[0x1C000 + 0x85] = 0xA5;
            Result r = Build(Connect(T.EMS3120), data);
            Assert.True(r.Ok);
            Assert.Equal(2, r.Storages.Count);
            List<XElement> program = Items(r.Storages[0]);
            List<XElement> calibration = Items(r.Storages[1]);
            Assert.Equal("31,34", Sids(r.Storages[0]));
            Assert.Equal("31 8102", Packet(program[0]));
            Assert.Equal("71 81", Packet(program[0], "Response"));
            Assert.Equal(L(6930) + "45000" + L(5546), Event(program[0], 4840));
            // A frame is a kind byte, a 3-byte address and the length byte 0x80, then the 128 data
            // bytes.
            Assert.Equal("02" + "040000" + "80" + Hex(data, 0x40000, 128), Frame(program[1]));
            Assert.Equal("31,34,31*2,34", Sids(r.Storages[1]));
            Assert.Equal("31 8101", Packet(calibration[0]));
            Assert.Equal("01" + "01C080" + "80" + Hex(data, 0x1C080, 128), Frame(calibration[1]));
            Assert.Equal("31 8200", Packet(calibration[2]));
            Assert.Equal("71 8201", Packet(calibration[2], "Response"));
            Assert.Equal("31 8201", Packet(calibration[3]));
            Assert.Equal(new[] { L(6930) + "10000" + L(5546), Lookup(7024) }, new[] { 4840, 4492 }.Select(id => Event(calibration[3], id)));
            // The closing frame, kind 03 at address 0, carries 0x30 = 48 zero bytes.
            Assert.Equal("03" + "000000" + "30" + Hex(new byte[48]), Frame(calibration[4]));
            Assert.Equal(new[] { Lookup(7074), Lookup(7130), Lookup(7130) }, new[] { 4840, 4492, 4574 }.Select(id => Event(calibration[4], id)));
        }

        /// <summary>A 0x34 frame without its CRC-16/X-25 tail, after checking the tail: the CRC runs over 0x34 and the frame.</summary>
        private static string Frame(XElement item)
        {
            string packet = Packet(item);
            Assert.StartsWith("34 ", packet);
            Assert.Equal("74 02", Packet(item, "Response"));
            // Turns the hex digits after "34 " back into bytes; the last two bytes are the CRC.
            byte[] frame = Enumerable.Range(0, (packet.Length - 3) / 2).Select(i => Convert.ToByte(packet.Substring(3 + 2 * i, 2), 16)).ToArray();
            uint crc = Crc(new byte[] { 0x34 }.Concat(frame.Take(frame.Length - 2)), 0x8408, 0xFFFF, 0xFFFF);
            // The CRC is stored low byte first.
            Assert.Equal(new[] { (byte)crc, (byte)(crc >> 8) }, frame.Skip(frame.Length - 2));
            return Hex(frame.Take(frame.Length - 2));
        }

        [Fact]
        public void EcuDataExporterReadsTheProtectedAreaThroughTheMailboxAndRoutine()
        {
            Result r = Build(Connect(T.EMS3132), null);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Lookup(222) }, r.Texts);
            Assert.Equal(2, r.Storages.Count);
            List<XElement> flash = Items(r.Storages[0]);
            Assert.Equal(new[] { L(354), L(414, 64, 450), L(10396, 64, 10458, 8978, 10532, 9236, 9366) }, flash.Take(3).Select(i => Event(i, 4840)));
            Assert.Equal("23 00000080", Packet(flash[3]));
            // 0x180000 / 0x80 = 12288 reads, one per request, the last at 0x17FF80.
            Assert.Equal(12288, flash.Count(i => Packet(i) != null));
            Assert.Equal("23 17FF8080", Packet(flash[flash.Count - 3]));
            Assert.Equal(L(414, 64, 10726, 4548, 10756, 4548, 10826), Event(flash[3], 4492));
            Assert.Equal(new[] { Entry(7894, 1, Lookup(64), r.Path), L(1580) }, flash.Skip(flash.Count - 2).Select(i => Event(i, 4840)));

            List<XElement> area = Items(r.Storages[1]);
            Assert.Equal(136, area.Count);
            // 0x11 = 17 zero bytes. The later request sends 13 body bytes plus a 4-byte CRC, which
            // is again 17.
            Assert.Equal("3D FFA00011" + Hex(new byte[17]), Packet(area[2]));
            Assert.Equal(L(10396, 7818, 10458, 8978, 10532, 9236, 9366), Event(area[3], 4840));
            byte[] body = { 0xE1, 0, 0, 0x10, 0, 0, 0, 0x50, 0, 0, 0, 0, 0 };
            // This CRC-32 applies no final XOR (xorOut is 0), unlike Crc32.
            Assert.Equal("3D FFA00011" + Hex(body) + Crc(body, 0xEDB88320, 0xFFFFFFFF, 0).ToString("X8"), Packet(area[4]));
            Assert.Equal("38 FFA100", Packet(area[5]));
            // 128 reads of 0x80 from 0xFFC000 cover 0x4000 bytes.
            Assert.Equal(Enumerable.Range(0, 128).Select(i => "23 " + (0xFFC000 + 0x80 * i).ToString("X6") + "80"), area.Skip(6).Take(128).Select(i => Packet(i)));
            Assert.Equal(new[] { Entry(7894, 1, Lookup(7818), r.Path), L(1580) }, area.Skip(134).Select(i => Event(i, 4840)));
        }

        [Fact]
        public void EcuDataExporterWritesTheWholeImageInPiecesOf240()
        {
            byte[] data = Bytes(0x180000);
            Result r = Build(Connect(T.EMS3132), data);
            Assert.True(r.Ok);
            IExchangeStorage storage = Assert.Single(r.Storages);
            // 0x180000 bytes in pieces of 240 take 6554 pieces: 6553 × 240 = 1572720, leaving 144
            // = 0x90.
            Assert.Equal("3D*6554", Sids(storage));
            List<XElement> items = Items(storage);
            // The header is a 3-byte address, then a length byte, F0 = 240.
            Assert.Equal("3D 000000F0" + Hex(data, 0, 240), Packet(items[0]));
            Assert.Equal("7D ", Packet(items[0], "Response"));
            Assert.Equal("3D 17FF7090" + Hex(data, 0x17FF70, 144), Packet(items.Last()));
        }

        [Fact]
        public void EcuProtocolHelperReadsProgramAndCalibration()
        {
            Result r = Build(Connect(T.M74_orCAN), null);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Lookup(222) }, r.Texts);
            string reg = Lookup(64);
            // 112 + 16 blocks of 4096 are 0x70000 and 0x10000, 0x80000 in all.
            Assert.Equal(Seq(L(354), L(414) + reg + L(450), (L(476) + reg + L(508), 112 + 16), Entry(7894, 1, reg, r.Path), Entry(7894, 1, reg, r.Path), L(1580)), Scripts(Assert.Single(r.Storages)));
        }

        [Fact]
        public void EcuProtocolHelperWritesAFullImageInBlocksThenChunks()
        {
            Result r = Build(Connect(T.M74_orCAN), new byte[0x80000]);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Lookup(1832) }, r.Texts);
            string reg = Lookup(64);
            // With the default selection, 112 writes of 4096 cover 0x70000 bytes of the 0x80000
            // image.
            Assert.Equal(Seq(L(354), L(414) + reg + L(450), L(414) + reg + L(1960), L(22514), (L(2300) + reg + L(508), 14), (L(2334) + reg + L(508), 112), L(1580)), Scripts(Assert.Single(r.Storages)));
        }

        [Fact]
        public void ACancelledCheckListBuildsNothingAndSucceeds()
        {
            // Cancel on the check list yields no storage, yet Ok stays true.
            Result r = Build(Connect(T.M74_orCAN), new byte[0x80000], DialogResult.Cancel);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Lookup(1832) }, r.Texts);
            Assert.Empty(r.Storages);
        }

        [Fact]
        public void EcuSequenceProtocolHelperReadsBootProgramAndCalibration()
        {
            Result r = Build(Connect(T.M74_5), null);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Lookup(222) }, r.Texts);
            string reg = Lookup(64);
            // Boot, program and calibration take 8, 104 and 16 blocks, 0x80000 together. Boot and
            // program share one page of two rules.
            Assert.Equal(Seq(L(354), L(414) + reg + L(450), (L(476) + reg + L(508), 8 + 104 + 16), Entry(7894, 2, reg, r.Path), Entry(7894, 1, reg, r.Path), L(1580)), Scripts(Assert.Single(r.Storages)));
        }

        [Fact]
        public void EcuSequenceProtocolHelperRepairWritesBootAndProgramOfAFullImage()
        {
            Result r = Build(Connect(T.M86_Protect_Repair), new byte[0x80000]);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Lookup(1832) }, r.Texts);
            string reg = Lookup(64), erase = L(2300) + reg + L(508), write = L(2334) + reg + L(508);
            // Boot comes first (two erases, 8 writes = 0x8000 bytes), then program (13 erases, 104
            // writes).
            Assert.Equal(Seq(L(354), L(414) + reg + L(450), (L(414) + reg + L(1960), 2), (erase, 1 + 1), (write, 8), (erase, 13), (write, 104), L(1580)), Scripts(Assert.Single(r.Storages)));
        }

        [Fact]
        public void EcuWriteHelperSendsTheThreeRangesFromTheirFileOffsets()
        {
            byte[] data = Bytes(0x110000);
            Result r = Build(Connect(T.M86_NoProtect), data);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Lookup(1832) }, r.Texts);
            IExchangeStorage storage = Assert.Single(r.Storages);
            // The three ranges start at file offsets 0x1200 (0x80 bytes, one frame), 0x10000
            // (0x30000 bytes, 1536 frames of 128) and 0x50000 (0xC0000 bytes, 6144 frames).
            Assert.Equal("34,36,37,34,36*1536,37,34,36*6144,37", Sids(storage));
            List<XElement> items = Items(storage);
            Assert.Equal("34 C0120000000080", Packet(items[0]));
            Assert.Equal("74 0100", Packet(items[0], "Response"));
            Assert.Equal("36 " + Hex(data, 0x1200, 128), Packet(items[1]));
            Assert.Equal("34 C1000000030000", Packet(items[3]));
            Assert.Equal("36 " + Hex(data, 0x10000, 128), Packet(items[4]));
            Assert.Equal("34 C50000000C0000", Packet(items[1541]));
            Assert.Equal("36 " + Hex(data, 0x50000, 128), Packet(items[1542]));
            // 0x50000 + 0xC0000 − 0x80 = 0x10FF80 is the last frame; items[1542..7685] are the
            // 6144 transfers.
            Assert.Equal("36 " + Hex(data, 0x10FF80, 128), Packet(items[7685]));
        }

        [Fact]
        public void EcuReadHelperReadsFlashAndPageInChunksOf512()
        {
            Result r = Build(Connect(T.Delphi_MR140), null);
            Assert.True(r.Ok);
            // This helper's dialog text is plain text, not a Lookup id.
            Assert.Equal(new[] { "Read ECU Diagnostic Information" }, r.Texts);
            IExchangeStorage storage = Assert.Single(r.Storages);
            Assert.Equal("ReadData\n", XElement.Parse(((IXMLDOMNode)storage.ToXML()).xml).Elements("ScriptEvent").Single(e => e.Attribute("name").Value == "AddPhase").Value);
            string announce = L(8884, 8930, 8978, 9014, 9204, 9236, 9366);
            Func<int, int, IEnumerable<string>> chunks = (start, count) => Enumerable.Range(0, count).Select(i => "AddBlockAddressAndLengthSequenceID" + (start + 512 * i) + "|512|0\n");
            // 2048 chunks of 512 cover 0x100000 bytes of flash, then 8 chunks cover 4096 bytes
            // from 0x100000.
            Assert.Equal(new[] { L(8826), L(414, 450), announce }.Concat(chunks(0, 2048)).Concat(new[] { announce }).Concat(chunks(0x100000, 8))
                .Concat(new[] { Entry(7894, 1, "", r.Path), Entry(7894, 1, "", r.Path), L(1580) }), Scripts(storage));
        }

        [Fact]
        public void EcuReadHelperWritesTheFlashRuleThenTheSegmentInChunksOf512()
        {
            Result r = Build(Connect(T.Delphi_MT05_opdot2), new byte[0x100000]);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Lookup(1832) }, r.Texts);
            // One erase of 1048576 bytes, then 2048 writes of 512 covering the same bytes.
            Assert.Equal(new[] { L(9720), L(414, 450), L(414, 9884), Lookup(2300) + "0|1048576|0\n" }
                .Concat(Enumerable.Range(0, 2048).Select(i => Lookup(2334) + 512 * i + "|512|0\n")).Concat(new[] { L(10058) }), Scripts(Assert.Single(r.Storages)));
        }

        [Fact]
        public void EveryUnitBuildsItsFunctionsFromAValidFileAndRefusesAWrongSize()
        {
            foreach (T type in Enum.GetValues(typeof(T)))
            {
                if (type.ToString().StartsWith("GROUP_"))
                {
                    // Group entries of the enum make no helper.
                    Assert.Null(RallaRix.CreateHelper(type));
                    continue;
                }
                ECUHelper helper = Connect(type);
                Assert.Equal(type, helper.ecuType);
                int size = ValidSize(type);
                foreach (ECUHelper.ECUFunctions function in helper.ecuFunctions.Distinct())
                {
                    Assert.NotEqual(ECUHelper.ECUFunctions.Utilities, function);
                    // Reads get null; every other function gets an 0xFF image of the smallest
                    // valid size.
                    Result valid = Build(helper, function == ECUHelper.ECUFunctions.Read ? null : Enumerable.Repeat((byte)0xFF, size).ToArray());
                    Assert.True(valid.Ok, type + " " + function);
                    Assert.NotEmpty(valid.Storages);
                    Assert.All(valid.Storages, s => Assert.NotEqual(0u, s.count));
                    // The helpers with a size check are refused in AllocationTests; these two have
                    // none and fail on the short file.
                    if (function == ECUHelper.ECUFunctions.Write && (helper is EcuWriteProtocol || helper is global::EcuWriteProtocol.WriteSequenceHelper))
                    {
                        // size − 1 is one byte short of the smallest valid image.
                        Assert.ThrowsAny<ArgumentException>(() => Build(helper, new byte[size - 1]));
                    }
                }
            }
        }

        /// <summary>The smallest image each unit accepts.</summary>
        private static int ValidSize(T type)
        {
            // The explicit cases come before the name prefixes, so ME17_9_7_Repair and ME17_9_71
            // take 0x44000 rather than the ME17 size of 0x100000.
            switch (type)
            {
                case T.ME17_9_7_Repair:
                case T.ME17_9_71:
                    return 0x44000;
                case T.M7_9_7:
                case T.M7_9_8:
                case T.M7_9_8_Repair:
                    return 0xD0000;
                case T.EMS3120:
                    return 0x200000;
                case T.EMS3125:
                    return 0x280000;
                case T.EMS3132:
                    return 0x180000;
                case T.M86_OBD_NoProtect:
                case T.M86_NoProtect:
                    return 0x110000;
            }
            // Every other unit takes 0x10000.
            return type.ToString().StartsWith("ME17") || type.ToString().StartsWith("Delphi") ? 0x100000 : 0x10000;
        }
    }
}
