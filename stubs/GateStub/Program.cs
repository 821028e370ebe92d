// Stand-in for the tax gateway's SOAP service, which can't be had here. It listens on the address
// it is started with (for example http://127.0.0.1:8085/) and answers sendDocument,
// sendDocumentWithAttachment, sendUnsignDocument and requestUPO as document/literal SOAP, keeping
// what it receives in memory for as long as it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace GateStub
{
    public static class Program
    {
        private const string Ns = "https://bramka.e-deklaracje.mf.gov.pl/xsd";
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

        private class Received
        {
            public byte[] Document;
            public DateTime Time;
        }

        private static readonly Dictionary<string, Received> Documents = new Dictionary<string, Received>();

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: GateStub.exe http://127.0.0.1:8085/");
                Environment.Exit(2);
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int httpStatus = 200;
                XElement answer;
                try
                {
                    var request = new XmlDocument();
                    request.Load(context.Request.InputStream);
                    var body = (XmlElement)request.GetElementsByTagName("Body", SoapNs)[0];
                    XmlElement operation = body == null ? null : FirstElement(body);
                    if (operation == null || operation.NamespaceURI != Ns) throw new InvalidOperationException("No operation of " + Ns + " in the SOAP body");
                    answer = Answer(operation);
                }
                catch (Exception ex)
                {
                    httpStatus = 500;
                    XNamespace soap = SoapNs;
                    answer = new XElement(soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", ex.Message));
                }

                byte[] response = Encoding.UTF8.GetBytes(new XElement(XName.Get("Envelope", SoapNs),
                    new XAttribute(XNamespace.Xmlns + "soap", SoapNs),
                    new XElement(XName.Get("Body", SoapNs), answer)).ToString(SaveOptions.DisableFormatting));
                context.Response.StatusCode = httpStatus;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = response.Length;
                context.Response.OutputStream.Write(response, 0, response.Length);
                context.Response.Close();
            }
        }

        private static XElement Answer(XmlElement operation)
        {
            XNamespace ns = Ns;
            string name = operation.LocalName;
            switch (name)
            {
                case "sendDocument":
                case "sendDocumentWithAttachment":
                case "sendUnsignDocument":
                    byte[] document = Convert.FromBase64String(Child(operation, "document") ?? "");
                    int status = Check(document, name != "sendUnsignDocument");
                    string refId = "";
                    if (status == 100)
                    {
                        refId = Guid.NewGuid().ToString("N");
                        Documents[refId] = new Received { Document = document, Time = DateTime.Now };
                    }
                    return new XElement(ns + (name + "Response"),
                        new XElement(ns + "refId", refId), new XElement(ns + "status", status), new XElement(ns + "statusOpis", Description(status)));

                case "requestUPO":
                    string id = Child(operation, "refId") ?? "";
                    if (!Documents.TryGetValue(id, out Received received))
                        return new XElement(ns + "requestUPOResponse", new XElement(ns + "status", 300), new XElement(ns + "statusOpis", Description(300)));
                    string upo;
                    using (var sha256 = SHA256.Create())
                        upo = new XElement("Potwierdzenie",
                            new XElement("NumerReferencyjny", id),
                            new XElement("SkrotDokumentu", Convert.ToBase64String(sha256.ComputeHash(received.Document))),
                            new XElement("DataWplyniecia", received.Time.ToString("yyyy-MM-ddTHH:mm:ss"))).ToString();
                    return new XElement(ns + "requestUPOResponse",
                        new XElement(ns + "upo", upo), new XElement(ns + "status", 200), new XElement(ns + "statusOpis", Description(200)));
            }
            throw new InvalidOperationException("Unknown operation " + name);
        }

        /// <summary>
        /// 408 for a document that is not well-formed XML; 403 when a signature is wanted and the
        /// document has none or it does not check; else 100.
        /// </summary>
        private static int Check(byte[] document, bool signed)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            try { doc.Load(new MemoryStream(document)); }
            catch (XmlException) { return 408; }
            if (!signed) return 100;

            XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count == 0) return 403;
            try
            {
                var signedXml = new SignedXml(doc);
                signedXml.LoadXml((XmlElement)signatures[0]);
                return signedXml.CheckSignature() ? 100 : 403;
            }
            catch (CryptographicException) { return 403; }
        }

        private static string Description(int status)
        {
            switch (status)
            {
                case 100: return "Rozpoczęto przetwarzanie dokumentu";
                case 200: return "Przetwarzanie dokumentu zakończone poprawnie, pobierz UPO";
                case 300: return "Brak dokumentu";
                case 403: return "Dokument z niepoprawnym podpisem";
                default: return "Dokument zawiera błędy uniemożliwiające jego przetworzenie";
            }
        }

        private static XmlElement FirstElement(XmlNode parent)
        {
            foreach (XmlNode node in parent.ChildNodes)
                if (node is XmlElement element) return element;
            return null;
        }

        private static string Child(XmlElement operation, string name)
        {
            return operation[name, Ns]?.InnerText;
        }
    }
}
