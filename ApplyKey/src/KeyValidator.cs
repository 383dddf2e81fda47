/*
 * Parses and checks a binary license laid out as a 4-byte marker, a 16-byte identity, a 2-byte
 * length with the key bytes, and a 2-byte length with the RSA signature. The marker and both
 * length fields are byte-reversed before a native read. The data must end exactly after the
 * signature, and a KeyModel is returned only if the SHA-512 signature verifies against the
 * imported public key blob.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace ApplyKey
{
    public class KeyValidator
    {
        private const int MinLicenseLength = 22;
        private const int Mask = 1414288385;
        private readonly byte[] _publicKey;

        public KeyValidator(string publicKey)
        {
            _publicKey = Convert.FromBase64String(publicKey);
        }

        public KeyModel Parse(Span<byte> licenseSpan)
        {
            // This copy is taken before ValidateMask and GetLength reverse slices in place, so the
            // signature is checked over the bytes as received.
            var licenseBuffer = new ReadOnlySpan<byte>(licenseSpan.ToArray());

            // 22 is 4 + 16 + 2, the bytes up to the end of the key length field.
            if (licenseSpan == null || licenseSpan.Length < MinLicenseLength)
            {
                return null;
            }

            var offset = 0;
            var maskSpan = licenseSpan.Slice(offset, 4);
            offset += 4;

            if (!ValidateMask(maskSpan))
            {
                return null;
            }
            
            var identitySpan = licenseSpan.Slice(offset, 16);
            offset += 16;

            var identity = new Guid(identitySpan);
            
            var keyLength = GetLength(licenseSpan, offset, 2);
            offset += 2;

            var keyBuffer = GetByteContent(licenseSpan, offset, keyLength);
            offset += keyLength;
            
            var signatureLength = GetLength(licenseSpan, offset, 2);
            offset += 2;

            var signatureBuffer = GetByteContent(licenseSpan, offset, signatureLength);
            offset += signatureLength;

            // Rejects trailing bytes. For example, a 32-byte key and a 256-byte signature need
            // exactly 4+16+2+32+2+256 = 312 bytes.
            if (licenseSpan.Length != offset)
            {
                return null;
            }

            if (!VerifySignature(licenseBuffer, offset, signatureBuffer))
            {
                return null;
            }
            
            return new KeyModel(identity, keyBuffer);
        }

        private bool ValidateMask(Span<byte> maskSpan)
        {
            // Reverses in place, which also alters licenseSpan. On a little-endian host this reads
            // the marker as big-endian.
            maskSpan.Reverse();
            
            return MemoryMarshal.Read<int>(maskSpan) == Mask;
        }

        private int GetLength(Span<byte> licenseSpan, int offset, int length)
        {
            var localSpan = licenseSpan.Slice(offset, length);
            localSpan.Reverse();

            return MemoryMarshal.Read<short>(localSpan);
        }

        private byte[] GetByteContent(Span<byte> licenseSpan, int offset, int length)
        {
            return licenseSpan.Slice(offset, length).ToArray();
        }

        private bool VerifySignature(ReadOnlySpan<byte> licenseSpan, int offset, byte[] signatureArray)
        {
            RSACryptoServiceProvider rsa = null;
            SHA512 sha = null;

            try
            {
                rsa = new RSACryptoServiceProvider
                {
                    PersistKeyInCsp = false
                };

                sha = new SHA512Managed();
                rsa.ImportCspBlob(_publicKey);

                // Hashes everything before the signature length field; in the 312-byte example
                // that is 312 - 2 - 256 = 54 bytes.
                var dataHash = sha.ComputeHash(licenseSpan.ToArray(), 0, offset - 2 - signatureArray.Length);

                return rsa.VerifyHash(dataHash, "SHA512", signatureArray);
            }
            catch (Exception)
            {
                // Any failure to import the key, hash or verify counts as an invalid signature.
                return false;
            }
            finally
            {
                rsa?.Dispose();
                sha?.Dispose();
            }
        }
    }
}
