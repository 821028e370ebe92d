/*
 * Checks signing and verification against the certificates StoreFixture puts in the store, shared
 * through the "Store" collection. Signing works either by thumbprint lookup in the store or from
 * PKCS#12 bytes pinned in memory. Signed results are checked with VerifySignedDocument, and each
 * missing or unusable input is matched to its ErrorCode.
 */
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace eDeklaracje.Tests
{
    [Collection("Store")]
    public class SigningTests
    {
        /// <summary>
        /// Shared with GatewayTests; its non-ASCII letters make the gateway digest depend on UTF-8,
        /// and its amount 1234.56 is what the tamper check changes.
        /// </summary>
        internal const string Declaration =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Deklaracja xmlns=\"http://crd.gov.pl/wzor/2023/12/29/13064/\">\n  <Naglowek><KodFormularza>PIT-37</KodFormularza><Rok>2024</Rok><Urzad>Urząd Skarbowy Łódź-Bałuty</Urzad></Naglowek>\n  <PozycjeSzczegolowe><P_29>1234.56</P_29></PozycjeSzczegolowe>\n</Deklaracja>";

        private readonly StoreFixture _store;
        private readonly IEDeklaracje _library = new EDeklaracje();

        public SigningTests(StoreFixture store)
        {
            _store = store;
        }

        [Theory]
        [InlineData(SignType.XadesBesSha1)]
        [InlineData(SignType.XadesBesSha256)]
        [InlineData(SignType.XadesBesEDeklaracjeSha1)]
        [InlineData(SignType.XadesBesEDeklaracjeSha256)]
        public void SignedDocumentVerifiesAndAChangedOneDoesNot(SignType signType)
        {
            // A good signature leaves error 0 and details exactly empty, not null.
            Assert.True(_library.SignDocument(signType, Declaration, _store.Signer.Thumbprint, out string signed, out int error, out string details), details);
            Assert.Equal(0, error);
            Assert.Equal("", details);

            Assert.True(_library.VerifySignedDocument(signType, signed, out bool valid, out error, out details), details);
            Assert.True(valid);

            // Changing one digit of the amount inside the signed content must make the signature
            // invalid while the verify call itself still succeeds; NotEqual proves the replacement
            // really happened.
            string changed = signed.Replace("1234.56", "9234.56");
            Assert.NotEqual(signed, changed);
            Assert.True(_library.VerifySignedDocument(signType, changed, out valid, out error, out details), details);
            Assert.False(valid);
        }

        [Fact]
        public void SignDocumentReportsWhatIsMissing()
        {
            // A null document gives E04 with details set to the enum member's name and signed left
            // null.
            Assert.False(_library.SignDocument(SignType.XadesBesSha1, null, _store.Signer.Thumbprint, out string signed, out int error, out string details));
            Assert.Equal((int)ErrorCode.E04BrakDokumentu, error);
            Assert.Equal("E04BrakDokumentu", details);
            Assert.Null(signed);

            // A null thumbprint gives E05.
            Assert.False(_library.SignDocument(SignType.XadesBesSha1, Declaration, null, out signed, out error, out details));
            Assert.Equal((int)ErrorCode.E05BrakCertyfikatu, error);

            // A well-formed thumbprint that matches no store certificate gives E02.
            Assert.False(_library.SignDocument(SignType.XadesBesSha1, Declaration, "00112233445566778899AABBCCDDEEFF00112233", out signed, out error, out details));
            Assert.Equal((int)ErrorCode.E02NieZnalezionoCertyfikatu, error);

            // NoKey is in the store without its private key, so it gives E03 and no document.
            Assert.False(_library.SignDocument(SignType.XadesBesSha1, Declaration, _store.NoKey.Thumbprint, out signed, out error, out details));
            Assert.Equal((int)ErrorCode.E03BrakKluczaPrywatnego, error);
            Assert.Null(signed);
        }

        private bool SignWithPfx(string pfxFile, string document, out string signed, out int error, out string details)
        {
            byte[] pfx = File.ReadAllBytes(_store.PathOf(pfxFile));
            // The bytes are pinned so the address passed to the library stays valid while it reads
            // pfx.Length bytes; finally frees the handle even when signing throws.
            GCHandle pinned = GCHandle.Alloc(pfx, GCHandleType.Pinned);
            try
            {
                return _library.SignDocumentByDatabaseCert(SignType.XadesBesSha256, document, pinned.AddrOfPinnedObject(), pfx.Length, out signed, out error, out details);
            }
            finally
            {
                pinned.Free();
            }
        }

        [Fact]
        public void PfxBytesSignAVerifiableDocument()
        {
            // The password-free PFX is used because this call passes no password.
            Assert.True(SignWithPfx("signer-nopass.pfx", Declaration, out string signed, out int error, out string details), details);
            Assert.True(_library.VerifySignedDocument(SignType.XadesBesSha256, signed, out bool valid, out error, out details), details);
            Assert.True(valid);
        }

        [Fact]
        public void SignDocumentByDatabaseCertReportsWhatIsMissing()
        {
            Assert.False(SignWithPfx("signer-nopass.pfx", null, out string signed, out int error, out _));
            Assert.Equal((int)ErrorCode.E04BrakDokumentu, error);

            // signer-nokey.pfx holds only the certificate, so signing reports E03 and yields no
            // document.
            Assert.False(SignWithPfx("signer-nokey.pfx", Declaration, out signed, out error, out _));
            Assert.Equal((int)ErrorCode.E03BrakKluczaPrywatnego, error);
            Assert.Null(signed);
        }
    }
}
