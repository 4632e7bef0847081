/*
 * Builds a KWP2000 flash-write script for an ECU as one new frame of stored exchanges.
 * GenerateWriteSequence adds an erase routine, then a download and a CRC-32 checksum routine for
 * the block 0x0000–0x7FFF, then the same for 0x18000–0xCFFFF. The exchanges are built by one
 * shared KwpExchangeBuilder, and each step first passes its range through IsValidRange. The first
 * failing step ends the sequence with false, and the exchanges already stored stay in the frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;


using CarExchangeStorageLib;
using Kwp2000Exchange;
using RallaRix;


namespace EcuWriteProtocol
{
    class WriteSequenceHelper : ECUHelper
    {
        /// <summary>
        /// Built once with the default packet type, held as object and cast back at every use.
        /// </summary>
        private object m_ExchangeBuilder = new KwpExchangeBuilder(default(KWP2000Packet_PacketType));

        public override ECUFunctions[] ecuFunctions => new ECUFunctions[]{ECUFunctions.Write};

        public override string GetProtocolData()
        {
            return RallaRix.Properties.Resources.FOLDER_CONTAINER_MAIN;
        }

        /// <summary>
        /// Addresses 0x8000–0x17FFF are neither written nor checksummed, but the erase range
        /// 0–0xCFFFF passes the range check because only its endpoints are tested. Each newFlash
        /// offset equals its target address, since infoff matches from for both blocks.
        /// </summary>
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> frames, byte[] newFlash,object fileName)
        {
            IExchangeStorage activeFrame;
            if (frames == null) return false;

            // The whole sequence goes into the single new frame.
            frames.Add(new CoExchangeStorageClass());
            activeFrame = frames[frames.Count - 1];

            if (!AddEraseCommand(activeFrame, 0, 0xCFFFF, 15000)) return false;

            if (!AddWriteDataCommand(activeFrame, 0, 0x7FFF, newFlash, 0, 0xF0)) return false;
            if (!ExecuteChecksum_InternalBlock(activeFrame, 0, 0x7FFF, newFlash, 0)) return false;

            if (!AddWriteDataCommand(activeFrame, 0x18000, 0xCFFFF, newFlash, 0x18000, 0xF0)) return false;
            return ExecuteChecksum_InternalBlock(activeFrame, 0x18000, 0xCFFFF, newFlash, 0x18000);
        }

        /// <summary>
        /// Stores a start-routine request (0x31) with local id 0x02 and the 24-bit start and end
        /// addresses, then a routine-results request (0x33). The timeout is placed between two
        /// looked-up strings in the script event of the 0x31 exchange.
        /// </summary>
        bool AddEraseCommand(IExchangeStorage activeFrame, uint from, uint to, double timeout)
        {
            if (!IsValidRange(from, to)) return false;

            byte[] args = { 0x02, GetByte(from, 2), GetByte(from, 1), GetByte(from, 0),
                              GetByte(to, 2), GetByte(to, 1), GetByte(to, 0) }; // addr from + addr to
            if (!((KwpExchangeBuilder)m_ExchangeBuilder).StoreExchange(activeFrame, 0x31, args, new byte[] { 0x02 }, true)) return false;

            // The builder appends each exchange, so the one just stored is the last item.
            var request = (IScriptableExchangeData)activeFrame.get_Items(activeFrame.count - 1);
            request.SetScriptEventByName(StringTable.StringTable.Lookup(4840), StringTable.StringTable.Lookup(6930) + timeout + StringTable.StringTable.Lookup(5546));

            if (!((KwpExchangeBuilder)m_ExchangeBuilder).StoreExchange(activeFrame, 0x33, new byte[] { 0x02 }, new byte[] { 0x02 }, true)) return false;

            request = (IScriptableExchangeData)activeFrame.get_Items(activeFrame.count - 1);
            request.SetScriptEventByName(StringTable.StringTable.Lookup(4574), StringTable.StringTable.Lookup(7514));
            return true;
        }

        /// <summary>
        /// Stores a request download (0x34), one transfer-data exchange per chunk, and a transfer
        /// exit (0x37).
        /// </summary>
        bool AddWriteDataCommand(IExchangeStorage activeFrame, uint from, uint to,byte[] data,uint infoff,uint blockSize)
        {
            // Computed before validation, but it is only used once the range has passed. For
            // 0–0x7FFF this gives 0x8000 (32768) bytes.
            uint len = to - from + 1;
            if (!IsValidRange(from, to)) return false;
            // A zero block size would never advance the loop.
            if (blockSize == 0 || blockSize > 0xFE) return false;

            byte[] args = {GetByte(from,2),GetByte(from, 1),GetByte(from, 0),
                            0,
                            GetByte(len, 2),GetByte(len, 1),GetByte(len, 0)}; // addr +len
            if (!((KwpExchangeBuilder)m_ExchangeBuilder).StoreExchange(activeFrame, 0x34, args, new byte[] { 0xFE }, false)) return false; // request download

            int offset = 0;
            while (offset < len)
            {
                // With len 32768 and blockSize 0xF0 (240), this gives 136 chunks of 240 bytes and
                // a final one of 128, so 137 transfer-data exchanges in all.
                uint chunk = len - (uint)offset;
                if (chunk > blockSize) chunk = blockSize;

                byte[] block = new byte[chunk];
                // Source bytes start at infoff in data, so data must hold at least infoff + len
                // bytes.
                Array.Copy(data, offset + infoff, block, 0, chunk);
                if (!((KwpExchangeBuilder)m_ExchangeBuilder).StoreExchange(activeFrame, 0x36, block, new byte[0], false)) return false; // transfer data

                offset += (int)chunk;
            }

            return ((KwpExchangeBuilder)m_ExchangeBuilder).StoreExchange(activeFrame, 0x37, new byte[0], new byte[0], false); // transfer exit
        }

        /// <summary>
        /// Sends the block's CRC-32 to routine 0x01 with the address range, then requests that
        /// routine's results. Only the 0x33 request gets a script event.
        /// </summary>
        bool ExecuteChecksum_InternalBlock(IExchangeStorage activeFrame, uint from, uint to, byte[] data, uint infoff)
        {
            if (!IsValidRange(from, to)) return false;

            // The CRC covers the bytes in data, read from infoff, for the length of the address
            // range.
            uint crc = ComputeBlockCrc32(data, infoff, to - from + 1);

            byte[] args = { 0x01, GetByte(from, 2),GetByte(from, 1),GetByte(from, 0),
                              GetByte(to, 2),GetByte(to, 1),GetByte(to, 0),
                              GetByte(crc, 3),GetByte(crc, 2),GetByte(crc, 1),GetByte(crc, 0)}; // addr from + addr to + crc

            if (!((KwpExchangeBuilder)m_ExchangeBuilder).StoreExchange(activeFrame, 0x31, args, new byte[] { 0x01 }, false)) return false;
            if (!((KwpExchangeBuilder)m_ExchangeBuilder).StoreExchange(activeFrame, 0x33, new byte[] { 0x01 }, new byte[] { 0x01 }, true)) return false;

            var request = (IScriptableExchangeData)activeFrame.get_Items(activeFrame.count - 1);
            request.SetScriptEventByName(StringTable.StringTable.Lookup(4574), StringTable.StringTable.Lookup(7514));
            return true;
        }

        /// <summary>
        /// Each endpoint must lie outside 0x8000–0x17FFF, and the range must be ordered and end at
        /// or below 0xCFFFF. A failure is traced and returns false.
        /// </summary>
        bool IsValidRange(uint from, uint to)
        {
            if (from <= to && to <= 0xCFFFF
                && (from < 0x8000 || from >= 0x18000)
                && (to < 0x8000 || to >= 0x18000))
                return true;

            Trace.WriteLine(StringTable.StringTable.Lookup(7590));
            return false;
        }
        
        static uint ComputeBlockCrc32(byte[] data, uint offset, uint len)
        {
            return ComputeCrc32(data, offset, len);
        }
        
        /// <summary>
        /// The standard reflected CRC-32 (polynomial 0xEDB88320, start 0xFFFFFFFF, final
        /// inversion). The 256-entry table is rebuilt on every call.
        /// </summary>
        public static uint ComputeCrc32(object buf, uint offset, uint len)
        {
            uint crc = 0xffffffff,
            i;
            uint[] table = new uint[256];

            // Throws when the buffer is shorter than offset + len.
            if (((Array)buf).Length < offset + len)
                throw new Exception(RallaRix.Properties.Resources.BUILD_PROJECT);

            for (i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 8; k > 0; k--)
                    c = (c & 1) == 1 ? (((c >> 1) ^ 0xEDB88320)) : (c >> 1);
                table[i] = c;
            }

            for (i = 0; i < len; i++)
                crc = (crc >> 8) ^ table[((byte[])buf)[offset + i] ^ (crc & 0xff)];

            return ~crc;
        }
    }
}
