/*
 * Builds, without sending anything, the list of flash-write commands for one ECU type from a
 * firmware image that must cover flash addresses 0 through 0xCFFFF. GenerateWriteSequence checks
 * the ECU type and hands off to noseq_write_core. That method adds one storage entry, then fills
 * it through noseq_write_erase and noseq_write_download for each chosen region, and ends with
 * SetWriteFinished. Every command goes through SendExchangeCommand to the shared
 * IsoTpExchangeBuilder. noseq_write_getErasePattern limits both erase and download to four fixed
 * address ranges.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CarExchangeStorageLib;
using ExchangeDriverLib;

namespace EcuFlashing
{
    internal class EcuWriter : RallaRix.ECUHelper
    {
        /// <summary>
        /// Held as object and cast back to IsoTpExchangeBuilder in SendExchangeCommand; one builder
        /// serves every command this instance stores.
        /// </summary>
        private readonly object exchangeBuilder = new IsoTpExchangeBuilder(default(ISOTPPacket_PacketType), default(ISOTPPacket_TargetAddressType));

        /// <summary>
        /// Reports write as the only function this helper offers.
        /// </summary>
        public override RallaRix.ECUHelper.ECUFunctions[] ecuFunctions
        {
            get
            {
                return new RallaRix.ECUHelper.ECUFunctions[] {RallaRix.ECUHelper.ECUFunctions.Write};
            }
        }

        public override string GetProtocolData()
        {
            return RallaRix.Properties.Resources.m789_licon;
        }

        /// <summary>
        /// Returns false for a null list or for any ecuType other than M7_9_8; otherwise the result
        /// of noseq_write_core, which appends to exchangeStorages.
        /// </summary>
        public override bool GenerateWriteSequence(ref List<CarExchangeStorageLib.IExchangeStorage> exchangeStorages, byte[] data, object fileName)
        {
            if (exchangeStorages == null)
            {
                return (false);
            }

            bool retAll = false;
            switch (base.ecuType)
            {
                case RallaRix.ECUHelper.ECUType.M7_9_8:
                    retAll = noseq_write_core(ref exchangeStorages, data); 

                    break;
                default:
                    return (false);
            }
            return retAll;
        }

        private bool noseq_write_core(ref List<IExchangeStorage> exchangeStorages, byte[] data)
        {
            bool bootAreaUsed = false;
            bool writeAll = false;
            IExchangeStorage exchangeStorage = null;

            if (exchangeStorages == null)
            {
                return (false);
            }

            // The image must be exactly 0xD0000 bytes (851,968), so it can be indexed directly by
            // flash address up to 0xCFFFF; a wrong size shows a message and adds nothing to the
            // list.
            if (data.Length != 0xD0000)
            {
                MessageBox.Show(StringTable.StringTable.Lookup(7386), StringTable.StringTable.Lookup(6718));
                return (false);
            }

            // Scans the first 0x8000 bytes; the loop stops at the first byte that is not 0xFF.
            for (int index = 0; index <= 0x7FFF; index++)
            {
                if (data[index] != 0xFF)
                {
                    bootAreaUsed = true;
                    break;
                }
            }

            // writeAll becomes true only when that area holds a non-0xFF byte and the dialog
            // returns anything other than Yes; an all-0xFF area skips the dialog and leaves
            // writeAll false.
            if (bootAreaUsed == true)
            {
                if (DialogResult.Yes != MessageBox.Show(StringTable.StringTable.Lookup(6734), StringTable.StringTable.Lookup(6792), MessageBoxButtons.YesNo))
                {
                    writeAll = true;
                }
            }

            // The entry is added before any command is built, so if a later step fails, a partly
            // filled entry stays in the list.
            exchangeStorages.Add(new CoExchangeStorageClass());
            // Commands are stored in the entry just added.
            exchangeStorage = exchangeStorages[exchangeStorages.Count - 1];

            // When writeAll is set, regions are erased and downloaded in the order 0x00000,
            // 0x18000, 0xA0000, 0xC0000. Otherwise only 0xA0000–0xBFFFF is written. Bytes
            // 0x8000–0x17FFF are never sent.
            if (writeAll == true)
            {
                if (noseq_write_erase(exchangeStorage, 0x00000, 0x07FFF, 10000d) == false)
                {
                    return (false);
                }
                if (noseq_write_download(exchangeStorage, 0x00000, 0x07FFF, data, 0x00000, 0xFE) == false)
                {
                    return (false);
                }
                if (noseq_write_erase(exchangeStorage, 0x18000, 0x9FFFF, 10000d) == false)
                {
                    return (false);
                }
                if (noseq_write_download(exchangeStorage, 0x18000, 0x9FFFF, data, 0x18000, 0xFE) == false)
                {
                    return (false);
                }
            }

            if (noseq_write_erase(exchangeStorage, 0xA0000, 0xBFFFF, 10000d) == false)
            {
                return (false);
            }
            if (noseq_write_download(exchangeStorage, 0xA0000, 0xBFFFF, data, 0xA0000, 0xFE) == false)
            {
                return (false);
            }

            if (writeAll == true)
            {
                if (noseq_write_erase(exchangeStorage, 0xC0000, 0xCFFFF, 10000d) == false)
                {
                    return (false);
                }
                if (noseq_write_download(exchangeStorage, 0xC0000, 0xCFFFF, data, 0xC0000, 0xFE) == false)
                {
                    return (false);
                }
            }

            if (SetWriteFinished(exchangeStorage) == false)
            {
                return (false);
            }
            return (true);
        }

        private bool noseq_write_erase(IExchangeStorage exchangeStorage, uint flashStartAddress, uint flashEndAddress, double eraseTimeout)
        {
            ushort eraseCalcValue = 0;

            if (noseq_write_getErasePattern(flashStartAddress, flashEndAddress, ref eraseCalcValue) == false)
            {
                return (false);
            }

            // Stores a 0x31 command with the region code split as GetByte index 1 then 0; the
            // expected reply is index 1 alone.
            if (SendExchangeCommand(exchangeStorage, 0x31, new byte[] { GetByte(eraseCalcValue, 1), GetByte(eraseCalcValue, 0) }, new byte[] { GetByte(eraseCalcValue, 1) }, true) == false)
            {
                return (false);
            }

            // The item just stored by SendExchangeCommand is the last one in the storage. It was
            // stored as scriptable, which the cast relies on.
            IScriptableExchangeData scriptableExchangeData = (IScriptableExchangeData)exchangeStorage.get_Items(exchangeStorage.count - 1u);

            // Attaches an event whose text embeds eraseTimeout between two looked-up strings.
            scriptableExchangeData.SetScriptEventByName(StringTable.StringTable.Lookup(4840), StringTable.StringTable.Lookup(6930) + eraseTimeout + StringTable.StringTable.Lookup(5546));

            return (true);
        }

        private bool noseq_write_download(IExchangeStorage exchangeStorage, uint flashStartAddress, uint flashEndAddress, byte[] data, uint dataStartAddress, uint segmentByte)
        {
            // The range is inclusive. For example, 0xBFFFF − 0xA0000 + 1 = 0x20000 bytes.
            uint flashBlockSize = (flashEndAddress - flashStartAddress) + 0x01;
            ushort pattern = 0x00;

            // Only the success of this call matters here: it rejects any range other than the four
            // known ones; the code itself is unused.
            if (noseq_write_getErasePattern(flashStartAddress, flashEndAddress, ref pattern) == false)
            {
                return (false);
            }

            // A segment must be 1 to 0xFE bytes; zero would keep the loop below from advancing.
            if (segmentByte == 0 || segmentByte > 0xFE)
            {
                return (false);
            }

            // Bytes 0–2 hold the start address and bytes 4–6 the block size, as GetByte indexes 2,
            // 1, 0; byte 3 stays zero.
            byte[] requestPara = new byte[7];

            requestPara[0] = GetByte(flashStartAddress, 2);
            requestPara[1] = GetByte(flashStartAddress, 1);
            requestPara[2] = GetByte(flashStartAddress, 0);
            requestPara[4] = GetByte(flashBlockSize, 2);
            requestPara[5] = GetByte(flashBlockSize, 1);
            requestPara[6] = GetByte(flashBlockSize, 0);

            // Stores a 0x34 command that expects the reply 0xFE.
            if (SendExchangeCommand(exchangeStorage, 0x34, requestPara, new byte[] { 0xFE }, false) == false)
            {
                return (false);
            }

            int tmpAddr = 0;

            // Splits the block into 0x36 segments. For 0x20000 bytes with segmentByte 0xFE, that
            // gives 516 segments of 254 bytes (131,064) and a last one of 8.
            while (tmpAddr < flashBlockSize)
            {
                uint size = flashBlockSize - (uint)tmpAddr;

                if (size > segmentByte)
                {
                    size = segmentByte;
                }

                byte[] eepData = new byte[size];

                // The source offset is the region offset plus dataStartAddress, so the image is
                // indexed by flash address.
                Array.Copy(data, tmpAddr + dataStartAddress, eepData, 0L, size);

                if (SendExchangeCommand(exchangeStorage, 0x36, eepData, new byte[0], false) == false)
                {
                    return (false);
                }

                tmpAddr += (int)size;
            }

            // A 0x37 command closes the download after the last segment.
            if (SendExchangeCommand(exchangeStorage, 0x37, new byte[0], new byte[0], false) == false)
            {
                return (false);
            }

            return (true);
        }

        private bool SetWriteFinished(IExchangeStorage exchangeStorage)
        {
            // Ends the sequence with 0x11 and the argument 0x01.
            if (SendExchangeCommand(exchangeStorage, 0x11, new byte[] { 0x01 }, new byte[0] { }, false) == false)
            {
                return (false);
            }
            return (true);
        }

        /// <summary>
        /// Maps exactly four start/end pairs to codes 0x0000, 0x0001, 0x0002 and 0x0100. Any other
        /// pair, including a sub-range, returns false and leaves eraseCalcValue unchanged.
        /// </summary>
        private bool noseq_write_getErasePattern(uint flashStartAddress, uint flashEndAddress, ref ushort eraseCalcValue)
        {
            if (flashStartAddress == 0x00000 && flashEndAddress == 0x07FFF)
            {
                eraseCalcValue = 0x0000;
                return (true);
            }

            if (flashStartAddress == 0x18000 && flashEndAddress == 0x9FFFF)
            {
                eraseCalcValue = 0x0001;
                return (true);
            }

            if (flashStartAddress == 0xC0000 && flashEndAddress == 0xCFFFF)
            {
                eraseCalcValue = 0x0002;
                return (true);
            }

            if (flashStartAddress == 0xA0000 && flashEndAddress == 0xBFFFF)
            {
                eraseCalcValue = 0x0100;
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Only the erase command passes scriptable as true, which lets noseq_write_erase attach
        /// its timeout event.
        /// </summary>
        private bool SendExchangeCommand(IExchangeStorage exchangeStorage, byte serviceId, byte[] request, byte[] response, bool scriptable)
        {
            return ((IsoTpExchangeBuilder)exchangeBuilder).StoreExchange(exchangeStorage, serviceId, request, response, scriptable);
        }
    }
}
