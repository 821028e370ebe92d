using System;
using System.Runtime.InteropServices;
using System.Xml;
using Xunit;

namespace eDeklaracje.Tests
{
    [Collection("Store")]
    public class CertificateTests
    {
        private const string Unknown = "00112233445566778899AABBCCDDEEFF00112233";
        private readonly StoreFixture _store;
        private readonly IEDeklaracje _library = new EDeklaracje();

        public CertificateTests(StoreFixture store)
        {
            _store = store;
        }

        private static byte[] Bytes(IntPtr data, int length)
        {
            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            return bytes;
        }

        [Fact]
        public void CertificateNameIsItsCnOrElseItsSubject()
        {
            Assert.True(_library.GetCertificateName(_store.Signer.Thumbprint, out string name, out int error, out string details), details);
            Assert.Equal("Jan Kowalski", name);

            Assert.True(_library.GetCertificateName(_store.NoCn.Thumbprint, out name, out error, out details), details);
            Assert.Equal(_store.NoCn.Subject, name);

            Assert.False(_library.GetCertificateName("", out name, out error, out details));
            Assert.Equal((int)ErrorCode.E05BrakCertyfikatu, error);
            Assert.False(_library.GetCertificateName(Unknown, out name, out error, out details));
            Assert.Equal((int)ErrorCode.E02NieZnalezionoCertyfikatu, error);
        }

        [Fact]
        public void CertificateDetailsDescribeTheCertificate()
        {
            Assert.True(_library.GetCertificateDetails(_store.Signer.Thumbprint, out string xml, out int error, out string details), details);

            var doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement ident = doc.DocumentElement["CertyfikatIdent"];
            Assert.Equal(_store.Signer.Thumbprint, ident["ThumbPrint"].InnerText);
            Assert.Equal("Jan Kowalski", ident["Posiadacz"].InnerText);
            Assert.Equal("Jan Kowalski", ident["Wystawiajacy"].InnerText);
            Assert.Equal(_store.Signer.SerialNumber.ToLower(), ident["NrSeryjny"].InnerText.Replace(" ", ""));
            Assert.Equal(_store.Signer.NotBefore.ToUniversalTime(), XmlConvert.ToDateTime(doc.DocumentElement["ObowiazujeOd"].InnerText, XmlDateTimeSerializationMode.Unspecified));
            Assert.Equal(_store.Signer.NotAfter.ToUniversalTime(), XmlConvert.ToDateTime(doc.DocumentElement["ObowiazujeDo"].InnerText, XmlDateTimeSerializationMode.Unspecified));
        }

        [Fact]
        public void CertificateValidityIsItsDates()
        {
            Assert.True(_library.GetCertificateValidity(_store.Signer.Thumbprint, out DateTime from, out DateTime to, out int error, out string details), details);
            Assert.Equal(_store.Signer.NotBefore, from);
            Assert.Equal(_store.Signer.NotAfter, to);
        }

        [Fact]
        public void HasPrivateKeyTellsWhetherTheStoreHasTheKey()
        {
            Assert.True(_library.HasPrivateKey(_store.Signer.Thumbprint, out int error, out string details), details);
            Assert.False(_library.HasPrivateKey(_store.NoKey.Thumbprint, out error, out details));
            Assert.Equal(0, error);
        }

        [Fact]
        public void HasPrivateKeyProtectedReportsWhatIsMissing()
        {
            Assert.False(_library.HasPrivateKeyProtected(null, out int error, out _));
            Assert.Equal((int)ErrorCode.E05BrakCertyfikatu, error);
            Assert.False(_library.HasPrivateKeyProtected(Unknown, out error, out _));
            Assert.Equal((int)ErrorCode.E02NieZnalezionoCertyfikatu, error);
        }

        [Fact]
        public void PfxFileGivesTheCertificateAndPfxBytes()
        {
            Assert.True(_library.GetPfxBytesFromFile(_store.PathOf("signer.pfx"), StoreFixture.Password, out IntPtr context, out int contextLength, out IntPtr pfx, out int pfxLength, out int error, out string details), details);
            Assert.Equal(_store.Signer.RawData, Bytes(context, contextLength));
            Assert.True(pfxLength > 0);

            Assert.False(_library.GetPfxBytesFromFile(_store.PathOf("signer.pfx"), "wrong", out context, out contextLength, out pfx, out pfxLength, out error, out details));
            Assert.Equal(-1, error);
            Assert.NotEmpty(details);
        }

        [Fact]
        public void StoreGivesTheCertificateBytes()
        {
            Assert.True(_library.GetPfxBytesFromStorage(_store.Signer.Thumbprint, out IntPtr context, out int contextLength, out IntPtr pfx, out int pfxLength, out int error, out string details), details);
            Assert.Equal(_store.Signer.RawData, Bytes(context, contextLength));

            Assert.False(_library.GetPfxBytesFromStorage(Unknown, out context, out contextLength, out pfx, out pfxLength, out error, out details));
            Assert.Equal((int)ErrorCode.E02NieZnalezionoCertyfikatu, error);
        }
    }
}
