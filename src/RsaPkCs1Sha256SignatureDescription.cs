using System.Security.Cryptography;

namespace eDeklaracje
{
    /// <summary>
    /// RSA PKCS#1 v1.5 with SHA-256, registered with CryptoConfig for the
    /// http://www.w3.org/2001/04/xmldsig-more#rsa-sha256 URI so SignedXml can sign and check it.
    /// </summary>
    public class RsaPkCs1Sha256SignatureDescription : SignatureDescription
    {
        /// <summary>
        /// These are names that SignatureDescription's default factories look up in CryptoConfig;
        /// the digest is still created from DigestAlgorithm.
        /// </summary>
        public RsaPkCs1Sha256SignatureDescription()
        {
            KeyAlgorithm = typeof(RSA).FullName;
            DigestAlgorithm = typeof(SHA256Managed).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            var formatter = new RSAPKCS1SignatureFormatter(key);
            // Without a hash algorithm set, CreateSignature throws. The algorithm must be SHA-256
            // to match the digest created from DigestAlgorithm.
            formatter.SetHashAlgorithm("SHA256");
            return formatter;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            var deformatter = new RSAPKCS1SignatureDeformatter(key);
            deformatter.SetHashAlgorithm("SHA256");
            return deformatter;
        }
    }
}
