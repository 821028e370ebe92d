using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace eDeklaracje
{
    /// <summary>
    /// Client proxy of the tax gateway's SOAP service: document/literal, bare parameters, every
    /// element in the namespace below, SOAPAction "urn:" + the operation's name.
    /// </summary>
    [WebServiceBinding(Name = "GateServicePortBinding", Namespace = Ns)]
    public class GateService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Ns is used by the binding, by every operation's elements and by every message class, so
        /// changing it renames every element on the wire.
        /// </summary>
        internal const string Ns = "https://bramka.e-deklaracje.mf.gov.pl/xsd";

        public GateService(string url)
        {
            Url = url;
        }

        /// <summary>
        /// With Bare, the request object itself becomes the body's "sendDocument" element, with no
        /// extra wrapper element around the parameter.
        /// </summary>
        [SoapDocumentMethod("urn:sendDocument", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("sendDocumentResponse", Namespace = Ns)]
        public sendDocumentResponse sendDocument([XmlElement("sendDocument", Namespace = Ns)] sendDocument request)
        {
            // Invoke returns the return value first in its array. These methods have no out
            // parameters, so index 0 is the only result.
            return (sendDocumentResponse)Invoke("sendDocument", new object[] { request })[0];
        }

        [SoapDocumentMethod("urn:sendDocumentWithAttachment", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("sendDocumentWithAttachmentResponse", Namespace = Ns)]
        public sendDocumentWithAttachmentResponse sendDocumentWithAttachment([XmlElement("sendDocumentWithAttachment", Namespace = Ns)] sendDocumentWithAttachment request)
        {
            return (sendDocumentWithAttachmentResponse)Invoke("sendDocumentWithAttachment", new object[] { request })[0];
        }

        [SoapDocumentMethod("urn:sendUnsignDocument", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("sendUnsignDocumentResponse", Namespace = Ns)]
        public sendUnsignDocumentResponse sendUnsignDocument([XmlElement("sendUnsignDocument", Namespace = Ns)] sendUnsignDocument request)
        {
            return (sendUnsignDocumentResponse)Invoke("sendUnsignDocument", new object[] { request })[0];
        }

        [SoapDocumentMethod("urn:requestUPO", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("requestUPOResponse", Namespace = Ns)]
        public requestUPOResponse requestUPO([XmlElement("requestUPO", Namespace = Ns)] requestUPO request)
        {
            return (requestUPOResponse)Invoke("requestUPO", new object[] { request })[0];
        }
    }

    /// <summary>
    /// Fields without attributes become child elements named exactly like the field, in Ns.
    /// </summary>
    [XmlType(Namespace = GateService.Ns)]
    public class sendDocument
    {
        /// <summary>
        /// The bytes travel as base64 text in an element named document.
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] document;
    }

    [XmlType(Namespace = GateService.Ns)]
    public class sendDocumentWithAttachment
    {
        [XmlElement(DataType = "base64Binary")]
        public byte[] document;

        [XmlElement(DataType = "base64Binary")]
        public byte[] attachment;
    }

    [XmlType(Namespace = GateService.Ns)]
    public class sendUnsignDocument
    {
        [XmlElement(DataType = "base64Binary")]
        public byte[] document;
    }

    [XmlType(Namespace = GateService.Ns)]
    public class sendDocumentResponse
    {
        /// <summary>
        /// statusOpis is the gateway's element name, so renaming this field changes which element
        /// is read.
        /// </summary>
        public string refId;
        public int status;
        public string statusOpis;
    }

    [XmlType(Namespace = GateService.Ns)]
    public class sendDocumentWithAttachmentResponse
    {
        public string refId;
        public int status;
        public string statusOpis;
    }

    [XmlType(Namespace = GateService.Ns)]
    public class sendUnsignDocumentResponse
    {
        public string refId;
        public int status;
        public string statusOpis;
    }

    [XmlType(Namespace = GateService.Ns)]
    public class requestUPO
    {
        public string refId;
    }

    [XmlType(Namespace = GateService.Ns)]
    public class requestUPOResponse
    {
        /// <summary>
        /// When the response has no upo element, as for an unknown refId, this stays null.
        /// </summary>
        public string upo;
        public int status;
        public string statusOpis;
    }
}
