/*
 * Creates per-dataset encryption settings and encrypts or decrypts whole streams with AES into
 * byte arrays. InitSettings draws a new AES key and IV and fills the salt buffer with random
 * bytes. It then RSA-encrypts salt followed by key under the organization public key, while the IV
 * is returned as plain Base64. EncryptAsync and DecryptAsync rewind their input when possible, run
 * it through a CryptoStream with the caller's Aes object and buffer the result in memory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TaskMining.Portal.Client.TaskMining.Models.Dataset;
using UiPath.Portal.Client.TaskMining.Models;
using UiPath.TaskMining.Uploader.Core.Extensions;

namespace UiPath.TaskMining.Uploader.Core.Helpers
{
    public class EncryptionHelper
    {
        private static readonly RSAEncryptionPadding RsaEncryptionPadding = RSAEncryptionPadding.Pkcs1;
        private const string InvalidStreamPositionMessage = "Stream position is currently not at the beginning and stream does not support Seek";

        /// <summary>
        /// The caller's saltBytes array is overwritten in place. The encrypted blob is salt then
        /// key, so a reader splits it using KeySaltLength. With a 16-byte salt and the 32-byte
        /// default AES key, that is 48 bytes, which must fit the PKCS#1 limit of the RSA modulus
        /// length minus 11 bytes.
        /// </summary>
        public static DatasetEncryptionSettings InitSettings(byte[] saltBytes, OrganizationPublicKey keyBundle)
        {
            var aes = Aes.Create();
            var key = aes.Key;

            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(saltBytes);
            }

            var rsa = RSA.Create();
            rsa.FromXmlString(keyBundle.PubKeyXml);
            var saltAndKey = new byte[key.Length + saltBytes.Length];
            Buffer.BlockCopy(saltBytes, 0, saltAndKey, 0, saltBytes.Length);
            Buffer.BlockCopy(key, 0, saltAndKey, saltBytes.Length, key.Length);
            var keyEncrypted = Convert.ToBase64String(rsa.Encrypt(saltAndKey, RsaEncryptionPadding));

            return new DatasetEncryptionSettings
            {
                Iv = Convert.ToBase64String(aes.IV),
                KeyEncrypted = keyEncrypted,
                KeyVersion = keyBundle.Version,
                KeySaltLength = saltBytes.Length
            };
        }

        public static async Task<byte[]> EncryptAsync(Stream stream, Aes aes, CancellationToken cancellation = default)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (aes == null)
            {
                throw new ArgumentNullException(nameof(aes));
            }

            // A non-zero position is rewound when seeking is possible; otherwise the method throws
            // rather than encrypting only part of the input.
            if (stream.Position != 0)
            {
                if (stream.CanSeek)
                {
                    stream.Seek(0, SeekOrigin.Begin);
                }
                else
                {
                    throw new InvalidOperationException(InvalidStreamPositionMessage);
                }
            }

            // The using declarations dispose in reverse order (cryptoStream, memoryStream, then
            // encryptor), after the bytes have been read.
            using var encryptor = aes.CreateEncryptor();

            using var memoryStream = new MemoryStream();
            using var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

            await stream.CopyToAsync(cryptoStream);
            await cryptoStream.FlushAsync(cancellation);

            // Flushing the final block writes the padding block. With the default PKCS7 padding,
            // 100 input bytes become 112.
            if (!cryptoStream.HasFlushedFinalBlock)
            {
                cryptoStream.FlushFinalBlock();
            }

            // The output is rewound before ReadAsBytesAsync reads it.
            memoryStream.Position = 0;

            return await memoryStream.ReadAsBytesAsync();
        }

        public static async Task<byte[]> DecryptAsync(Stream stream, Aes aes, CancellationToken cancellation = default)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (aes == null)
            {
                throw new ArgumentNullException(nameof(aes));
            }

            if (stream.Position != 0)
            {
                if (stream.CanSeek)
                {
                    stream.Seek(0, SeekOrigin.Begin);
                }
                else
                {
                    throw new InvalidOperationException(InvalidStreamPositionMessage);
                }
            }

            var decryptor = aes.CreateDecryptor();
            using (var memoryStream = new MemoryStream())
            {
                // Disposing a read-mode CryptoStream also closes the caller's input stream.
                using (var cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                {
                    await cryptoStream.CopyToAsync(memoryStream);
                    await cryptoStream.FlushAsync(cancellation);

                    if (!cryptoStream.HasFlushedFinalBlock)
                    {
                        cryptoStream.FlushFinalBlock();
                    }

                    // ToArray copies the whole buffer regardless of position, so no rewind is
                    // needed here.
                    return memoryStream.ToArray();
                }
            }
        }
    }
}
