using System;
using System.Collections.Generic;
using CarExchangeStorageLib;

namespace RallaRix
{
    /// <summary>
    /// Base of every sequence builder: one helper serves one family of units and builds the
    /// exchanges of the functions it offers.
    /// </summary>
    public abstract class ECUHelper
    {
        public enum ECUType
        {
            GROUP_M_opE_17_9_7_op1,
            ME17_9_7_VAZ,
            ME17_9_7_UAZ_M_E3,
            ME17_9_7_UAZ_ME_E3,
            ME17_9_7_UAZ_M_ME_E4,
            ME17_9_7_Repair,
            ME17_9_71,
            M7_9_7,
            GROUP_EMS31xx,
            EMS3120,
            EMS3125,
            EMS3132,
            GROUP_M_opG_7_9_8,
            M7_9_8,
            M7_9_8_Repair,
            GROUP_M74_op5_opCAN,
            M74_orCAN,
            M74_5,
            M74_5_CAN,
            M74_5_Repair,
            GROUP_M75,
            M75,
            M75_Repair,
            GROUP_Mikas12,
            Mikas12,
            Mikas12_Repair,
            GROUP_M86,
            M86_OBD_NoProtect,
            M86_NoProtect,
            M86_Protect,
            M86_Protect_Repair,
            GROUP_Delphi,
            Delphi_MR140,
            Delphi_HV240,
            Delphi_MR140_Repair,
            Delphi_HV240_Repair,
            Delphi_MT05_opdot2
        }

        /// <summary>
        /// Read must stay the zero value: helpers fill only some slots of a new array.
        /// </summary>
        public enum ECUFunctions
        {
            Read,
            Write,
            Utilities
        }

        public ECUType ecuType;

        /// <summary>
        /// The adapter the protocol was loaded into; null until LoadProtocol succeeds.
        /// </summary>
        public CarAPIUtilities.CarAPIUtilities api;

        public event EventHandler<ErrorEventArgs> OnError;

        public abstract ECUFunctions[] ecuFunctions { get; }

        public abstract string GetProtocolData();

        public ECUFunctions[] GetFunctions()
        {
            return ecuFunctions;
        }

        public bool LoadProtocol(CarAPIUtilities.CarAPIUtilities utilities)
        {
            if (!utilities.protocolManager.LoadProtocol(utilities.diagDevice, ecuType.ToString(), GetProtocolData()))
            {
                return false;
            }
            api = utilities;
            return true;
        }

        public virtual bool OnECUConnected(out string errorMessage)
        {
            errorMessage = null;
            return true;
        }

        public virtual bool GenerateReadSequence(ref List<IExchangeStorage> storages, object fileName)
        {
            return false;
        }

        public virtual bool GenerateWriteSequence(ref List<IExchangeStorage> storages, byte[] data, object fileName)
        {
            return false;
        }

        public virtual bool GenerateUtilitiesSequence(ref List<IExchangeStorage> storages, object options)
        {
            return false;
        }

        /// <summary>
        /// Byte index of value counted from the low end: GetByte(0x123456, 2) is 0x12.
        /// </summary>
        public static byte GetByte(uint value, int index)
        {
            return (byte)(value >> (8 * index));
        }

        public void FireOnError(ErrorEventArgs args)
        {
            OnError?.Invoke(this, args);
        }
    }
}
