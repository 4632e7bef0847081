/*
 * Builds KWP2000 request/response exchange records and adds them to an exchange storage. Each
 * builder fixes a packet type and an additional-length flag that it applies to every request
 * packet it makes. BuildExchangeData sets up a request packet from a service ID and data, and
 * derives the response from that packet as an empty positive response. It then fills in the
 * response data and an optional verification mask. StoreExchangeData adds that record to storage
 * directly, or first wraps it in a scriptable exchange object. Static helpers take plain objects
 * and cast them to the library interfaces to set each property.
 */
using System.Runtime.CompilerServices;
using CarExchangeStorageLib;

namespace Kwp2000Exchange
{
    internal class KwpExchangeBuilder
    {
        /// <summary>
        /// Applied to every request packet, and through CreateEmptyPositiveResponse it is also the
        /// source of each response.
        /// </summary>
        private KWP2000Packet_PacketType packetType;
        /// <summary>
        /// Stays false unless the two-argument constructor is used.
        /// </summary>
        private bool useAdditionalLength;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public KwpExchangeBuilder(KWP2000Packet_PacketType type)
        {
            packetType = type;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public KwpExchangeBuilder(KWP2000Packet_PacketType type, bool useAdditionalLength)
        {
            packetType = type;
            this.useAdditionalLength = useAdditionalLength;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StoreExchange(IExchangeStorage storage, byte sid, byte[] requestData, byte[] responseData, bool scriptable)
        {
            // Passes a null mask, so the response data gets no verification mask.
            return StoreExchangeData(storage, sid, requestData, responseData, null, scriptable);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StoreExchangeData(IExchangeStorage storage, byte sid, byte[] requestData, byte[] responseData, byte[] responseMask, bool scriptable)
        {
            if (scriptable)
            {
                // In scriptable mode the storage receives a new wrapper whose exchangeData refers
                // to the built record, not the bare record.
                CoScriptableExchangeData scriptableData = new CoScriptableExchangeDataClass();
                AssignExchangeData(scriptableData, BuildExchangeData(sid, requestData, responseData, responseMask));
                AddExchangeItem(storage, scriptableData);
            }
            else
            {
                AddExchangeItem(storage, BuildExchangeData(sid, requestData, responseData, responseMask));
            }
            // True is returned on every path.
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IExchangeData BuildExchangeData(byte sid, byte[] requestData, byte[] responseData, byte[] responseMask)
        {
            CoExchangeData exchangeData = new CoExchangeDataClass();
            CoKWP2000Packet sendPacket = new CoKWP2000PacketClass();
            SetPacketType(sendPacket, packetType);
            SetServiceId(sendPacket, sid);
            // The property is only set when the flag is true; when false the packet keeps its own
            // default.
            if (useAdditionalLength)
            {
                SetAdditionalLength(sendPacket, true);
            }
            // With null requestData the request packet is still built and configured but never
            // attached; it is still used to derive the response.
            if (requestData != null)
            {
                SetPacketData(sendPacket, requestData);
                SetRequest(exchangeData, sendPacket);
            }
            if (responseData != null)
            {
                // The response is created after type, SID and length flag are set, because it is
                // derived from this configured request packet.
                CoKWP2000Packet response = (CoKWP2000Packet)CreateResponsePacket(sendPacket);
                SetPacketData(response, responseData);
                // A mask is only applied when responseData is present; a mask passed without
                // response data is ignored.
                if (responseMask != null)
                {
                    SetDataVerificationMask(response, responseMask);
                }
                SetResponse(exchangeData, response);
            }
            return exchangeData;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddExchangeItem(object storage, object item)
        {
            ((IExchangeStorage)storage).AddItem((IExchangeData)item);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AssignExchangeData(object scriptableData, object value)
        {
            ((IScriptableExchangeData)scriptableData).exchangeData = (IExchangeData)value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetPacketType(object packet, KWP2000Packet_PacketType value)
        {
            ((IKWP2000Packet)packet).KWP2000Type = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetServiceId(object packet, byte value)
        {
            ((IKWP2000Packet)packet).SID = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetAdditionalLength(object packet, bool value)
        {
            ((IKWP2000Packet)packet).UseAdditionalLength = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetPacketData(object packet, object value)
        {
            ((IKWP2000Packet)packet).data = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetRequest(object exchangeData, object packet)
        {
            ((IGeneralExchangeData)exchangeData).Request = (IPacket)packet;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object CreateResponsePacket(object packet)
        {
            return ((IKWP2000Packet)packet).CreateEmptyPositiveResponse();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetDataVerificationMask(object packet, object mask)
        {
            ((IKWP2000Packet)packet).IsEqualOption_DataVerificationMask = mask;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetResponse(object exchangeData, object packet)
        {
            ((IGeneralExchangeData)exchangeData).Response = (IPacket)packet;
        }
    }
}
