/*
 * Signs XML documents with a certificate, checks the signatures, validates documents against an
 * XSD schema, sends documents to a gateway service, fetches UPO receipts, and exports or inspects
 * certificates. Every public method resets error and errorDetails, does its work inside a try
 * block and returns a bool success flag. On failure, GetErrorMessage stores an ErrorCode before
 * the exception is thrown, and the catch passes that exception to PrepareException, which keeps
 * the stored code or falls back to -1. Certificates come either from the current user's personal
 * store, looked up by thumbprint, or from PFX bytes the caller passes through an unmanaged
 * pointer. The send and UPO methods set the process-wide ServicePointManager callback to
 * ValidateServerCertificate before each call.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Xsl;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text.RegularExpressions;
using System.Linq;
using System.Reflection;
using System.Xml.Schema;
using System.Windows.Forms;
using RenleVan.Tools;

namespace eDeklaracje
{
    /// <summary>
    /// Implements IEDeklaracje. The public methods report through out parameters rather than by
    /// throwing: the return value says whether the operation finished, error holds an ErrorCode
    /// value or -1, and errorDetails holds the exception text.
    /// </summary>
    public class EDeklaracje : IEDeklaracje
    {
        /// <summary>
        /// Plain data holder that GetCertificateDetails fills from an X509Certificate2 and passes
        /// to GB.GetXmlStringUtf8; the result of that call becomes the tCertyfikatStr output. The
        /// shown code never assigns CertContext.
        /// </summary>
        public class TCertyfikat
        {
                    public string PrzyjaznaNazwa;
                    public string Skrot;
                    public TCertyfikatIdent CertyfikatIdent;
                    /// <summary>
                    /// ObowiazujeOd and ObowiazujeDo hold UTC clock time with Kind set to
                    /// Unspecified, so the values carry no zone marker of their own.
                    /// </summary>
                    public DateTime ObowiazujeOd;
                    public DateTime ObowiazujeDo;
                    public string CertContext;

                    public class TCertyfikatIdent
                    {
                        /// <summary>
                        /// NrSeryjny holds the serial number as lower-case byte pairs separated by
                        /// spaces, as built in GetCertificateDetails.
                        /// </summary>
                        public string NrSeryjny;
                        public string Wystawiajacy;
                        public string Posiadacz;
                        public string ThumbPrint;
                    }
        }

        /// <summary>
        /// ValidateServerCertificate writes E07 here when the subject comparison fails. Each
        /// gateway method resets it to 0 before it makes its call.
        /// </summary>
        private int _mError;
        /// <summary>
        /// Comma-separated subject parts that the server's TLS certificate is compared with. While
        /// it is empty, the callback accepts a server certificate only when there are no SSL policy
        /// errors.
        /// </summary>
        private readonly string _mSslData = "";
        /// <summary>
        /// Accumulates one line per validation event during ValidateXmlWithSchema, which resets it
        /// before each run and copies it to errorDetails when any event occurred.
        /// </summary>
        private string _mXmlErrors = "";
        /// <summary>
        /// Number of validation events seen in the current ValidateXmlWithSchema run. A value above
        /// zero makes the document fail validation.
        /// </summary>
        private int _mXmlValidatingErrors;

        /// <summary>
        /// Runs for every schema validation event, whatever its Severity, so warnings are also
        /// counted as failures. For example, two reported problems leave two message lines in
        /// _mXmlErrors and a count of 2.
        /// </summary>
        private void settings_ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            _mXmlErrors = _mXmlErrors + e.Message + Environment.NewLine;
            _mXmlValidatingErrors ++;
        }

        /// <summary>
        /// Stores the numeric value of the code in error and returns the enum name as text for an
        /// exception message. Because error is already nonzero when the exception reaches a catch,
        /// PrepareException keeps this specific code instead of -1.
        /// </summary>
        private String GetErrorMessage(ref int error, ErrorCode eec)
        {
            error = (int)eec;
            return eec.ToString();
        }

        /// <summary>
        /// Called at the start of each public method, so a successful call always reports error 0
        /// and empty details.
        /// </summary>
        private void ClearError(out int error, out String errorDetails)
        {
            error = 0;
            errorDetails = "";
        }

        /// <summary>
        /// Sets error to -1 only when nothing more specific was recorded before the throw.
        /// errorDetails is always replaced by the text GB.GetException produces for the exception.
        /// </summary>
        private static void PrepareException(ref int error, ref string errorDetails, Exception ex)
        {
            if (error == 0) error = -1;
            errorDetails = GB.GetException(ex);
        }

        /// <summary>
        /// Both bounds are inclusive. NotBefore and NotAfter are local times, so they are compared
        /// with DateTime.Now rather than UTC.
        /// </summary>
        public static Boolean IsOk(X509Certificate2 cert)
        {
            DateTime currentDate = DateTime.Now;
            return ((currentDate >= cert.NotBefore) && (currentDate <= cert.NotAfter));
        }

        /// <summary>
        /// Opens the current user's personal store and lists only the certificates whose validity
        /// period includes the current moment. It shows the system selection dialog owned by
        /// hwndParent and returns the single chosen certificate. If the user cancels or picks
        /// nothing, it records E01 and throws.
        /// </summary>
        private X509Certificate2 SelectCertificate(ref int error, IntPtr hwndParent, String title, String message)
        {
            X509Store st = null;
            try
            {
                st = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // OpenExistingOnly makes Open fail instead of creating the store when it does not
                // exist.
                st.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection selectCertificatesList = new X509Certificate2Collection();

                foreach (var cert in st.Certificates)
                {
                    if (IsOk(cert)) //usuwanie wygasłych certyfikatów
                        selectCertificatesList.Add(cert);
                }

                // SingleSelection limits the dialog to one certificate, so only index 0 of the
                // result is ever used.
                X509Certificate2Collection selectedCertificates =
                    X509Certificate2UI.SelectFromCollection(selectCertificatesList, title, message, X509SelectionFlag.SingleSelection, hwndParent);

                // Cancelling the dialog yields an empty collection, which is reported as E01
                // rather than returning null.
                if (selectedCertificates.Count == 0) throw new Exception(GetErrorMessage(ref error, ErrorCode.E01NieWybranoCertyfikatu));

                return selectedCertificates[0];
            }
            finally
            {
                // The store is closed on every path, including after the E01 throw.
                st?.Close();
            }
        }

        private string GetCertificateName(X509Certificate2 cert)
        {
            string certificateName = cert.Subject;
            // Takes the text after the first "CN=" up to the next comma. For example, "CN=Jan,
            // O=X" gives "Jan". If "CN" is absent, the subject is returned as it is.
            int cnIndex = certificateName.IndexOf("CN", StringComparison.Ordinal);
            // localNameIndex stays -1 when no comma follows "CN", and the name then runs to the
            // end of the subject. For example, "O=X, CN=Jan" gives cnIndex 5 and the length 11-5-3
            // = 3, so the result is "Jan".
            int localNameIndex = cnIndex > -1 ? certificateName.IndexOf(",", cnIndex, StringComparison.Ordinal) : -1;
            if (cnIndex > -1) certificateName =
                certificateName.Substring(cnIndex + 3, localNameIndex > -1 ? localNameIndex - cnIndex - 3 : certificateName.Length - cnIndex - 3);

            return certificateName;
        }

        /// <summary>
        /// Looks up one certificate in the current user's personal store by thumbprint. A null or
        /// empty thumbprint records E05, and no match records E02; both then throw. When several
        /// certificates match, the first one is returned.
        /// </summary>
        private X509Certificate2 GetCertificate(ref int error, string thumbprint)
        {
            X509Store st = null;
            try
            {
                if (thumbprint == null) throw new Exception(GetErrorMessage(ref error, ErrorCode.E05BrakCertyfikatu));
                if (thumbprint.Length == 0) throw new Exception(GetErrorMessage(ref error, ErrorCode.E05BrakCertyfikatu));

                st = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                st.Open(OpenFlags.OpenExistingOnly);

                // validOnly is false, so expired or untrusted certificates are still found here,
                // unlike in the dialog list built by SelectCertificate.
                X509Certificate2Collection foundCertList =
                    st.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

                if (foundCertList.Count == 0) throw new Exception(GetErrorMessage(ref error, ErrorCode.E02NieZnalezionoCertyfikatu));

                return foundCertList[0];
            }
            finally
            {
                st?.Close();
            }
        }

        /// <summary>
        /// Returns the current moment in UTC as zero-padded "YYYY-MM-DDThh:mm:ssZ" with whole
        /// seconds. SignDocumentWithXadesBes uses it for xades:SigningTime.
        /// </summary>
        private static string DateTimeToCanonicalRepresentation()
        {
            DateTime dateTime = DateTime.Now.ToUniversalTime();
            return (dateTime.Year.ToString("0000") + "-" + dateTime.Month.ToString("00") + "-" +
                    dateTime.Day.ToString("00") + "T"
                    + dateTime.Hour.ToString("00") + ":" + dateTime.Minute.ToString("00") + ":" +
                    dateTime.Second.ToString("00") + "Z");
        }

        /// <summary>
        /// Dispatches to one of the two XAdES-BES builders, passing true for the SHA-256 variants.
        /// Any other SignType throws without recording a code, so the public caller reports -1.
        /// </summary>
        private String SignDocument(SignType signType, X509Certificate2 certificate, String document)
        {

            // Registers the RSA-SHA256 signature description under its XML-DSig URI so SignedXml
            // can resolve the SignatureMethod that the SHA-256 builders set. The registration runs
            // again on every SHA-256 call.
            if (signType == SignType.XadesBesSha256 || signType == SignType.XadesBesEDeklaracjeSha256)
                CryptoConfig.AddAlgorithm(typeof(RsaPkCs1Sha256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");

            switch (signType)
            {
                case SignType.XadesBesEDeklaracjeSha1:
                case SignType.XadesBesEDeklaracjeSha256: return SignDocumentWithXadesBesEDeklaracje(document, certificate, signType == SignType.XadesBesEDeklaracjeSha256);

                case SignType.XadesBesSha1:
                case SignType.XadesBesSha256: return SignDocumentWithXadesBes(document, certificate, signType == SignType.XadesBesSha256);
            }

            throw new Exception("Unknown SignType algorithm");
        }

        /// <summary>
        /// Returns the certificate's RSA private key. GetRSAPrivateKey gives null when the
        /// certificate has no RSA private key.
        /// </summary>
        private RSA GetSha256SigningKey(X509Certificate2 certificate)
        {
            return certificate.GetRSAPrivateKey();
        }

        /// <summary>
        /// Builds an enveloping signature: the new document's root is ds:Signature itself, one
        /// ds:Object holds the XAdES SignedProperties, and another ds:Object with Id "Dokument"
        /// holds a copy of the input document. Two references, "#SignedProperties-Id-1" and
        /// "#Dokument", are signed. The SignedInfo, SignatureValue and KeyInfo produced by
        /// SignedXml are then moved into the root ahead of the two objects. Unlike
        /// SignDocumentWithXadesBes, no SigningTime is written.
        /// </summary>
        private String SignDocumentWithXadesBesEDeklaracje(String document, X509Certificate2 certificate, Boolean useSha256)
        {
            String XADES_NS = "http://uri.etsi.org/01903/v1.3.2#";
            String DSIG_NS = "http://www.w3.org/2000/09/xmldsig#";

            XmlDocument originalDocument = new XmlDocument();
            originalDocument.LoadXml(document);

            XmlDocument signatureDocument = new XmlDocument();

            // The XML declaration names utf-8, which matches how the send methods encode the
            // returned string.
            signatureDocument.AppendChild(signatureDocument.CreateXmlDeclaration("1.0", "utf-8", null));

            // The Id "Signature-Id-1" is reused as SignedXml's Signature.Id and as the
            // QualifyingProperties Target, so all three must change together.
            XmlElement signatureElement = signatureDocument.CreateElement("ds:Signature", DSIG_NS);
            signatureElement.SetAttribute("Id", "Signature-Id-1");
            signatureDocument.AppendChild(signatureElement);

            KeyInfoX509Data issuerSerialData = new KeyInfoX509Data();
            X509IssuerSerial xis = new X509IssuerSerial
            {
                IssuerName = certificate.IssuerName.Name,
                SerialNumber = certificate.SerialNumber
            };
            // Passing the issuer and serial through KeyInfoX509Data and reading them back yields
            // the form that class stores. That form converts the hexadecimal
            // certificate.SerialNumber to decimal, and it is what goes into ds:X509SerialNumber.
            issuerSerialData.AddIssuerSerial(xis.IssuerName, xis.SerialNumber);

            xis = (X509IssuerSerial)issuerSerialData.IssuerSerials[0];

            // Create following xml for signature file:
            //<xades:QualifyingProperties ...>
            //<xades:SignedProperties ...>
            //<xades:SignedSignatureProperties>
            //<xades:SigningCertificate>
            //<xades:Cert>
            //<xades:CertDigest>
            //<ds:DigestMethod Algorithm="http://www.w3.org/2000/09/xmldsig#sha1"/>
            //<ds:DigestValue>XXX</ds:DigestValue>
            //</xades:CertDigest>
            //<xades:IssuerSerial>
            //<ds:X509IssuerName>CN=XX, C=PL</ds:X509IssuerName>
            //<ds:X509SerialNumber>XXXXXX</ds:X509SerialNumber>
            XmlElement qualifyingPropertiesElement = signatureDocument.CreateElement("xades:QualifyingProperties", XADES_NS);
            // Target links the qualifying properties to the enclosing ds:Signature by its Id.
            qualifyingPropertiesElement.SetAttribute("Target", "#Signature-Id-1");

            XmlElement signedPropertiesElement = signatureDocument.CreateElement("xades:SignedProperties", XADES_NS);
            // This Id is the target of the first Reference, "#SignedProperties-Id-1", so the
            // certificate digest and issuer serial under it are covered by the signature.
            signedPropertiesElement.SetAttribute("Id", "SignedProperties-Id-1");
            qualifyingPropertiesElement.AppendChild(signedPropertiesElement);

            XmlElement signedSignaturePropertiesElement = signatureDocument.CreateElement("xades:SignedSignatureProperties", XADES_NS);
            signedPropertiesElement.AppendChild(signedSignaturePropertiesElement);

            XmlElement signingCertificateElement = signatureDocument.CreateElement("xades:SigningCertificate", XADES_NS);
            signedSignaturePropertiesElement.AppendChild(signingCertificateElement);

            XmlElement certElement = signatureDocument.CreateElement("xades:Cert", XADES_NS);
            signingCertificateElement.AppendChild(certElement);

            XmlElement certDigestElement = signatureDocument.CreateElement("xades:CertDigest", XADES_NS);
            certElement.AppendChild(certDigestElement);

            XmlElement digestMethodElement = signatureDocument.CreateElement("ds:DigestMethod", DSIG_NS);
            XmlAttribute algorithmAttribute = signatureDocument.CreateAttribute("Algorithm");

            if (useSha256)
                algorithmAttribute.Value = "http://www.w3.org/2001/04/xmlenc#sha256";
            else
                algorithmAttribute.Value = "http://www.w3.org/2000/09/xmldsig#sha1";

            digestMethodElement.Attributes.Append(algorithmAttribute);
            certDigestElement.AppendChild(digestMethodElement);

            XmlElement digestValueElement = signatureDocument.CreateElement("ds:DigestValue", DSIG_NS);

            Byte[] certificateHash;

            // The certificate digest algorithm must agree with the DigestMethod URI written just
            // above. SHA-256 pairs with xmlenc#sha256 and SHA-1 pairs with xmldsig#sha1.
            if (useSha256)
                certificateHash = new SHA256CryptoServiceProvider().ComputeHash(certificate.RawData);
            else
                certificateHash = new SHA1CryptoServiceProvider().ComputeHash(certificate.RawData);

            // The digest of the DER-encoded certificate is stored as Base64 text.
            XmlText digestValueText = signatureDocument.CreateTextNode(Convert.ToBase64String(certificateHash));
            digestValueElement.AppendChild(digestValueText);

            certDigestElement.AppendChild(digestValueElement);

            XmlElement issuerSerialElement = signatureDocument.CreateElement("xades:IssuerSerial", XADES_NS);
            certElement.AppendChild(issuerSerialElement);

            XmlElement issuerNameElement = signatureDocument.CreateElement("ds:X509IssuerName", DSIG_NS);
            // The issuer name comes from the round-tripped xis, so it matches the value the
            // IssuerSerial pair was built from.
            XmlText issuerNameText = signatureDocument.CreateTextNode(xis.IssuerName);
            issuerNameElement.AppendChild(issuerNameText);
            issuerSerialElement.AppendChild(issuerNameElement);

            XmlElement issuerSerialNumberElement = signatureDocument.CreateElement("ds:X509SerialNumber", DSIG_NS);
            XmlText issuerSerialNumberText = signatureDocument.CreateTextNode(xis.SerialNumber);
            issuerSerialNumberElement.AppendChild(issuerSerialNumberText);
            issuerSerialElement.AppendChild(issuerSerialNumberElement);

            // The XAdES object is attached before signing so that its Id can be resolved while
            // ComputeSignature runs.
            XmlElement xadesObjectElement = signatureDocument.CreateElement("ds:Object", DSIG_NS);
            xadesObjectElement.AppendChild(qualifyingPropertiesElement);
            signatureElement.AppendChild(xadesObjectElement);

            // ImportNode makes a deep copy owned by signatureDocument. That is required because
            // nodes from another XmlDocument cannot be appended directly.
            XmlElement contentElement = (XmlElement)signatureDocument.ImportNode(originalDocument.DocumentElement, true);

            XmlElement documentElement = signatureDocument.CreateElement("ds:Object", DSIG_NS);
            // The Id "Dokument" is what the second Reference, "#Dokument", points to. The signed
            // content is therefore the whole imported document inside this element.
            documentElement.SetAttribute("Id", "Dokument");
            documentElement.AppendChild(contentElement);
            signatureElement.AppendChild(documentElement);
            // End of deklaracje custom part

            KeyInfo keyInfo = new KeyInfo();
            KeyInfoX509Data keyInfoData = new KeyInfoX509Data();
            keyInfoData.AddCertificate(certificate);
            keyInfo.AddClause(keyInfoData);

            // SignedXml is built over signatureDocument so that both Id-based references resolve
            // inside it. SignedInfo is canonicalized with inclusive C14N before it is signed.
            var signedXml = new SignedXml(signatureDocument)
            {
                Signature =
                {
                    Id = "Signature-Id-1"
                },

                SignedInfo =
                {
                    CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl
                }
            };

            // SHA-256 sets the rsa-sha256 method explicitly and uses the RSA key from
            // GetRSAPrivateKey. The SHA-1 path leaves SignatureMethod to SignedXml's default and
            // uses the PrivateKey property.
            if (useSha256)
            {
                signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                signedXml.SigningKey = GetSha256SigningKey(certificate);
            }
            else
                signedXml.SigningKey = certificate.PrivateKey;

            signedXml.KeyInfo = keyInfo;

            // The Type URI marks this reference as pointing at XAdES SignedProperties.
            Reference reference = new Reference("#SignedProperties-Id-1")
            {
                Type = "http://uri.etsi.org/01903#SignedProperties"
            };

            // The SHA-1 path leaves DigestMethod unset, so SignedXml's default digest applies to
            // both references.
            if (useSha256)
                reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

            signedXml.AddReference(reference);

            // This reference has no transforms, so the Object element with Id "Dokument" is
            // digested in canonical form as it stands.
            Reference reference2 = new Reference("#Dokument");

            if (useSha256)
                reference2.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

            signedXml.AddReference(reference2);

            // Digests both referenced elements, then signs the canonical SignedInfo. The objects
            // must already be in the tree at this point.
            signedXml.ComputeSignature();

            // GetXml returns a separate Signature element holding SignedInfo, SignatureValue and
            // KeyInfo. No objects were added through SignedXml, so it holds nothing else.
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            // The two objects are detached first and appended again after the moved children. This
            // produces the order SignedInfo, SignatureValue, KeyInfo, XAdES object, document
            // object.
            signatureElement.RemoveChild(xadesObjectElement);
            signatureElement.RemoveChild(documentElement);

            // ToList takes a snapshot, because removing nodes while enumerating the live
            // ChildNodes list would skip entries.
            foreach (var node in xmlDigitalSignature.ChildNodes.Cast<XmlNode>().ToList())
            {
                xmlDigitalSignature.RemoveChild(node);
                signatureElement.AppendChild(node);
            }
            signatureElement.AppendChild(xadesObjectElement);
            signatureElement.AppendChild(documentElement);

            return signatureDocument.OuterXml;
        }

        /// <summary>
        /// Builds an enveloped signature: the ds:Signature element is appended as the last child of
        /// the input document's root. It signs two references: the whole document with the
        /// enveloped-signature transform, and the XAdES SignedProperties held in a ds:Object inside
        /// the signature. Unlike the enveloping variant, SignedProperties here also carries a UTC
        /// SigningTime.
        /// </summary>
        private String SignDocumentWithXadesBes(String document, X509Certificate2 certificate, Boolean useSha256)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(document);
            doc.PreserveWhitespace = true;

            KeyInfo keyInfo = new KeyInfo();
            KeyInfoX509Data keyInfoData = new KeyInfoX509Data();
            keyInfoData.AddCertificate(certificate);
            keyInfo.AddClause(keyInfoData);

            // Signature.Id is "Signature-Id-1", the value the QualifyingProperties Target refers
            // to.
            HSSignedXml signedXml = new HSSignedXml(doc)
            {
                Signature =
                {
                    Id = "Signature-Id-1"
                },

                SignedInfo =
                {
                    CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl
                }
            };

            if (useSha256)
            {
                signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                signedXml.SigningKey = GetSha256SigningKey(certificate);
            }
            else
                signedXml.SigningKey = certificate.PrivateKey;

            signedXml.KeyInfo = keyInfo;

            String XADES_NS = "http://uri.etsi.org/01903/v1.3.2#";
            String DSIG_NS = "http://www.w3.org/2000/09/xmldsig#";

            KeyInfoX509Data issuerSerialData = new KeyInfoX509Data();
            X509IssuerSerial xis = new X509IssuerSerial
            {
                IssuerName = certificate.IssuerName.Name,
                SerialNumber = certificate.SerialNumber
            };
            issuerSerialData.AddIssuerSerial(xis.IssuerName, xis.SerialNumber);

            xis = (X509IssuerSerial)issuerSerialData.IssuerSerials[0];

            XmlElement qualifyingPropertiesElement = doc.CreateElement("xades", "QualifyingProperties", XADES_NS);
            qualifyingPropertiesElement.SetAttribute("Target", "#Signature-Id-1");

            XmlElement signedPropertiesElement = doc.CreateElement("xades", "SignedProperties", XADES_NS);
            // The Id "my_signed_properties_id" is what reference2 points to. Changing one without
            // the other breaks the reference.
            signedPropertiesElement.SetAttribute("Id", "my_signed_properties_id");
            qualifyingPropertiesElement.AppendChild(signedPropertiesElement);

            XmlElement signedSignaturePropertiesElement = doc.CreateElement("xades", "SignedSignatureProperties", XADES_NS);
            signedPropertiesElement.AppendChild(signedSignaturePropertiesElement);

            XmlElement signingTimeElement = doc.CreateElement("xades", "SigningTime", XADES_NS);
            // The signing time is taken once here, in UTC to the second, and becomes part of the
            // signed properties.
            XmlText signingTimeText = doc.CreateTextNode(DateTimeToCanonicalRepresentation());
            signingTimeElement.AppendChild(signingTimeText);
            signedSignaturePropertiesElement.AppendChild(signingTimeElement);

            XmlElement signingCertificateElement = doc.CreateElement("xades", "SigningCertificate", XADES_NS);
            signedSignaturePropertiesElement.AppendChild(signingCertificateElement);

            XmlElement certElement = doc.CreateElement("xades", "Cert", XADES_NS);
            signingCertificateElement.AppendChild(certElement);

            XmlElement certDigestElement = doc.CreateElement("xades", "CertDigest", XADES_NS);
            certElement.AppendChild(certDigestElement);

            XmlElement digestMethodElement = doc.CreateElement("ds", "DigestMethod", DSIG_NS);
            XmlAttribute algorithmAttribute = doc.CreateAttribute("Algorithm");

            if (useSha256)
                algorithmAttribute.Value = "http://www.w3.org/2001/04/xmlenc#sha256";
            else
                algorithmAttribute.Value = "http://www.w3.org/2000/09/xmldsig#sha1";

            digestMethodElement.Attributes.Append(algorithmAttribute);
            certDigestElement.AppendChild(digestMethodElement);

            XmlElement digestValueElement = doc.CreateElement("ds", "DigestValue", DSIG_NS);

            Byte[] certificateHash;

            if (useSha256)
                certificateHash = new SHA256CryptoServiceProvider().ComputeHash(certificate.RawData);
            else
                certificateHash = new SHA1CryptoServiceProvider().ComputeHash(certificate.RawData);

            XmlText digestValueText = doc.CreateTextNode(Convert.ToBase64String(certificateHash));
            digestValueElement.AppendChild(digestValueText);

            certDigestElement.AppendChild(digestValueElement);

            XmlElement issuerSerialElement = doc.CreateElement("xades", "IssuerSerial", XADES_NS);
            certElement.AppendChild(issuerSerialElement);

            XmlElement issuerNameElement = doc.CreateElement("ds", "X509IssuerName", DSIG_NS);
            XmlText issuerNameText = doc.CreateTextNode(xis.IssuerName);
            issuerNameElement.AppendChild(issuerNameText);
            issuerSerialElement.AppendChild(issuerNameElement);

            XmlElement issuerSerialNumberElement = doc.CreateElement("ds", "X509SerialNumber", DSIG_NS);
            XmlText issuerSerialNumberText = doc.CreateTextNode(xis.SerialNumber);
            issuerSerialNumberElement.AppendChild(issuerSerialNumberText);
            issuerSerialElement.AppendChild(issuerSerialNumberElement);

            // ds:Root is only a temporary parent: its ChildNodes, the QualifyingProperties, become
            // the DataObject content. The ds:Root wrapper itself does not appear in the output.
            XmlElement dsObject = doc.CreateElement("ds", "Root", DSIG_NS);
            dsObject.AppendChild(qualifyingPropertiesElement);

            System.Security.Cryptography.Xml.DataObject dataObject = new System.Security.Cryptography.Xml.DataObject
            {
                Data = dsObject.ChildNodes
            };
            // Adding the DataObject places a ds:Object inside the signature. SignedXml can then
            // find "#my_signed_properties_id" there when it computes the digests.
            signedXml.AddObject(dataObject);

            // An empty Uri refers to the whole containing document. The enveloped transform
            // removes the Signature element from what is digested, so appending it afterwards
            // leaves the digest unchanged.
            Reference reference = new Reference { Uri = "" };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            if (useSha256)
                reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

            signedXml.AddReference(reference);

            Reference reference2 = new Reference
            {
                Uri = "#my_signed_properties_id",
                Type = "http://uri.etsi.org/01903#SignedProperties"
            };
            // The signed properties are canonicalized with exclusive C14N, so namespace
            // declarations from outside the element do not enter the digest.
            reference2.AddTransform(new XmlDsigExcC14NTransform());
            if (useSha256)
                reference2.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

            signedXml.AddReference(reference2);

            signedXml.ComputeSignature();

            XmlElement signature = signedXml.GetXml();

            // GetXml builds the element independently of doc, so it is imported before being
            // appended under the root element.
            doc.DocumentElement?.AppendChild(doc.ImportNode(signature, true));

            return doc.OuterXml;
        }

        //in case ssl security is allowed (for backward compatibility TLS1.2 recommended)
        private bool ValidateServerCertificate(Object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            // With no configured subject data, only a certificate free of any SSL policy error is
            // accepted.
            if (_mSslData.Length == 0) return errors == SslPolicyErrors.None;

            bool success = true;
            string[] certData = cert.Subject.Split(',');
            // Each comma-separated part of the server's subject is trimmed and compared with the
            // _mSslData part at the same position, and any mismatch fails the check. For example,
            // subject "CN=a, O=b" against "CN=a,O=b" passes.
            for (int i = 0; i < certData.Length; i++)
            {
                string[] sslData = _mSslData.Split(','); //rozdzielenie ciągu po przecinku

                if (!sslData.Any(unused => sslData[i].Trim().Equals(certData[i].Trim()))) //sprawdzenie czy występuje
                    success = false;
            }
            // E07 is only recorded in _mError; the boolean returned decides whether the TLS
            // connection goes ahead.
            if (!success) GetErrorMessage(ref _mError, ErrorCode.E07NiepoprawnyCertyfikatSsl);
            return success;
        }

        /// <summary>
        /// Expects the document's root to be the ds:Signature element itself, as
        /// SignDocumentWithXadesBesEDeklaracje produces. SignedXml is created without a containing
        /// document, so the references are resolved against the objects loaded from that element.
        /// CheckSignature checks the signature with the key carried in KeyInfo.
        /// </summary>
        private bool VerifySignedDocumentWithXadesBesEDeklaracje(string document)
        {

            XmlDocument doc = new XmlDocument();
            // PreserveWhitespace keeps the text exactly as it was signed. Dropping whitespace
            // would change the canonical form and the digests.
            doc.PreserveWhitespace = true;
            doc.LoadXml(document);

            SignedXml signedXml = new SignedXml();
            signedXml.LoadXml(doc.DocumentElement);

            return signedXml.CheckSignature();
        }

        /// <summary>
        /// Checks an enveloped signature against the whole document, using the first element whose
        /// tag name is "Signature". When the document has no such element, nodeList[0] is null and
        /// LoadXml throws. The public VerifySignedDocument then reports that as an error.
        /// </summary>
        private bool VerifySignedDocumentWithXadesBes(String document)
        {

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(document);

            SignedXml signedXml = new SignedXml(doc);

            XmlNodeList nodeList = doc.GetElementsByTagName("Signature");

            signedXml.LoadXml((XmlElement)nodeList[0]);

            return signedXml.CheckSignature();
        }

        /// <summary>
        /// Sends an already signed document to the gateway at url and returns the reference id and
        /// status from the response. A true result means a response arrived, not that the status
        /// reports acceptance. Transport or service failures come back as error -1 with the
        /// exception text.
        /// </summary>
        public bool SendDocument(SignType signType, String url, int timeOut, String signedDocument, out String refId, out int status,out String statusDescription, out int error, out String errorDetails)
        {
            bool success = false;

            ClearError(out error, out errorDetails);

            refId = "";
            status = 0;
            statusDescription = "";
            _mError = 0;

            try
            {
                // The document is sent as UTF-8, the encoding its XML declaration names.
                byte[] signDoc = Encoding.UTF8.GetBytes(signedDocument);

                // ServicePointManager settings are static, so this callback and TLS 1.2 also apply
                // to every later HTTPS request in the process.
                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; //TLS security protocol

                GateService gateService = new GateService(url);
                // -1 keeps the GateService default timeout; any other value replaces it.
                if (timeOut != -1)
                    gateService.Timeout = timeOut;

                sendDocument sendDocumentType = new sendDocument
                {
                    document = signDoc
                };
                sendDocumentResponse sendDocumentResponse = gateService.sendDocument(sendDocumentType);

                // The three response fields are copied unchanged. statusOpis becomes
                // statusDescription.
                refId = sendDocumentResponse.refId;
                status = sendDocumentResponse.status;
                statusDescription = sendDocumentResponse.statusOpis;


                success = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
            }

            return success;
        }

        /// <summary>
        /// Works like SendDocument but also sends an attachment given as Base64 text. The
        /// attachment is decoded before any connection is made.
        /// </summary>
        public bool SendDocumentWithAttachment(SignType signType, String url, int timeOut, String signedDocument, String attachment_B64, out String refId, out int status, out String statusDescription, out int error, out String errorDetails)

        {
            bool success = false;

            refId = "";
            status = 0;
            statusDescription = "";
            ClearError(out error, out errorDetails);
            _mError = 0;

            try
            {
                byte[] signDoc = Encoding.UTF8.GetBytes(signedDocument);
                // Invalid Base64 throws FormatException here, so nothing is sent and the error is
                // -1.
                byte[] signAttachment = Convert.FromBase64String(attachment_B64);

                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; //TLS security protocol

                GateService gateService = new GateService(url);
                if (timeOut != -1)
                    gateService.Timeout = timeOut;

                sendDocumentWithAttachment sendDocumentType = new sendDocumentWithAttachment
                {
                    document = signDoc,
                    attachment = signAttachment

                };

                sendDocumentWithAttachmentResponse sendDocumentWithAttachmentResponse = gateService.sendDocumentWithAttachment(sendDocumentType);

                refId = sendDocumentWithAttachmentResponse.refId;
                status = sendDocumentWithAttachmentResponse.status;
                statusDescription = sendDocumentWithAttachmentResponse.statusOpis;

                success = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
            }

            return success;

        }

        /// <summary>
        /// Works like SendDocument for a document that carries no signature, using the gateway's
        /// sendUnsignDocument operation.
        /// </summary>
        public bool SendUnsignDocument(String url, int timeOut, String document, out String refId, out int status, out String statusDescription, out int error, out String errorDetails)
        {
            bool success = false;
            ClearError(out error, out errorDetails);

            refId = "";
            status = 0;
            statusDescription = "";
            _mError = 0;

            try
            {
                byte[] documentBytes = Encoding.UTF8.GetBytes(document);

                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; //TLS security protocol

                GateService gateService = new GateService(url);
                if (timeOut != -1)
                    gateService.Timeout = timeOut;

                sendUnsignDocument sendDocumentType = new sendUnsignDocument
                {
                    document = documentBytes
                };

                sendUnsignDocumentResponse sendDocumentResponse = gateService.sendUnsignDocument(sendDocumentType);

                refId = sendDocumentResponse.refId;
                status = sendDocumentResponse.status;
                statusDescription = sendDocumentResponse.statusOpis;

                success = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
            }

            return success;
        }


        /// <summary>
        /// Asks the gateway for the UPO of a previously sent document, identified by refId. upo
        /// stays null unless a response arrives, and is then whatever the response carries.
        /// </summary>
        public bool RequestUpo(String url, int timeOut, String refId, out int status, out String statusDescription, out String upo, out int error, out String errorDetails)
        {
            bool success = false;
            ClearError(out error, out errorDetails);

            status = 0;
            statusDescription = "";
            upo = null;
            _mError = 0;
            try
            {
                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; //TLS security protocol

                GateService gateService = new GateService(url);
                if (timeOut != -1)
                    gateService.Timeout = timeOut;

                requestUPO requestType = new requestUPO
                {
                    refId = refId
                };

                requestUPOResponse requestResponse = gateService.requestUPO(requestType);

                status = requestResponse.status;
                statusDescription = requestResponse.statusOpis;
                upo = requestResponse.upo;

                success = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
            }

            return success;
        }

        /// <summary>
        /// Signs document with the certificate whose thumbprint is passed in certificate, taken
        /// from the current user's store. A null document gives E04, and a null certificate gives
        /// E05. An unknown thumbprint gives E02, and a certificate without a private key gives E03.
        /// A malformed XML document fails inside the signer and reports -1.
        /// </summary>
        public bool SignDocument(SignType signType, String document, String certificate, out String signedDocument, out int error, out String errorDetails)
        {
            bool success = false;
            signedDocument = null;
            ClearError(out error, out errorDetails);

            try
            {
                if (document == null) throw new Exception(GetErrorMessage(ref error, ErrorCode.E04BrakDokumentu));
                if (certificate == null) throw new Exception(GetErrorMessage(ref error, ErrorCode.E05BrakCertyfikatu));
                // GetCertificate records E05 or E02 itself before throwing, so these codes reach
                // the caller unchanged.
                X509Certificate2 cert = GetCertificate(ref error, certificate);

                if (cert.HasPrivateKey == false) throw new Exception(GetErrorMessage(ref error, ErrorCode.E03BrakKluczaPrywatnego));

                signedDocument = SignDocument(signType, cert, document);

                success = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
            }

            return success;
        }

        /// <summary>
        /// Signs with a certificate supplied as PFX bytes at pfxDataPtr instead of from the store.
        /// The bytes are copied into a managed array, so the caller keeps ownership of its buffer.
        /// The PFX output of GetPfxBytesFromFile and GetPfxBytesFromStorage, exported without a
        /// password, fits this constructor.
        /// </summary>
        public bool SignDocumentByDatabaseCert(SignType signType, String document, IntPtr pfxDataPtr, Int32 pfxDataLength, out String signedDocument, out int error, out String errorDetails)
        {
            bool success = false;
            signedDocument = null;

            ClearError(out error, out errorDetails);

            try
            {
                if (document == null) throw new Exception(GetErrorMessage(ref error, ErrorCode.E04BrakDokumentu));
                // A negative pfxDataLength makes the array allocation throw, which is reported as
                // -1.
                var data = new byte[pfxDataLength];
                Marshal.Copy(pfxDataPtr, data, 0, pfxDataLength);
                // Without a password only PFX data that has no password is accepted.
                X509Certificate2 cert = new X509Certificate2(data);

                if (cert.HasPrivateKey == false) throw new Exception(GetErrorMessage(ref error, ErrorCode.E03BrakKluczaPrywatnego));

                signedDocument = SignDocument(signType, cert, document);

                success = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
            }

            return success;
        }

        /// <summary>
        /// Shows the certificate dialog and returns the chosen certificate's thumbprint and its CN
        /// name. Cancelling returns false with E01, and thumbprint stays null.
        /// </summary>
        public bool SelectCertificate(IntPtr hwndParent, String pTitle, String pMessage, out String thumbprint, out String certificateName, out int error, out String errorDetails)
        {
            bool success = false;
            thumbprint = null;
            certificateName = "";
            ClearError(out error, out errorDetails);

            try
            {
                X509Certificate2 certificate = SelectCertificate(ref error, hwndParent, pTitle, pMessage);
                if (certificate != null)
                {
                    thumbprint = certificate.Thumbprint;
                    certificateName = GetCertificateName(certificate);
                }
                success = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
            }

            return success;
        }

        /// <summary>
        /// Resolves a thumbprint to the CN part of the certificate's subject. It fails with E05 or
        /// E02 as in GetCertificate.
        /// </summary>
        public bool GetCertificateName(String thumbprint, out String certificateName, out int error, out String errorDetails)
        {
            bool success = false;
            certificateName = "";
            ClearError(out error, out errorDetails);

            try
            {
                certificateName = GetCertificateName(GetCertificate(ref error, thumbprint));
                success = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
            }

            return success;
        }

        /// <summary>
        /// Gathers the certificate's friendly name, simple names, validity period, serial number
        /// and thumbprint into TCertyfikat and returns them as the XML string from
        /// GB.GetXmlStringUtf8. Skrot and Posiadacz both hold the subject's simple name, and
        /// Wystawiajacy holds the issuer's.
        /// </summary>
        public bool GetCertificateDetails(String thumbprint, out String tCertyfikatStr, out int error, out String errorDetails)
        {
            bool success = false;
            tCertyfikatStr = "";
            ClearError(out error, out errorDetails);

            try
            {
                X509Certificate2 cert = GetCertificate(ref error, thumbprint);
                TCertyfikat certyfikat = new TCertyfikat
                {
                    PrzyjaznaNazwa = cert.FriendlyName,
                    Skrot = cert.GetNameInfo(X509NameType.SimpleName, false),
                    ObowiazujeOd = DateTime.SpecifyKind(cert.NotBefore.ToUniversalTime(),DateTimeKind.Unspecified),
                    ObowiazujeDo = DateTime.SpecifyKind(cert.NotAfter.ToUniversalTime(), DateTimeKind.Unspecified),
                    CertyfikatIdent = new TCertyfikat.TCertyfikatIdent
                    {
                        NrSeryjny = Regex.Replace(cert.SerialNumber.ToLower(), ".{2}", "$0 "),
                        Wystawiajacy = cert.GetNameInfo(X509NameType.SimpleName, true),
                        Posiadacz = cert.GetNameInfo(X509NameType.SimpleName, false),
                        ThumbPrint = cert.Thumbprint
                    }
                };

                tCertyfikatStr = GB.GetXmlStringUtf8(certyfikat);
                success = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
            }

            return success;
        }

        /// <summary>
        /// Opens the system certificate details dialog, owned by hwndParent, for the certificate
        /// with the given thumbprint.
        /// </summary>
        public bool ShowCertificateDetails(IntPtr hwndParent, String certificate, out int error, out String errorDetails)
        {
            bool success = false;
            ClearError(out error, out errorDetails);

            try
            {
                X509Certificate2 cert = GetCertificate(ref error, certificate);
                X509Certificate2UI.DisplayCertificate(cert, hwndParent);
                success = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
            }

            return success;
        }

        /// <summary>
        /// status holds the verification result, while the return value only says whether
        /// verification ran. A signature that does not match gives true with status false. An
        /// unknown SignType returns false with error still 0 and empty details.
        /// </summary>
        public bool VerifySignedDocument(SignType signType, String signedDocument, out bool status, out int error, out String errorDetails)
        {
            bool success = false;
            status = false;
            ClearError(out error, out errorDetails);
            try
            {

                switch (signType)
                {
                    case SignType.XadesBesSha1:
                    case SignType.XadesBesSha256: status = VerifySignedDocumentWithXadesBes(signedDocument);
                        break;
                    case SignType.XadesBesEDeklaracjeSha1:
                    case SignType.XadesBesEDeklaracjeSha256: status = VerifySignedDocumentWithXadesBesEDeklaracje(signedDocument);
                        break;
                    default: return false;

                }
                success = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
            }

            return success;
        }

        /// <summary>
        /// Validates document against the schema read from schemaUrl, plus any inline or
        /// schemaLocation schemas the document names. Schema loading failures give E08, with the
        /// exception text as details. Validation events give E06, with all event messages as
        /// details. A document that is not well-formed throws while being read and gives -1.
        /// </summary>
        public bool ValidateXmlWithSchema(String schemaUrl, String document, out int error, out String errorDetails)
        {
            bool success = false;
            ClearError(out error, out errorDetails);

            try
            {
                // Set the validation settings.
                _mXmlValidatingErrors = 0;
                _mXmlErrors = "";

                XmlReaderSettings readerSettings;

                try
                {
                    readerSettings = new XmlReaderSettings();
                    readerSettings.ValidationEventHandler += settings_ValidationEventHandler;
                    readerSettings.ValidationType = ValidationType.Schema;
                    readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
                    readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
                    using (XmlReader schemaReader = XmlReader.Create(schemaUrl))
                        readerSettings.Schemas.Add(null, schemaReader);
                }
                catch (Exception ex)
                {
                    // Only the message of the schema exception is kept. The outer catch sees E08
                    // already set, so PrepareException keeps that code.
                    error = (int)ErrorCode.E08ProblemZSchemaXSD;
                    throw new Exception(ex.Message);
                }

                // The document is read as the text it already is, whatever encoding its XML
                // declaration names.
                using (var reader = XmlReader.Create(new StringReader(document), readerSettings))
                {
                    while (reader.Read());
                }

                // Validation events do not throw, so failures are only detected by checking the
                // count after the whole document has been read.
                if (_mXmlValidatingErrors > 0)
                {
                    errorDetails = _mXmlErrors;
                    throw new Exception(GetErrorMessage(ref error, ErrorCode.E06DokumentXmlNiePrzeszedlWalidacji));
                }

                success = true;
            }
            catch (Exception ex)
            {
                // For E06, errorDetails already holds the validation messages, and
                // PrepareException would replace them with the exception text.
                if (error != (int)ErrorCode.E06DokumentXmlNiePrzeszedlWalidacji)
                    PrepareException(ref error, ref errorDetails, ex);
            }

            return success;
        }

        /// <summary>
        /// Returns the certificate's validity bounds as local times. On failure both outputs stay
        /// at the time of the call.
        /// </summary>
        public bool GetCertificateValidity(String certificate, out DateTime dateFrom, out DateTime dateTo, out int error, out String errorDetails)
        {
            bool success = false;
            dateFrom = DateTime.Now;
            dateTo = DateTime.Now;
            ClearError(out error, out errorDetails);

            try
            {
                X509Certificate2 cert = GetCertificate(ref error, certificate);
                dateFrom = cert.NotBefore;
                dateTo = cert.NotAfter;
                success = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
            }

            return success;
        }

        /// <summary>
        /// Reports the version of the assembly that defines the runtime type of this instance.
        /// </summary>
        public string GetVersion() => GetType().Assembly.GetName().Version.ToString();

        // The bytes are copied to unmanaged memory, so the returned pointers stay valid after the
        // call; the caller releases each of them with Marshal.FreeHGlobal.
        private static IntPtr CopyToUnmanagedMemory(byte[] data)
        {
            IntPtr dataPtr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, dataPtr, data.Length);
            return dataPtr;
        }

        /// <summary>
        /// Loads a PFX file with its password and returns two unmanaged buffers: the certificate
        /// with its private key exported as PFX without a password, and the DER-encoded certificate
        /// alone. On any failure the method returns false with -1 and the exception text.
        /// </summary>
        public bool GetPfxBytesFromFile(string filePath, string filePassword, out IntPtr contextDataPtr,
            out int contextDataLength, out IntPtr pfxDataPtr, out int pfxDataLength, out int error, out string errorDetails)
        {
            contextDataPtr = new IntPtr();
            pfxDataPtr = new IntPtr();
            contextDataLength = 0;
            pfxDataLength = 0;
            ClearError(out error, out errorDetails);

            try
            {
                // Exportable is needed so that Export can include the private key in the PFX
                // bytes.
                X509Certificate2 certificate = new X509Certificate2(filePath, filePassword, X509KeyStorageFlags.Exportable);

                byte[] pfxData = certificate.Export(X509ContentType.Pfx);
                pfxDataPtr = CopyToUnmanagedMemory(pfxData);
                pfxDataLength = pfxData.Length;

                byte[] contextData = certificate.RawData;
                contextDataPtr = CopyToUnmanagedMemory(contextData);
                contextDataLength = contextData.Length;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Like GetPfxBytesFromFile, but takes the certificate from the current user's store by
        /// thumbprint. Export of a non-exportable key throws CryptographicException, which is
        /// rethrown in wrapped form.
        /// </summary>
        public bool GetPfxBytesFromStorage(string thumbprint, out IntPtr contextDataPtr, out int contextDataLength, out IntPtr pfxDataPtr,
            out int pfxDataLength, out int error, out string errorDetails)
        {
            contextDataPtr = new IntPtr();
            pfxDataPtr = new IntPtr();
            contextDataLength = 0;
            pfxDataLength = 0;
            ClearError(out error, out errorDetails);

            try
            {
                X509Certificate2 certificate = GetCertificate(ref error, thumbprint);
                byte[] pfxData = certificate.Export(X509ContentType.Pfx);
                pfxDataPtr = CopyToUnmanagedMemory(pfxData);
                pfxDataLength = pfxData.Length;

                byte[] contextData = certificate.RawData;
                contextDataPtr = CopyToUnmanagedMemory(contextData);
                contextDataLength = contextData.Length;
            }
            catch (CryptographicException cex)
            {
                // Creates an exception of the same type whose message asks the user to check that
                // the selected certificate is exportable. The original exception is kept as
                // InnerException, so both texts can appear in errorDetails.
                var exHandled = (Exception)Activator.CreateInstance(
                    cex.GetType(),
                    "Sprawdź czy wybrany z magazynu certyfikat jest eksportowalny!",cex);

                PrepareException(ref error, ref errorDetails, exHandled);
                return false;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the XSL stylesheet to sourceXml and returns the output as a string. Both inputs
        /// are encoded to UTF-8 bytes so that XmlReader parses them from streams. There is no error
        /// output, so a failure returns only the exception text in errorDetails.
        /// </summary>
        public bool GetHTML(string sourceXml, string xslStyleSheet, out string html, out string errorDetails)
        {
            html = string.Empty;
            errorDetails = string.Empty;
            // Create the XslCompiledTransform object.
            try
            {
                using (var styleSheetStream = new MemoryStream(Encoding.UTF8.GetBytes(xslStyleSheet)))
                using (var xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(sourceXml)))
                using (XmlReader styleSheetReader = XmlReader.Create(styleSheetStream))
                using (XmlReader reader = XmlReader.Create(xmlStream))
                {
                    XslCompiledTransform myXslTrans = new XslCompiledTransform();
                    myXslTrans.Load(styleSheetReader);
                    using (var stringWriter = new StringWriter())
                    {
                        // Cloning OutputSettings carries the stylesheet's xsl:output choices, such
                        // as the output method, into the writer.
                        XmlWriterSettings settings = myXslTrans.OutputSettings.Clone();
                        settings.Encoding = Encoding.UTF8;
                        using (var xrw = XmlWriter.Create(stringWriter, settings))
                        {
                            myXslTrans.Transform(reader, xrw);
                            html = stringWriter.ToString();
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // tmpError only satisfies PrepareException's signature and is discarded.
                int tmpError = 0;
                PrepareException(ref tmpError, ref errorDetails, ex);
                return false;
            }
        }

        /// <summary>
        /// Returns whether the store certificate with this thumbprint has a private key. A missing
        /// certificate also returns false, so callers tell the two cases apart by a nonzero error.
        /// </summary>
        public bool HasPrivateKey(string certificate, out int error, out string errorDetails)
        {
            ClearError(out error, out errorDetails);

            try
            {
                if (certificate == null) throw new Exception(GetErrorMessage(ref error, ErrorCode.E05BrakCertyfikatu));
                X509Certificate2 cert = GetCertificate(ref error, certificate);
                return cert.HasPrivateKey;
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true when using the certificate's RSA private key would require user
        /// interaction. A CNG key is checked directly through its UIPolicy. A CSP key is first
        /// opened through CNG, and if that fails, through the CSP with prompting disabled. Other or
        /// missing keys return false, and unexpected failures return false with error set.
        /// </summary>
        public bool HasPrivateKeyProtected(string certificate, out int error, out string errorDetails)
        {

            ClearError(out error, out errorDetails);

            try
            {
                if (certificate == null) throw new Exception(GetErrorMessage(ref error, ErrorCode.E05BrakCertyfikatu));
                var cert = GetCertificate(ref error, certificate);

                using (RSA key = cert.GetRSAPrivateKey())
                {
                    if (key is RSACng cng)
                        return cng.Key.UIPolicy.ProtectionLevel != CngUIProtectionLevels.None;

                    if (key is RSACryptoServiceProvider csp)
                    {
                        CspKeyContainerInfo cspInfo = csp.CspKeyContainerInfo;

                        try
                        {
                            // The container is opened in the same scope, machine or user, that the
                            // CSP key reports.
                            CngKeyOpenOptions options = cspInfo.MachineKeyStore ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None;
                            // This works only when the CSP's provider name is also usable through
                            // CNG. Otherwise CngKey.Open throws CryptographicException and the CSP
                            // path below runs.
                            CngProvider provider = new CngProvider(cspInfo.ProviderName);

                            using (var cngKey = CngKey.Open(cspInfo.KeyContainerName, provider, options))
                            {
                                return cngKey.UIPolicy.ProtectionLevel != CngUIProtectionLevels.None;
                            }
                        }
                        catch (CryptographicException)
                        { }

                        try
                        {
                            CspParameters cspParameters = new CspParameters
                            {
                                KeyContainerName = cspInfo.KeyContainerName,
                                KeyNumber = (int)cspInfo.KeyNumber,
                                ProviderType = cspInfo.ProviderType,
                                ProviderName = cspInfo.ProviderName,
                                Flags = CspProviderFlags.UseExistingKey | CspProviderFlags.NoPrompt
                            };

                            if (cspInfo.MachineKeyStore)
                            {
                                cspParameters.Flags |= CspProviderFlags.UseMachineKeyStore;
                            }

                            using (var csp2 = new RSACryptoServiceProvider(cspParameters))
                            {
                                // This will throw if there is a prompt.
                            }

                            // The container opened without a prompt, so the key is reported as not
                            // protected.
                            return false;
                        }
                        catch (CryptographicException ex)
                        {
                            // The one HResult checked here is taken to mean the key needs user
                            // interaction. Any other failure is rethrown to the outer catch and
                            // reported as an error.
                            if (ex.HResult == unchecked((int)0x80090022))
                                return true;

                            throw;
                        }
                    }

                    // Reached when the key is neither RSACng nor RSACryptoServiceProvider,
                    // including when GetRSAPrivateKey returned null.
                    return false;
                }
            }
            catch (Exception ex)
            {
                PrepareException(ref error, ref errorDetails, ex);
                return false;
            }
        }

    }
}
