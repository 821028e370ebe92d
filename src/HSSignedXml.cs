using System.Security.Cryptography.Xml;
using System.Xml;

namespace eDeklaracje
{
    /// <summary>
    /// SignedXml that also resolves a "#id" reference to an element inside the signature's own
    /// data objects (such as the XAdES SignedProperties added with AddObject) when the document
    /// does not hold it yet.
    /// </summary>
    public class HSSignedXml : SignedXml
    {
        public HSSignedXml(XmlDocument document) : base(document)
        {
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement element = base.GetIdElement(document, idValue);
            if (element != null) return element;

            foreach (DataObject dataObject in Signature.ObjectList)
            {
                foreach (XmlNode node in dataObject.Data)
                {
                    if (!(node is XmlElement root)) continue;
                    foreach (XmlElement candidate in root.SelectNodes("descendant-or-self::*[@Id]"))
                        if (candidate.GetAttribute("Id") == idValue) return candidate;
                }
            }

            return null;
        }
    }
}
