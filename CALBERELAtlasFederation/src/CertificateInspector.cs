using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Visualization.Config;

namespace CALBEREL.Atlas.Federation
{
    /// <summary>
    /// Checks the module's own certificate: found in the machine's personal store by thumbprint, inside its validity
    /// period, with a readable private key, and usable for TLS server and client authentication.
    /// </summary>
    internal class CertificateInspector
    {
        private const string OidServerAuthentication = "1.3.6.1.5.5.7.3.1";
        private const string OidClientAuthentication = "1.3.6.1.5.5.7.3.2";

        public (bool, ATResourceString) ValidateCertificate(CFGFederationSettings a_settings)
        {
            return ValidateCertificate(a_settings?.CertificateThumbprint);
        }

        public (bool, ATResourceString) ValidateCertificate(string a_thumbprint)
        {
            try
            {
                X509Certificate2 certificate = GetOriginalCertificate(a_thumbprint);
                if (certificate == null)
                {
                    return (false, ResX.Ids_CertificateValidation_NotFoundObj(a_thumbprint));
                }
                return IsValid(certificate);
            }
            catch (Exception exc)
            {
                Log.Common.ERROR(exc);
                return (false, ResX.Ids_CertificateValidation_ExceptionObj(exc.Message));
            }
        }

        /// <summary>The certificate of a_thumbprint in the LocalMachine\My store; null when there is none.</summary>
        public X509Certificate2 GetOriginalCertificate(string a_thumbprint)
        {
            if (string.IsNullOrWhiteSpace(a_thumbprint))
            {
                return null;
            }

            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, a_thumbprint.Replace(" ", string.Empty), false);
                return found.Count == 0 ? null : WithMachineKey(found[0]);
            }
        }

        /// <summary>
        /// The store's certificate joined with its private key. Windows' store links a certificate to its key container;
        /// Mono's X509Store hands certificates out without their keys, which it keeps in the machine key store
        /// (/usr/share/.mono/keypairs) under the certificate's thumbprint. A key joins only where that container exists
        /// and holds the certificate's key pair; otherwise the certificate comes back as it was. The key joins as
        /// <see cref="MinimalRsa"/>: Mono hands a joined key to its TLS library as DER, which refuses a key value padded
        /// with a leading zero byte, as RSACryptoServiceProvider exports about one key in twenty-five.
        /// </summary>
        internal static X509Certificate2 WithMachineKey(X509Certificate2 a_certificate)
        {
            if (a_certificate == null || a_certificate.HasPrivateKey)
            {
                return a_certificate;
            }
            try
            {
                var key = new RSACryptoServiceProvider(new CspParameters
                {
                    KeyContainerName = a_certificate.Thumbprint,
                    Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey
                });
                using (RSA publicKey = a_certificate.GetRSAPublicKey())
                {
                    if (publicKey == null || !key.ExportParameters(false).Modulus.SequenceEqual(publicKey.ExportParameters(false).Modulus))
                    {
                        return a_certificate;
                    }
                }
                return a_certificate.CopyWithPrivateKey(new MinimalRsa(key));
            }
            catch (CryptographicException)
            {
                return a_certificate;
            }
        }

        /// <summary>A key whose private values are exported without leading zero bytes.</summary>
        private sealed class MinimalRsa : RSA
        {
            private readonly RSA m_key;

            public MinimalRsa(RSA a_key)
            {
                m_key = a_key;
                KeySizeValue = a_key.KeySize;
            }

            public override RSAParameters ExportParameters(bool a_includePrivateParameters)
            {
                RSAParameters parameters = m_key.ExportParameters(a_includePrivateParameters);
                if (a_includePrivateParameters)
                {
                    parameters.D = Minimal(parameters.D);
                    parameters.P = Minimal(parameters.P);
                    parameters.Q = Minimal(parameters.Q);
                    parameters.DP = Minimal(parameters.DP);
                    parameters.DQ = Minimal(parameters.DQ);
                    parameters.InverseQ = Minimal(parameters.InverseQ);
                }
                return parameters;
            }

            public override void ImportParameters(RSAParameters a_parameters) => m_key.ImportParameters(a_parameters);

            private static byte[] Minimal(byte[] a_value) => a_value?.SkipWhile(a_byte => a_byte == 0).ToArray();
        }

        public (bool, ATResourceString) IsValid(X509Certificate2 a_certificate)
        {
            DateTime now = DateTime.Now;
            if (a_certificate.NotBefore > now)
            {
                return (false, ResX.Ids_CertificateValidation_NotBeforeObj(a_certificate.NotBefore));
            }
            if (a_certificate.NotAfter < now)
            {
                return (false, ResX.Ids_CertificateValidation_NotAfterObj(a_certificate.NotAfter));
            }
            if (!a_certificate.HasPrivateKey)
            {
                return (false, ResX.Ids_CertificateValidation_DoesNotContainPrivateKeyObj);
            }
            try
            {
                using (AsymmetricAlgorithm key = (AsymmetricAlgorithm)a_certificate.GetRSAPrivateKey() ?? a_certificate.GetECDsaPrivateKey())
                {
                    if (key == null)
                    {
                        return (false, ResX.Ids_CertificateValidation_CantAccessPrivateKeyObj);
                    }
                }
            }
            catch (CryptographicException)
            {
                return (false, ResX.Ids_CertificateValidation_CantAccessPrivateKeyObj);
            }

            // Without an Extended Key Usage extension a certificate may be used for any purpose.
            X509EnhancedKeyUsageExtension usage = a_certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
            if (usage != null)
            {
                var oids = usage.EnhancedKeyUsages.Cast<Oid>().Select(oid => oid.Value).ToList();
                if (!oids.Contains(OidServerAuthentication))
                {
                    return (false, ResX.Ids_CertificateValidation_ServerAuthenticationObj);
                }
                if (!oids.Contains(OidClientAuthentication))
                {
                    return (false, ResX.Ids_CertificateValidation_ClientAuthenticationObj);
                }
            }
            return (true, null);
        }
    }
}
