// Stand-in for the vendor's CarExchangeStorageLib COM library: the exchange storage (an ordered
// list of exchange items plus named script events), KWP2000 and ISO-TP packets, plain and
// scriptable exchange data, and the storage's XML description.
using System;
using System.Collections.Generic;
using System.Xml;

namespace CarExchangeStorageLib
{
    public enum Packet_PacketType
    {
        C_PACKET_KWP2000,
        C_PACKET_ISO15765,
        C_PACKET_SCRIPT
    }

    public enum KWP2000Packet_PacketType
    {
    }

    public enum ISOTPPacket_PacketType
    {
    }

    public enum ISOTPPacket_TargetAddressType
    {
    }

    public interface IXMLDOMNode
    {
        string xml { get; }
    }

    public interface IPacket
    {
    }

    public interface IExchangeData
    {
        Packet_PacketType PacketType { get; }
        Packet_PacketType Type { get; }
    }

    public interface IGeneralExchangeData
    {
        IPacket Request { get; set; }
        IPacket Response { get; set; }
    }

    public interface IScriptableExchangeData
    {
        IExchangeData exchangeData { get; set; }
        object ExchangeData { get; }
        void SetScriptEventByName(string name, string script);
    }

    public interface IExchangeStorage
    {
        uint count { get; }
        uint Count { get; }
        object this[int index] { get; }
        object get_Items(uint index);
        void AddItem(IExchangeData item);
        void SetScriptEventByName(string name, string script);
        object ToXML();
        object ExportToXML();
    }

    public interface IKWP2000Packet
    {
        KWP2000Packet_PacketType KWP2000Type { get; set; }
        byte SID { get; set; }
        object data { get; set; }
        bool UseAdditionalLength { get; set; }
        object IsEqualOption_DataVerificationMask { get; set; }
        object CreateEmptyPositiveResponse();
    }

    public interface IISOTPPacket
    {
        ISOTPPacket_PacketType ISOTPPacketType { get; set; }
        ISOTPPacket_TargetAddressType TargetAddressType { get; set; }
        ushort TargetAddress { get; set; }
        ushort SourceAddress { get; set; }
        byte SID { get; set; }
        object data { get; set; }
        object IsEqualOption_DataVerificationMask { get; set; }
        object CreateEmptyPositiveResponse();
    }

    /// <summary>
    /// What both packet kinds hold: service id, data and verification mask, written to XML.
    /// </summary>
    public abstract class PacketBase : IPacket
    {
        public byte SID { get; set; }
        public object data { get; set; }
        public object IsEqualOption_DataVerificationMask { get; set; }
        internal abstract Packet_PacketType Kind { get; }

        internal virtual void Describe(XmlElement element)
        {
            element.SetAttribute("sid", SID.ToString("X2"));
            element.SetAttribute("data", Hex(data));
            if (IsEqualOption_DataVerificationMask != null)
            {
                element.SetAttribute("mask", Hex(IsEqualOption_DataVerificationMask));
            }
        }

        internal static string Hex(object bytes)
        {
            return bytes == null ? "" : BitConverter.ToString((byte[])bytes).Replace("-", "");
        }
    }

    public class CoKWP2000Packet : PacketBase, IKWP2000Packet
    {
        public KWP2000Packet_PacketType KWP2000Type { get; set; }
        public bool UseAdditionalLength { get; set; }

        internal override Packet_PacketType Kind
        {
            get { return Packet_PacketType.C_PACKET_KWP2000; }
        }

        public object CreateEmptyPositiveResponse()
        {
            CoKWP2000Packet response = new CoKWP2000PacketClass();
            response.KWP2000Type = KWP2000Type;
            response.UseAdditionalLength = UseAdditionalLength;
            response.SID = (byte)(SID + 0x40);
            return response;
        }
    }

    public class CoKWP2000PacketClass : CoKWP2000Packet
    {
    }

    public class CoISOTPPacket : PacketBase, IISOTPPacket
    {
        public ISOTPPacket_PacketType ISOTPPacketType { get; set; }
        public ISOTPPacket_TargetAddressType TargetAddressType { get; set; }
        public ushort TargetAddress { get; set; }
        public ushort SourceAddress { get; set; }

        internal override Packet_PacketType Kind
        {
            get { return Packet_PacketType.C_PACKET_ISO15765; }
        }

        public object CreateEmptyPositiveResponse()
        {
            CoISOTPPacket response = new CoISOTPPacketClass();
            response.ISOTPPacketType = ISOTPPacketType;
            response.TargetAddressType = TargetAddressType;
            response.TargetAddress = SourceAddress;
            response.SourceAddress = TargetAddress;
            response.SID = (byte)(SID + 0x40);
            return response;
        }

        internal override void Describe(XmlElement element)
        {
            base.Describe(element);
            element.SetAttribute("target", TargetAddress.ToString("X"));
            element.SetAttribute("source", SourceAddress.ToString("X"));
        }
    }

    public class CoISOTPPacketClass : CoISOTPPacket
    {
    }

    /// <summary>
    /// Named script events, shared by storages and scriptable items.
    /// </summary>
    public abstract class ScriptEventHolder
    {
        internal readonly List<KeyValuePair<string, string>> Events = new List<KeyValuePair<string, string>>();

        public void SetScriptEventByName(string name, string script)
        {
            Events.RemoveAll(e => e.Key == name);
            Events.Add(new KeyValuePair<string, string>(name, script));
        }

        internal void DescribeEvents(XmlElement element)
        {
            foreach (KeyValuePair<string, string> scriptEvent in Events)
            {
                XmlElement child = element.OwnerDocument.CreateElement("ScriptEvent");
                child.SetAttribute("name", scriptEvent.Key);
                child.InnerText = scriptEvent.Value;
                element.AppendChild(child);
            }
        }

        internal abstract XmlElement Describe(XmlDocument document);
    }

    public class CoExchangeData : ScriptEventHolder, IExchangeData, IGeneralExchangeData
    {
        public IPacket Request { get; set; }
        public IPacket Response { get; set; }

        public Packet_PacketType PacketType
        {
            get { return ((PacketBase)(Request ?? Response))?.Kind ?? Packet_PacketType.C_PACKET_KWP2000; }
        }

        public Packet_PacketType Type
        {
            get { return PacketType; }
        }

        internal override XmlElement Describe(XmlDocument document)
        {
            XmlElement element = document.CreateElement("Exchange");
            element.SetAttribute("type", PacketType.ToString());
            foreach (KeyValuePair<string, IPacket> packet in new Dictionary<string, IPacket> { { "Request", Request }, { "Response", Response } })
            {
                if (packet.Value != null)
                {
                    XmlElement child = document.CreateElement(packet.Key);
                    ((PacketBase)packet.Value).Describe(child);
                    element.AppendChild(child);
                }
            }
            return element;
        }
    }

    public class CoExchangeDataClass : CoExchangeData
    {
    }

    public class CoScriptableExchangeData : ScriptEventHolder, IScriptableExchangeData, IExchangeData
    {
        public IExchangeData exchangeData { get; set; }

        public object ExchangeData
        {
            get { return exchangeData; }
        }

        public Packet_PacketType PacketType
        {
            get { return Packet_PacketType.C_PACKET_SCRIPT; }
        }

        public Packet_PacketType Type
        {
            get { return PacketType; }
        }

        internal override XmlElement Describe(XmlDocument document)
        {
            XmlElement element = document.CreateElement("ScriptableExchange");
            DescribeEvents(element);
            if (exchangeData != null)
            {
                element.AppendChild(((ScriptEventHolder)exchangeData).Describe(document));
            }
            return element;
        }
    }

    public class CoScriptableExchangeDataClass : CoScriptableExchangeData
    {
    }

    public class CoExchangeStorage : ScriptEventHolder, IExchangeStorage, CarAPILib.IExchangeStorage
    {
        private readonly List<IExchangeData> items = new List<IExchangeData>();

        public uint count
        {
            get { return (uint)items.Count; }
        }

        public uint Count
        {
            get { return count; }
        }

        public object this[int index]
        {
            get { return get_Items((uint)index); }
        }

        public object get_Items(uint index)
        {
            return items[(int)index];
        }

        public void AddItem(IExchangeData item)
        {
            items.Add(item);
        }

        public object ToXML()
        {
            XmlDocument document = new XmlDocument();
            return new MSXML2.DOMNode(document.AppendChild(Describe(document)));
        }

        public object ExportToXML()
        {
            return ToXML();
        }

        internal override XmlElement Describe(XmlDocument document)
        {
            XmlElement element = document.CreateElement("ExchangeStorage");
            DescribeEvents(element);
            foreach (IExchangeData item in items)
            {
                element.AppendChild(((ScriptEventHolder)item).Describe(document));
            }
            return element;
        }
    }

    public class CoExchangeStorageClass : CoExchangeStorage
    {
    }
}
