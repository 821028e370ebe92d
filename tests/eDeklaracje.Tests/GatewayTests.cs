/*
 * Runs the library's gateway calls against GateStub.exe, which GateFixture starts under mono on a
 * loopback port, one process per test class through IClassFixture. GatewayTests also uses the
 * certificate store of the "Store" collection: it signs the shared declaration with the store's
 * signer, sends it, then asks for the UPO with the returned reference id. Each UPO check therefore
 * depends on a send earlier in the same test. Failures are expected as a false result with error
 * -1 and non-empty details.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace eDeklaracje.Tests
{
    /// <summary>
    /// The gateway stand-in (stubs/GateStub) started on a free loopback port.
    /// </summary>
    public sealed class GateFixture : IDisposable
    {
        /// <summary>
        /// FreePort runs when the fixture is built, so the port is fixed before the process starts,
        /// and this URL is the process's only argument after the executable path.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        private readonly Process _process;

        public GateFixture()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GateStub.exe");
            // The executable path is quoted so a base directory with spaces stays one argument to
            // mono; standard output is redirected so the constructor can wait on it.
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Url)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the process writes its first line, taken as the sign that it is ready;
            // a null line means its output closed before any line, so the fixture fails instead of
            // letting tests reach a closed port.
            if (_process.StandardOutput.ReadLine() == null) throw new InvalidOperationException("The gateway stand-in did not start");
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port; the listener is stopped at once
            // so the caller can bind that port later.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }

    [Collection("Store")]
    public class GatewayTests : IClassFixture<GateFixture>
    {
        private const int TimeOut = 10000;
        private readonly StoreFixture _store;
        private readonly string _url;
        private readonly IEDeklaracje _library = new EDeklaracje();

        public GatewayTests(StoreFixture store, GateFixture gate)
        {
            _store = store;
            _url = gate.Url;
        }

        private string Signed()
        {
            // Every send signs afresh with the XAdES eDeklaracje SHA-256 type and the store
            // signer's thumbprint; details is the assertion message, so a signing failure shows
            // its cause.
            Assert.True(_library.SignDocument(SignType.XadesBesEDeklaracjeSha256, SigningTests.Declaration, _store.Signer.Thumbprint, out string signed, out _, out string details), details);
            return signed;
        }

        [Fact]
        public void SentDocumentIsAcceptedAndItsUpoNamesIt()
        {
            // A successful send gives error 0, status 100, the expected description and a
            // non-empty reference id, which the UPO request below needs.
            Assert.True(_library.SendDocument(SignType.XadesBesEDeklaracjeSha256, _url, TimeOut, Signed(), out string refId, out int status, out string description, out int error, out string details), details);
            Assert.Equal(0, error);
            Assert.Equal(100, status);
            Assert.Equal("Rozpoczęto przetwarzanie dokumentu", description);
            Assert.NotEmpty(refId);

            Assert.True(_library.RequestUpo(_url, TimeOut, refId, out status, out description, out string upo, out error, out details), details);
            Assert.Equal(200, status);
            // Status 200 and a NumerReferencyjny element holding the same reference id tie the UPO
            // to this send.
            Assert.Contains("<NumerReferencyjny>" + refId + "</NumerReferencyjny>", upo);
        }

        [Fact]
        public void SendDocumentWithAttachmentTakesBase64Only()
        {
            string signed = Signed();
            Assert.True(_library.SendDocumentWithAttachment(SignType.XadesBesEDeklaracjeSha256, _url, TimeOut, signed, Convert.ToBase64String(new byte[] { 1, 2, 3 }), out string refId, out int status, out _, out int error, out string details), details);
            Assert.Equal(100, status);
            Assert.NotEmpty(refId);

            // The same signed document with a non-Base64 attachment must return false with error
            // -1 and details set.
            Assert.False(_library.SendDocumentWithAttachment(SignType.XadesBesEDeklaracjeSha256, _url, TimeOut, signed, "not base64!", out refId, out status, out _, out error, out details));
            Assert.Equal(-1, error);
            Assert.NotEmpty(details);
        }

        [Fact]
        public void UnsignedDocumentIsAccepted()
        {
            Assert.True(_library.SendUnsignDocument(_url, TimeOut, SigningTests.Declaration, out string refId, out int status, out _, out int error, out string details), details);
            Assert.Equal(100, status);
            Assert.NotEmpty(refId);

            // The UPO names the digest of the bytes that came in: the declaration in UTF-8.
            Assert.True(_library.RequestUpo(_url, TimeOut, refId, out status, out _, out string upo, out error, out details), details);
            // SHA-256 over those bytes, Base64-encoded, is the exact element text expected, so any
            // change to the text or to its encoding before sending gives a different digest.
            using (var sha256 = SHA256.Create())
                Assert.Contains("<SkrotDokumentu>" + Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(SigningTests.Declaration))) + "</SkrotDokumentu>", upo);
        }

        [Fact]
        public void UnknownRefIdHasNoUpo()
        {
            // A reference id that no send returned is not an error: the call returns true with
            // status 300, the no-document description and a null UPO.
            Assert.True(_library.RequestUpo(_url, TimeOut, "0123456789abcdef0123456789abcdef", out int status, out string description, out string upo, out int error, out string details), details);
            Assert.Equal(300, status);
            Assert.Equal("Brak dokumentu", description);
            Assert.Null(upo);
        }

        [Fact]
        public void NothingListeningIsAnError()
        {
            // A fresh free port has nothing listening on it, so the call must fail with error -1
            // and details set.
            string nowhere = "http://127.0.0.1:" + GateFixture.FreePort() + "/";
            Assert.False(_library.SendUnsignDocument(nowhere, TimeOut, SigningTests.Declaration, out _, out _, out _, out int error, out string details));
            Assert.Equal(-1, error);
            Assert.NotEmpty(details);
        }
    }
}
