/*
 * Builds test certificates with openssl in a fresh temp folder, adds them to Mono's CurrentUser My
 * store, and takes them out again on Dispose. StoreCollection makes one instance shared by every
 * class in the "Store" collection, so all of them see the same certificates. The signer goes in
 * through certmgr together with its private key; the other three are added without keys through
 * X509Store. Dispose removes the four certificates, then the key-pair files added since
 * construction, then the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace eDeklaracje.Tests
{
    /// <summary>
    /// Certificates made with openssl and put into Mono's CurrentUser "My" store for the tests,
    /// taken out of it again afterwards.
    /// </summary>
    public sealed class StoreFixture : IDisposable
    {
        public const string Password = "test";

        /// <summary>Mono's key-pair store, where certmgr puts the keys of store certificates.</summary>
        private static readonly string KeyPairs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "keypairs");
        /// <summary>
        /// Snapshot taken before certmgr imports a key, so Dispose can tell the key files this
        /// fixture added from those already present.
        /// </summary>
        private readonly string[] _keyPairsBefore = Directory.Exists(KeyPairs) ? Directory.GetFiles(KeyPairs) : new string[0];

        /// <summary>
        /// A GUID in the name keeps separate runs from sharing a folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "edeklaracje-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>In the store with its private key.</summary>
        public readonly X509Certificate2 Signer;
        /// <summary>In the store without a private key.</summary>
        public readonly X509Certificate2 NoKey;
        /// <summary>In the store, its subject without a CN.</summary>
        public readonly X509Certificate2 NoCn;
        /// <summary>In the store, its validity ended.</summary>
        public readonly X509Certificate2 Expired;

        public StoreFixture()
        {
            Directory.CreateDirectory(Folder);
            Signer = MakeCertificate("signer", "/C=PL/O=Firma/CN=Jan Kowalski");
            // signer.pfx with the password, signer-nopass.pfx without one, signer-nokey.pfx without the key.
            const string legacy = "-keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1";
            // These options make openssl write the PKCS#12 files with SHA-1/3DES encryption and a
            // SHA-1 MAC instead of its defaults.
            Run("openssl", $"pkcs12 -export {legacy} -in signer.pem -inkey signer.key -passout pass:{Password} -out signer.pfx");
            // An empty pass: gives the file an empty export password.
            Run("openssl", $"pkcs12 -export {legacy} -in signer.pem -inkey signer.key -passout pass: -out signer-nopass.pfx");
            // -nokeys leaves the private key out of the file.
            Run("openssl", $"pkcs12 -export {legacy} -in signer.pem -nokeys -passout pass: -out signer-nokey.pfx");
            NoKey = MakeCertificate("nokey", "/C=PL/CN=Bez Klucza");
            NoCn = MakeCertificate("nocn", "/C=PL/O=Firma bez nazwy");
            // Expired reuses the nokey key pair, so only its validity period differs from NoKey.
            Run("openssl", "x509 -in nokey.pem -signkey nokey.key -days -1 -out expired.pem");
            Expired = new X509Certificate2(Path.Combine(Folder, "expired.pem"));

            // certmgr -add puts the certificate in the store and -importKey adds its private key
            // to the key-pair folder; both need the export password to open signer.pfx.
            Run("certmgr", "-add -c -p " + Password + " My signer.pfx");
            Run("certmgr", "-importKey -c -p " + Password + " My signer.pfx");
            // These three are loaded from PEM files holding only the certificate, so they go in
            // without private keys.
            WithStore(store => store.AddRange(new X509Certificate2Collection(new[] { NoKey, NoCn, Expired })));
        }

        public string PathOf(string fileName) => Path.Combine(Folder, fileName);

        /// <summary>
        /// A self-signed certificate with its key in NAME.key and NAME.pem.
        /// </summary>
        private X509Certificate2 MakeCertificate(string name, string subject)
        {
            // -nodes writes the key unencrypted, so later openssl and certmgr steps need no key
            // password.
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 3650 -subj \"{subject}\" -keyout {name}.key -out {name}.pem");
            return new X509Certificate2(PathOf(name + ".pem"));
        }

        private void Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Output and error text are kept so a non-zero exit code raises an exception that
                // shows the command and what it printed.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(program + " " + arguments + ": " + output);
            }
        }

        private static void WithStore(Action<X509Store> action)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // ReadWrite is needed for adding and removing; Close in finally runs even when the
            // action throws.
            store.Open(OpenFlags.ReadWrite);
            try { action(store); }
            finally { store.Close(); }
        }

        public void Dispose()
        {
            WithStore(store => store.RemoveRange(new X509Certificate2Collection(new[] { Signer, NoKey, NoCn, Expired })));
            foreach (string keyPair in Directory.GetFiles(KeyPairs).Except(_keyPairsBefore)) File.Delete(keyPair);
            // The recursive delete takes the PEM, key and PFX files along with the folder.
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("Store")]
    public class StoreCollection : ICollectionFixture<StoreFixture>
    {
    }
}
