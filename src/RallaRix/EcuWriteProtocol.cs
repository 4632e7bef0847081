/*
 * Builds, for the selected control-unit type, an ordered list of KWP2000 request and
 * expected-response exchanges that erase, download and verify flash regions from a binary image.
 * Nothing is sent here; the exchanges are only recorded. GenerateWriteSequence picks a per-type
 * routine. That routine appends storage objects to the caller's list and calls WriteBlock once per
 * region. WriteBlock chains EraseMemory, TransferData and VerifyChecksum, and each of these queues
 * exchanges through AddRequest and CreateExchangeData, so the order of calls becomes the order of
 * the stored sequence. Image offsets equal the address minus 2684354560, the base of the window
 * that IsAddressRangeValid accepts.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RallaRix.Properties;
using CarExchangeStorageLib;

namespace RallaRix
{
    internal partial class EcuWriteProtocol : ECUHelper
    {
        /// <summary>
        /// Builds a new array on every read, naming Write as the only function offered.
        /// </summary>
        public override ECUHelper.ECUFunctions[] ecuFunctions
        {
            get
            {
                return new ECUHelper.ECUFunctions[] { ECUHelper.ECUFunctions.Write };
            }
        }

        /// <summary>
        /// Returns the embedded resource cast to string; the explicit cast throws if that resource
        /// holds a non-string object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetProtocolData()
        {
            return (string)Resources.OIZHHjJWt();
        }

        /// <summary>
        /// Chooses the region layout by ecuType and reports whether every queued step was built;
        /// adjustments plays no part in the result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> datas, byte[] original, object adjustments)
        {
            bool result = false;
            // A null list yields false before any storage is added.
            if (datas == null)
            {
                return false;
            }
            // An ecuType not listed here matches no case, so result stays false and datas is left
            // untouched.
            switch (ecuType)
            {
                case ECUHelper.ECUType.ME17_9_7_UAZ_ME_E3:
                    result = WriteUaz_ME_E3(ref datas, original);
                    break;
                case ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4:
                    result = WriteUaz_M_ME_E4(ref datas, original);
                    break;
                case ECUHelper.ECUType.ME17_9_7_VAZ:
                    result = WriteVaz(ref datas, original);
                    break;
                case ECUHelper.ECUType.ME17_9_7_UAZ_M_E3:
                    result = WriteUaz_M_E3(ref datas, original);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Queues three regions into one shared storage, in this order: 32768 bytes at image offset
        /// 0, 786432 bytes at offset 262144, then 131072 bytes at offset 131072. Each WriteBlock
        /// runs only if the previous one succeeded. On failure the storage stays in the list,
        /// holding whatever was queued before the failing block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool WriteVaz(ref List<IExchangeStorage> storages, byte[] data)
        {
            storages.Add(new CoExchangeStorageClass());
            // All three regions go into the storage just added.
            IExchangeStorage storage = storages[storages.Count - 1];
            if (WriteBlock(storage, data, 2684354560u, 2684387327u, 2684387327u, data, 0u, 240u, true, false, 15000.0, 15000.0))
            {
                if (WriteBlock(storage, data, 2684616704u, 2685403135u, 2685403135u, data, 262144u, 240u, true, false, 15000.0, 15000.0))
                {
                    if (WriteBlock(storage, data, 2684485632u, 2684616703u, 2684616703u, data, 131072u, 240u, true, false, 15000.0, 15000.0))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same regions, offsets, flags and order as WriteVaz, so both types produce
        /// identical sequences.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool WriteUaz_M_E3(ref List<IExchangeStorage> storages, byte[] data)
        {
            storages.Add(new CoExchangeStorageClass());
            IExchangeStorage storage = storages[storages.Count - 1];
            if (WriteBlock(storage, data, 2684354560u, 2684387327u, 2684387327u, data, 0u, 240u, true, false, 15000.0, 15000.0))
            {
                if (WriteBlock(storage, data, 2684616704u, 2685403135u, 2685403135u, data, 262144u, 240u, true, false, 15000.0, 15000.0))
                {
                    if (WriteBlock(storage, data, 2684485632u, 2684616703u, 2684616703u, data, 131072u, 240u, true, false, 15000.0, 15000.0))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Four regions in one storage. verifyOption is true, so each verification also queues a
        /// routine-result request.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool WriteUaz_ME_E3(ref List<IExchangeStorage> storages, byte[] data)
        {
            storages.Add(new CoExchangeStorageClass());
            IExchangeStorage storage = storages[storages.Count - 1];
            // Erases 49152 bytes (2684387328 to 2684436479) but writes and checks only 45056 (up
            // to 2684432383), leaving the last 4096 erased bytes unwritten.
            if (WriteBlock(storage, data, 2684387328u, 2684436479u, 2684432383u, data, 32768u, 240u, true, true, 15000.0, 15000.0))
            {
                if (WriteBlock(storage, data, 2684616704u, 2685403135u, 2685403135u, data, 262144u, 240u, true, true, 15000.0, 15000.0))
                {
                    if (WriteBlock(storage, data, 2684354560u, 2684387327u, 2684387327u, data, 0u, 240u, true, true, 15000.0, 15000.0))
                    {
                        if (WriteBlock(storage, data, 2684485632u, 2684616703u, 2684616703u, data, 131072u, 240u, true, true, 15000.0, 15000.0))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Each region gets its own storage, added just before use. Verification here uses a 3000
        /// timeout instead of 15000.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool WriteUaz_M_ME_E4(ref List<IExchangeStorage> storages, byte[] data)
        {
            // Adding a storage before each block means that, when a later block fails, the list
            // still holds one storage per region attempted so far.
            storages.Add(new CoExchangeStorageClass());
            if (WriteBlock(storages[storages.Count - 1], data, 2684387328u, 2684436479u, 2684436479u, data, 32768u, 240u, true, false, 15000.0, 3000.0))
            {
                storages.Add(new CoExchangeStorageClass());
                if (WriteBlock(storages[storages.Count - 1], data, 2684354560u, 2684387327u, 2684387327u, data, 0u, 240u, true, false, 15000.0, 3000.0))
                {
                    storages.Add(new CoExchangeStorageClass());
                    if (WriteBlock(storages[storages.Count - 1], data, 2684616704u, 2685403135u, 2685403135u, data, 262144u, 240u, true, false, 15000.0, 3000.0))
                    {
                        storages.Add(new CoExchangeStorageClass());
                        if (WriteBlock(storages[storages.Count - 1], data, 2684485632u, 2684616703u, 2684616703u, data, 131072u, 240u, true, false, 15000.0, 3000.0))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Erases up to eraseEndAddress, then transfers and verifies only up to writeEndAddress.
        /// The two ends differ only in WriteUaz_ME_E3. Erase failure stops the chain before any
        /// transfer is queued.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool WriteBlock(IExchangeStorage storage, byte[] data, uint startAddress, uint eraseEndAddress, uint writeEndAddress, byte[] initialData, uint dataOffset, uint blockSize, bool verify, bool verifyOption, double eraseTimeout, double verifyTimeout)
        {
            if (EraseMemory(storage, startAddress, eraseEndAddress, eraseTimeout))
            {
                if (TransferData(storage, startAddress, writeEndAddress, data, dataOffset, blockSize))
                {
                    if (!verify)
                    {
                        return true;
                    }
                    return VerifyChecksum(storage, startAddress, writeEndAddress, data, dataOffset, verifyOption, verifyTimeout);
                }
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool EraseMemory(IExchangeStorage storage, uint startAddress, uint endAddress, double timeout)
        {
            // Rejects ranges outside the window or with start past end, before anything is added
            // to storage.
            if (!IsAddressRangeValid(startAddress, endAddress))
            {
                return false;
            }
            // Service 49 with routine 2, followed by the start and end addresses as three bytes
            // each (GetByte indices 2, 1, 0). The expected reply carries only the routine number.
            if (!AddRequest(storage, 49, new byte[7]
            {
                2,
                GetByte(startAddress, 2),
                GetByte(startAddress, 1),
                GetByte(startAddress, 0),
                GetByte(endAddress, 2),
                GetByte(endAddress, 1),
                GetByte(endAddress, 0)
            }, new byte[1] { 2 }, true))
            {
                return false;
            }
            // Reads back the item AddRequest just appended. This relies on AddItem putting it last
            // and on scriptable=true having wrapped it as IScriptableExchangeData; otherwise the
            // as cast gives null.
            IScriptableExchangeData item = storage.get_Items(storage.count - 1u) as IScriptableExchangeData;
            item.SetScriptEventByName(StringTable.StringTable.Lookup(4840), string.Concat(StringTable.StringTable.Lookup(6930), timeout, StringTable.StringTable.Lookup(5546)));
            item.SetScriptEventByName(StringTable.StringTable.Lookup(4492), StringTable.StringTable.Lookup(12438));
            // Service 51 asks for the result of routine 2, and the script event attached to it
            // comes from looked-up text.
            if (!AddRequest(storage, 51, new byte[1] { 2 }, new byte[1] { 2 }, true))
            {
                return false;
            }
            item = storage.get_Items(storage.count - 1u) as IScriptableExchangeData;
            item.SetScriptEventByName(StringTable.StringTable.Lookup(4574), StringTable.StringTable.Lookup(12472));
            return true;
        }

        /// <summary>
        /// Queues service 17 with argument 1 and then service 130; neither exchange is scriptable.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ResetEcu(IExchangeStorage storage)
        {
            if (!AddRequest(storage, 17, new byte[1] { 1 }, new byte[1] { 1 }, false))
            {
                return false;
            }
            // A null response makes CreateExchangeData set no Response packet, so no reply is
            // stored for this request.
            if (!AddRequest(storage, 130, new byte[0], null, false))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queues one service 52 header, then the image in chunks of at most blockSize bytes via
        /// service 54, and then service 55.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TransferData(IExchangeStorage storage, uint startAddress, uint endAddress, byte[] data, uint dataOffset, uint blockSize)
        {
            // Inclusive length, e.g. 2684387327 - 2684354560 + 1 = 32768 bytes.
            uint length = endAddress - startAddress + 1u;
            if (!IsAddressRangeValid(startAddress, startAddress + length))
            {
                return false;
            }
            // A zero blockSize would make the chunk loop below never advance, so it is refused.
            if (blockSize == 0)
            {
                return false;
            }
            // Chunks above 254 bytes are refused; every caller passes 240.
            if (254u < blockSize)
            {
                return false;
            }
            // Bytes 0 to 2 hold the start address and bytes 4 to 6 the length. Byte 3 is never
            // assigned and stays 0.
            byte[] request = new byte[7];
            request[0] = GetByte(startAddress, 2);
            request[1] = GetByte(startAddress, 1);
            request[2] = GetByte(startAddress, 0);
            request[4] = GetByte(length, 2);
            request[5] = GetByte(length, 1);
            request[6] = GetByte(length, 0);
            if (!AddRequest(storage, 52, request, new byte[1] { 254 }, false))
            {
                return false;
            }
            // With 32768 bytes and blockSize 240 this loop queues 136 chunks of 240 bytes plus a
            // final 128-byte chunk, 137 requests in all.
            int position = 0;
            while (position < length)
            {
                uint chunkSize = (uint)(length - position);
                if (blockSize < chunkSize)
                {
                    chunkSize = blockSize;
                }
                byte[] chunk = new byte[chunkSize];
                // Reads image bytes at dataOffset + position. If the image is shorter than
                // dataOffset + length, Array.Copy throws instead of returning false.
                System.Array.Copy(data, position + dataOffset, chunk, 0L, chunkSize);
                if (!AddRequest(storage, 54, chunk, new byte[0], false))
                {
                    return false;
                }
                position += (int)chunkSize;
            }
            // Every chunk request expects an empty positive reply, and so does this closing
            // service 55.
            return AddRequest(storage, 55, new byte[0], new byte[0], false);
        }

        /// <summary>
        /// Has the unit check the written range against the CRC-32 of its image bytes (service 49,
        /// routine 1). With verifyOption the routine's result is also requested (service 51); the
        /// check waits up to verifyTimeout.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool VerifyChecksum(IExchangeStorage storage, uint startAddress, uint endAddress, byte[] data, uint dataOffset, bool verifyOption, double verifyTimeout)
        {
            if (!IsAddressRangeValid(startAddress, endAddress))
            {
                return false;
            }
            // The checksum covers the same inclusive length, read from the image at dataOffset,
            // not from device memory.
            uint crc = global::EcuWriteProtocol.WriteSequenceHelper.ComputeCrc32(data, dataOffset, endAddress - startAddress + 1u);
            // Routine 1 request: the start and end addresses as three bytes each, then the
            // checksum as four bytes, most significant first (indices 3 to 0).
            if (!AddRequest(storage, 49, new byte[11]
            {
                1,
                GetByte(startAddress, 2),
                GetByte(startAddress, 1),
                GetByte(startAddress, 0),
                GetByte(endAddress, 2),
                GetByte(endAddress, 1),
                GetByte(endAddress, 0),
                GetByte(crc, 3),
                GetByte(crc, 2),
                GetByte(crc, 1),
                GetByte(crc, 0)
            }, new byte[1] { 1 }, true))
            {
                return false;
            }
            IScriptableExchangeData item = storage.get_Items(storage.count - 1u) as IScriptableExchangeData;
            item.SetScriptEventByName(StringTable.StringTable.Lookup(4840), string.Concat(StringTable.StringTable.Lookup(6930), verifyTimeout, StringTable.StringTable.Lookup(5546)));
            // Without verifyOption, only the start-routine exchange and its timeout event are
            // queued.
            if (!verifyOption)
            {
                return true;
            }
            if (!AddRequest(storage, 51, new byte[1] { 1 }, new byte[1] { 1 }, true))
            {
                return false;
            }
            item = storage.get_Items(storage.count - 1u) as IScriptableExchangeData;
            item.SetScriptEventByName(StringTable.StringTable.Lookup(4574), StringTable.StringTable.Lookup(12472));
            return true;
        }

        /// <summary>
        /// Returns true on every path that finishes, so the callers' false branches after it are
        /// never taken. The scriptable flag decides whether the exchange is wrapped so that script
        /// events can be attached later.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AddRequest(IExchangeStorage storage, byte serviceId, byte[] request, byte[] response, bool scriptable)
        {
            if (scriptable)
            {
                // The wrapper holds the plain exchange, and the wrapper itself is what goes into
                // storage.
                IScriptableExchangeData scriptableData = new CoScriptableExchangeDataClass();
                scriptableData.exchangeData = CreateExchangeData(serviceId, request, response);
                storage.AddItem((IExchangeData)scriptableData);
            }
            else
            {
                storage.AddItem(CreateExchangeData(serviceId, request, response));
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IExchangeData CreateExchangeData(byte serviceId, byte[] request, byte[] response)
        {
            // Packet type is left at its enum default. A null request or response leaves the
            // matching side unset; an empty array still sets it.
            IExchangeData exchangeData = new CoExchangeDataClass();
            CoKWP2000Packet requestPacket = new CoKWP2000PacketClass();
            requestPacket.KWP2000Type = default(KWP2000Packet_PacketType);
            requestPacket.SID = serviceId;
            if (request != null)
            {
                requestPacket.data = request;
                ((IGeneralExchangeData)exchangeData).Request = (IPacket)requestPacket;
            }
            if (response != null)
            {
                // The reply is derived from the request packet, so its service matches serviceId,
                // and its data is then replaced by the expected bytes.
                CoKWP2000Packet responsePacket = (CoKWP2000Packet)requestPacket.CreateEmptyPositiveResponse();
                responsePacket.data = response;
                ((IGeneralExchangeData)exchangeData).Response = (IPacket)responsePacket;
            }
            return exchangeData;
        }

        /// <summary>
        /// Accepts only ranges with start ≤ end inside 2684354560 to 2701131775 inclusive, a window
        /// of 16777216 bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsAddressRangeValid(uint startAddress, uint endAddress)
        {
            if (startAddress <= endAddress && 2684354560u <= startAddress && 2684354560u <= endAddress && startAddress <= 2701131775u && endAddress <= 2701131775u)
            {
                return true;
            }
            // Failures are only traced; callers see nothing but false.
            System.Diagnostics.Trace.WriteLine(StringTable.StringTable.Lookup(7590));
            return false;
        }
    }
}
