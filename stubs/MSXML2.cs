// Stand-in for the vendor's MSXML2 COM library: a DOM document and its nodes over System.Xml.
// One node object also serves the IXMLDOMNode interfaces of CarExchangeStorageLib and
// ServiceAPILib, since the program casts nodes between the three libraries.
using System.Xml;

namespace MSXML2
{
    public interface IXMLDOMNode
    {
        IXMLDOMNode appendChild(IXMLDOMNode newChild);
    }

    public interface IXMLDOMDocument
    {
        bool resolveExternals { get; set; }
        object documentElement { get; }
        object firstChild { get; }
        bool loadXML(string text);
        bool load(object fileName);
        void save(object fileName);
    }

    public class DOMNode : IXMLDOMNode, CarExchangeStorageLib.IXMLDOMNode, ServiceAPILib.IXMLDOMNode
    {
        internal readonly XmlNode Node;

        internal DOMNode(XmlNode node)
        {
            Node = node;
        }

        internal static DOMNode Wrap(XmlNode node)
        {
            return node == null ? null : new DOMNode(node);
        }

        public string xml
        {
            get { return Node.OuterXml; }
        }

        public IXMLDOMNode appendChild(IXMLDOMNode newChild)
        {
            XmlNode child = ((DOMNode)newChild).Node;
            XmlDocument owner = Node as XmlDocument ?? Node.OwnerDocument;
            if (child.OwnerDocument != owner)
            {
                child = owner.ImportNode(child, true);
            }
            return new DOMNode(Node.AppendChild(child));
        }
    }

    public class DOMDocument : IXMLDOMDocument
    {
        private XmlDocument document = new XmlDocument();

        public bool resolveExternals { get; set; }

        public object documentElement
        {
            get { return DOMNode.Wrap(document.DocumentElement); }
        }

        public object firstChild
        {
            get { return DOMNode.Wrap(document.FirstChild); }
        }

        public bool loadXML(string text)
        {
            return Parse(d => d.LoadXml(text));
        }

        public bool load(object fileName)
        {
            return Parse(d => d.Load((string)fileName));
        }

        public void save(object fileName)
        {
            // Only a file name string works here; MSXML's save also takes a stream or another DOM
            // document as the destination.
            document.Save((string)fileName);
        }

        private bool Parse(System.Action<XmlDocument> read)
        {
            XmlDocument parsed = new XmlDocument();
            if (!resolveExternals)
            {
                parsed.XmlResolver = null;
            }
            try
            {
                read(parsed);
            }
            catch (XmlException)
            {
                return false;
            }
            document = parsed;
            return true;
        }
    }

    public class DOMDocumentClass : DOMDocument
    {
    }
}
