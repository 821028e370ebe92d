using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml;
using Xunit;

namespace eDeklaracje.Tests
{
    /// <summary>
    /// Classes in the "Store" collection never run in parallel and share one StoreFixture.
    /// </summary>
    [Collection("Store")]
    public class CertificateTests
    {
        /// <summary>
        /// Shaped like a thumbprint, but matches no certificate in the store.
        /// </summary>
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

        // A native caller keeps the returned pointers where the GC does not look and reads the
        // bytes later, after collections have handed freed managed memory out again.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IntPtr[] PfxBytesFromFile(out int contextLength, out int pfxLength)
        {
            Assert.True(_library.GetPfxBytesFromFile(_store.PathOf("signer.pfx"), StoreFixture.Password, out IntPtr context, out contextLength, out IntPtr pfx, out pfxLength, out _, out string details), details);
            return new[] { context, pfx };
        }

        /// <summary>
        /// Kept out of line like PfxBytesFromFile, so the call's locals are gone before the
        /// collection runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IntPtr[] PfxBytesFromStorage(out int contextLength, out int pfxLength)
        {
            Assert.True(_library.GetPfxBytesFromStorage(_store.Signer.Thumbprint, out IntPtr context, out contextLength, out IntPtr pfx, out pfxLength, out _, out string details), details);
            return new[] { context, pfx };
        }

        // Reads the bytes only after a collection and new allocations have taken up any freed
        // managed memory, then frees them as the caller must.
        private void AssertHeldBytesAreTheSignersCertificateAndPfx(IntPtr[] held, int contextLength, int pfxLength)
        {
            GC.Collect();
            // About 4 MB of 0xAA bytes, so memory freed by the collection is handed out again and
            // overwritten.
            var filler = new byte[4096][];
            for (int i = 0; i < filler.Length; i++)
                filler[i] = Enumerable.Repeat((byte)0xAA, 1000).ToArray();

            // The PFX check below assumes the two-byte length form 0x82, which needs pfxLength - 4
            // to be between 256 and 65535. For example, 2600 bytes give 30 82 0A 24.
            Assert.Equal(_store.Signer.RawData, Bytes(held[0], contextLength));
            // A PFX is one DER sequence that fills its bytes.
            Assert.Equal(new byte[] { 0x30, 0x82, (byte)((pfxLength - 4) >> 8), (byte)(pfxLength - 4) }, Bytes(held[1], 4));
            // FreeHGlobal matches memory from Marshal.AllocHGlobal; each pointer is freed exactly
            // once.
            Marshal.FreeHGlobal(held[0]);
            Marshal.FreeHGlobal(held[1]);
        }

        [Fact]
        public void CertificateNameIsItsCnOrElseItsSubject()
        {
            Assert.True(_library.GetCertificateName(_store.Signer.Thumbprint, out string name, out int error, out string details), details);
            Assert.Equal("Jan Kowalski", name);

            // NoCn has no CN, so its whole Subject string comes back.
            Assert.True(_library.GetCertificateName(_store.NoCn.Thumbprint, out name, out error, out details), details);
            Assert.Equal(_store.NoCn.Subject, name);

            // An empty thumbprint gives E05, kept apart from E02 for one that is not found.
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
            // NrSeryjny is compared as lower-case hex with any spaces removed, so "0A1B" matches
            // "0a 1b".
            Assert.Equal(_store.Signer.SerialNumber.ToLower(), ident["NrSeryjny"].InnerText.Replace(" ", ""));
            // The details carry UTC dates, while GetCertificateValidity gives NotBefore and
            // NotAfter unconverted.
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
            // A missing key is an answer, not a failure, so error stays 0.
            Assert.True(_library.HasPrivateKey(_store.Signer.Thumbprint, out int error, out string details), details);
            Assert.False(_library.HasPrivateKey(_store.NoKey.Thumbprint, out error, out details));
            Assert.Equal(0, error);
        }

        [Fact]
        public void HasPrivateKeyProtectedReportsWhatIsMissing()
        {
            // null gives E05, as an empty thumbprint does in GetCertificateName.
            Assert.False(_library.HasPrivateKeyProtected(null, out int error, out _));
            Assert.Equal((int)ErrorCode.E05BrakCertyfikatu, error);
            Assert.False(_library.HasPrivateKeyProtected(Unknown, out error, out _));
            Assert.Equal((int)ErrorCode.E02NieZnalezionoCertyfikatu, error);
        }

        [Fact]
        public void PfxFileGivesTheCertificateAndPfxBytes()
        {
            IntPtr[] held = PfxBytesFromFile(out int contextLength, out int pfxLength);
            AssertHeldBytesAreTheSignersCertificateAndPfx(held, contextLength, pfxLength);

            // A wrong password gives -1 rather than an ErrorCode value, and a non-empty message.
            Assert.False(_library.GetPfxBytesFromFile(_store.PathOf("signer.pfx"), "wrong", out _, out _, out _, out _, out int error, out string details));
            Assert.Equal(-1, error);
            Assert.NotEmpty(details);
        }

        [Fact]
        public void StoreGivesTheCertificateBytes()
        {
            IntPtr[] held = PfxBytesFromStorage(out int contextLength, out int pfxLength);
            AssertHeldBytesAreTheSignersCertificateAndPfx(held, contextLength, pfxLength);

            Assert.False(_library.GetPfxBytesFromStorage(Unknown, out _, out _, out _, out _, out int error, out _));
            Assert.Equal((int)ErrorCode.E02NieZnalezionoCertyfikatu, error);
        }
    }
}
