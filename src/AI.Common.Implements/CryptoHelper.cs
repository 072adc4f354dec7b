using System;
using System.Security.Cryptography;
using System.Text;

namespace AI.Common.Implements
{
    /// <summary>
    /// Encrypts model files with AES under the library's own key, and hashes them.
    /// </summary>
    public static class CryptoHelper
    {
        /// <summary>
        /// The key is the SHA-256 of a fixed string, which gives 32 bytes and so AES-256, and it is
        /// the same on every run.
        /// </summary>
        private static readonly byte[] _key = SHA256.HashData(Encoding.UTF8.GetBytes("AI.Common.Implements model file key"));

        /// <summary>
        /// AES-CBC with a random IV, which leads the result.
        /// </summary>
        public static byte[] AESEncrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                aes.GenerateIV();
                // A fresh IV is used for each call, so encrypting the same data twice gives
                // different output. The IV's 16 bytes lead the result.
                byte[] cipher = aes.EncryptCbc(data, aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return result;
            }
        }

        /// <summary>
        /// The inverse of <see cref="AESEncrypt"/>.
        /// </summary>
        public static byte[] AESDecrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                // BlockSize is 128 bits, so the first 16 bytes are taken as the IV. Input shorter
                // than that throws when sliced, and wrong padding makes DecryptCbc throw.
                int ivLength = aes.BlockSize / 8;
                return aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength));
            }
        }

        /// <summary>
        /// The SHA-256 of the data as hex.
        /// </summary>
        public static string ComputeHashCode(byte[] data)
        {
            // Convert.ToHexString returns upper-case hex, so the result is 64 characters.
            return Convert.ToHexString(SHA256.HashData(data));
        }
    }
}
