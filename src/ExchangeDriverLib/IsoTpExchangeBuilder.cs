/*
 * Builds ISO-TP request/response exchange records and adds them to an exchange storage. The
 * constructor fixes the packet type and target address type for every packet the instance builds.
 * The two setters store an address and raise a matching flag, and BuildExchangeData copies an
 * address into the request only when its flag is set. StoreExchangeData adds the built exchange
 * directly, or wraps it in a scriptable item first, while AddEmptyExchange adds a scriptable item
 * with no exchange attached. The static helpers take object arguments, cast them to the storage
 * interfaces, and set or call one member each.
 */
using System.Runtime.CompilerServices;
using CarExchangeStorageLib;

namespace ExchangeDriverLib
{
	internal partial class IsoTpExchangeBuilder
	{
		private ISOTPPacket_PacketType packetType;

		private ISOTPPacket_TargetAddressType targetAddressType;

		/// <summary>
		/// Only copied into a request once set_TargetAddress has raised hasTargetAddress, so the
		/// default 0 is never sent on its own.
		/// </summary>
		private ushort targetAddress;

		private bool hasTargetAddress;

		/// <summary>
		/// Writing this field directly leaves hasSourceAddress false, so only set_SourceAddress
		/// makes BuildExchangeData copy the value.
		/// </summary>
		public ushort SourceAddress;

		private bool hasSourceAddress;

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public ushort get_TargetAddress()
		{
			return targetAddress;
		}

		[SpecialName]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void set_TargetAddress(ushort value)
		{
			targetAddress = value;
			hasTargetAddress = true;
		}

		[SpecialName]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ushort get_SourceAddress()
		{
			return SourceAddress;
		}

		[SpecialName]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void set_SourceAddress(ushort value)
		{
			SourceAddress = value;
			hasSourceAddress = true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public IsoTpExchangeBuilder(ISOTPPacket_PacketType packetType, ISOTPPacket_TargetAddressType targetAddressType)
		{
			EnsureInitialized();
			InitializeBase(this);
			this.packetType = packetType;
			this.targetAddressType = targetAddressType;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool StoreExchange(IExchangeStorage storage, byte sid, byte[] requestData, byte[] responseData, bool scriptable)
		{
			// Same as StoreExchangeData with no verification mask, so the response is compared
			// without a mask.
			return StoreExchangeData(storage, sid, requestData, responseData, null, scriptable);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool StoreExchangeData(IExchangeStorage storage, byte sid, byte[] requestData, byte[] responseData, byte[] verificationMask, bool scriptable)
		{
			if (scriptable)
			{
				CoScriptableExchangeData scriptableData = new CoScriptableExchangeDataClass();
				// The built exchange is stored inside the scriptable wrapper, and only the wrapper
				// goes into storage.
				SetExchangeData(scriptableData, BuildExchangeData(sid, requestData, responseData, verificationMask));
				AddExchangeItem(storage, scriptableData);
			}
			else
			{
				AddExchangeItem(storage, BuildExchangeData(sid, requestData, responseData, verificationMask));
			}
			// Every path that completes returns true.
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool AddEmptyExchange(IExchangeStorage storage)
		{
			// The scriptable item is added with no exchange data set.
			CoScriptableExchangeData scriptableData = new CoScriptableExchangeDataClass();
			AddExchangeItem(storage, scriptableData);
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public IExchangeData BuildExchangeData(byte sid, byte[] requestData, byte[] responseData, byte[] verificationMask)
		{
			CoExchangeData exchangeData = new CoExchangeDataClass();
			CoISOTPPacket request = new CoISOTPPacketClass();
			SetPacketType(request, packetType);
			SetTargetAddressType(request, targetAddressType);
			// A target address of 0 is copied only if it was set explicitly, because the flag, not
			// the value, decides.
			if (hasTargetAddress)
			{
				SetTargetAddress(request, targetAddress);
			}
			if (hasSourceAddress)
			{
				SetSourceAddress(request, SourceAddress);
			}
			SetSid(request, sid);
			// With null requestData the request packet is still built and used to derive the
			// response, but it is not attached to the exchange.
			if (requestData != null)
			{
				SetData(request, requestData);
				SetRequest(exchangeData, request);
			}
			if (responseData != null)
			{
				// The response comes from the request before its own data is set, so it takes
				// whatever the request already carries.
				CoISOTPPacket response = (CoISOTPPacket)CreatePositiveResponse(request);
				SetData(response, responseData);
				// The mask is set on the response only, so it applies to checking received data
				// against responseData.
				if (verificationMask != null)
				{
					SetDataVerificationMask(response, verificationMask);
				}
				SetResponse(exchangeData, response);
			}
			return exchangeData;
		}

		/// <summary>
		/// The obfuscator's base-constructor call; there is nothing for it to do here.
		/// </summary>
		internal static void InitializeBase(object instance)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void EnsureInitialized()
		{
			Diagnostics2.HostInitializer.Initialize();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void AddExchangeItem(object storage, object item)
		{
			((IExchangeStorage)storage).AddItem((IExchangeData)item);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetExchangeData(object scriptableData, object exchangeData)
		{
			((IScriptableExchangeData)scriptableData).exchangeData = (IExchangeData)exchangeData;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetPacketType(object packet, ISOTPPacket_PacketType value)
		{
			((IISOTPPacket)packet).ISOTPPacketType = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetTargetAddressType(object packet, ISOTPPacket_TargetAddressType value)
		{
			((IISOTPPacket)packet).TargetAddressType = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetTargetAddress(object packet, ushort value)
		{
			((IISOTPPacket)packet).TargetAddress = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetSourceAddress(object packet, ushort value)
		{
			((IISOTPPacket)packet).SourceAddress = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetSid(object packet, byte value)
		{
			((IISOTPPacket)packet).SID = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetData(object packet, object value)
		{
			((IISOTPPacket)packet).data = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetRequest(object exchangeData, object packet)
		{
			((IGeneralExchangeData)exchangeData).Request = (IPacket)packet;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CreatePositiveResponse(object packet)
		{
			return ((IISOTPPacket)packet).CreateEmptyPositiveResponse();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetDataVerificationMask(object packet, object value)
		{
			((IISOTPPacket)packet).IsEqualOption_DataVerificationMask = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetResponse(object exchangeData, object packet)
		{
			((IGeneralExchangeData)exchangeData).Response = (IPacket)packet;
		}
	}
}
