using System;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace UploaderApp.Tests
{
    /// <summary>
    /// Under Mono, Microsoft.IdentityModel.Tokens 5.x fails to verify RS256 signatures: it reopens the key's
    /// RSACryptoServiceProvider under another provider type, which Mono refuses ("Keyset does not exist"). This verifies
    /// them with RSA.VerifyData, as the framework does on Windows, so that the sign-in's identity tokens are checked here too.
    /// </summary>
    internal sealed class MonoSignatures : ICryptoProvider
    {
        public static void InstallOnMono()
        {
            if (Type.GetType("Mono.Runtime") != null)
            {
                CryptoProviderFactory.Default.CustomCryptoProvider = new MonoSignatures();
            }
        }

        public bool IsSupportedAlgorithm(string algorithm, params object[] args) =>
            algorithm == SecurityAlgorithms.RsaSha256 && args.Length > 1 && (args[0] is JsonWebKey || args[0] is RsaSecurityKey) &&
            args[1] is bool willCreateSignatures && !willCreateSignatures;

        public object Create(string algorithm, params object[] args) => new Verifier((SecurityKey)args[0], algorithm);

        public void Release(object cryptoInstance)
        {
        }

        private sealed class Verifier : SignatureProvider
        {
            private readonly RSAParameters _parameters;

            public Verifier(SecurityKey key, string algorithm) : base(key, algorithm)
            {
                _parameters = key is JsonWebKey jwk
                    ? new RSAParameters { Modulus = Base64UrlEncoder.DecodeBytes(jwk.N), Exponent = Base64UrlEncoder.DecodeBytes(jwk.E) }
                    : ((RsaSecurityKey)key).Rsa?.ExportParameters(false) ?? ((RsaSecurityKey)key).Parameters;
            }

            public override byte[] Sign(byte[] input) => throw new NotSupportedException();

            public override bool Verify(byte[] input, byte[] signature)
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(_parameters);
                    return rsa.VerifyData(input, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }

            protected override void Dispose(bool disposing)
            {
            }
        }
    }
}
