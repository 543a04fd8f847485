/*
 * Builds self-signed certificates with BouncyCastle and wraps them through PKCS#12 into
 * X509Certificate2 objects that hold their private key. It then checks CertificateInspector's
 * verdict key for the validity window, the extended usages, a missing private key and a thumbprint
 * that cannot be found.
 */
using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
using X509ContentType = System.Security.Cryptography.X509Certificates.X509ContentType;
using X509KeyStorageFlags = System.Security.Cryptography.X509Certificates.X509KeyStorageFlags;
using CALBEREL.Atlas.Federation;
using Xunit;

namespace Tests.Federation
{
    /// <summary>
    /// Runs apart from, not in parallel with, the other "Federation" test classes.
    /// </summary>
    [Collection("Federation")]
    public class CertificateInspectorTests
    {
        /// <summary>
        /// A key whose private exponent exports with a leading zero byte (as about one key in a hundred does), so that each test
        /// of a stored certificate takes the key join that Mono's TLS library used to refuse for such keys.
        /// </summary>
        private static readonly Lazy<AsymmetricCipherKeyPair> s_pair = new Lazy<AsymmetricCipherKeyPair>(() =>
        {
            // Generated once and shared by every certificate; keys are drawn until the private
            // exponent has at most 1015 bits, so at least its top 9 of 1024 bits are zero and a
            // 128-byte export begins with a zero byte.
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            AsymmetricCipherKeyPair pair;
            do
            {
                pair = keys.GenerateKeyPair();
            }
            while (((RsaPrivateCrtKeyParameters)pair.Private).Exponent.BitLength > 1015);
            return pair;
        });

        /// <summary>
        /// Create maps ServerAuth to the server-authentication purpose and any other string to the
        /// client-authentication purpose.
        /// </summary>
        internal const string ServerAuth = "1.3.6.1.5.5.7.3.1", ClientAuth = "1.3.6.1.5.5.7.3.2";

        /// <summary>A self-signed certificate with its private key (made with BouncyCastle: Mono lacks CertificateRequest).</summary>
        internal static X509Certificate2 Create(DateTimeOffset a_from, DateTimeOffset a_to, params string[] a_usages)
        {
            var random = new SecureRandom();
            AsymmetricCipherKeyPair pair = s_pair.Value;
            var generator = new X509V3CertificateGenerator();
            var name = new X509Name("CN=fed.local.example");
            // Tick count as serial, so certificates made one after another differ.
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(a_from.UtcDateTime);
            generator.SetNotAfter(a_to.UtcDateTime);
            generator.SetPublicKey(pair.Public);
            // With no usages the extended key usage extension is left out, which the second
            // assertion shows still passes.
            if (a_usages.Length > 0)
            {
                var purposes = Array.ConvertAll(a_usages, u => u == ServerAuth ? KeyPurposeID.id_kp_serverAuth : KeyPurposeID.id_kp_clientAuth);
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(purposes));
            }
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", pair.Private, random));
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("key", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(certificate) });
            using (var stream = new MemoryStream())
            {
                store.Save(stream, "pw".ToCharArray(), random);
                // Loaded from the PKCS#12 bytes with password "pw" and Exportable, so the private
                // key comes along.
                return new X509Certificate2(stream.ToArray(), "pw", X509KeyStorageFlags.Exportable);
            }
        }

        [Fact]
        public void OnlyACurrentCertificateWithKeyAndTlsUsagesPasses()
        {
            // The checks the activation and the daily health check rest on.
            var inspector = new CertificateInspector();
            var now = DateTimeOffset.Now;
            const string server = ServerAuth, client = ClientAuth;

            Assert.True(inspector.IsValid(Create(now.AddDays(-1), now.AddDays(30), server, client)).Item1);
            Assert.True(inspector.IsValid(Create(now.AddDays(-1), now.AddDays(30))).Item1);

            Assert.Equal("ids_CertificateValidation_NotAfter", inspector.IsValid(Create(now.AddDays(-30), now.AddDays(-1))).Item2.Key);
            Assert.Equal("ids_CertificateValidation_NotBefore", inspector.IsValid(Create(now.AddDays(1), now.AddDays(30))).Item2.Key);
            Assert.Equal("ids_CertificateValidation_ClientAuthentication", inspector.IsValid(Create(now.AddDays(-1), now.AddDays(30), server)).Item2.Key);
            Assert.Equal("ids_CertificateValidation_ServerAuthentication", inspector.IsValid(Create(now.AddDays(-1), now.AddDays(30), client)).Item2.Key);

            // Exporting as Cert keeps only the public part.
            var publicOnly = new X509Certificate2(Create(now.AddDays(-1), now.AddDays(30)).Export(X509ContentType.Cert));
            Assert.Equal("ids_CertificateValidation_DoesNotContainPrivateKey", inspector.IsValid(publicOnly).Item2.Key);
            // A thumbprint the inspector does not find.
            Assert.Equal("ids_CertificateValidation_NotFound", inspector.ValidateCertificate("00112233445566778899AABBCCDDEEFF00112233").Item2.Key);
        }
    }
}
