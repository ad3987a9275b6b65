/*
 * Encrypts and decrypts short strings with AES under a key derived the same way on every call, so
 * any encrypted value can be read back later. Each encryption gets a fresh IV, which travels in
 * front of the cipher text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Encrypts values kept in the ELSTER database (the certificate PIN) with AES; the result is
    /// Base64 of the random IV followed by the cipher text.
    /// </summary>
    public static class ElsterEncryption
    {
        private const string KeyPhrase = "Lannetra.Components.ElsterUtilities.ElsterEncryption";
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("ElsterDataServer");

        public static string EncryptString(string plainText)
        {
            using (var aes = CreateAes())
            using (var encryptor = aes.CreateEncryptor())
            {
                var plain = Encoding.UTF8.GetBytes(plainText);
                // With the default PKCS7 padding, a 4-byte PIN such as 1234 becomes 16 cipher
                // bytes; with the 16-byte IV in front that makes 32 bytes, or 44 Base64
                // characters.
                var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                var result = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                return Convert.ToBase64String(result);
            }
        }

        public static string DecryptString(string encryptedText)
        {
            var data = Convert.FromBase64String(encryptedText);
            using (var aes = CreateAes())
            {
                // The IV length is the block size in bytes, 128 / 8 = 16, so the first 16 decoded
                // bytes are the IV and the rest is cipher text.
                var iv = new byte[aes.BlockSize / 8];
                Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                }
            }
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            // PBKDF2 with 1000 iterations over a constant phrase and salt yields the same 32-byte
            // AES-256 key each time.
            using (var keyBytes = new Rfc2898DeriveBytes(KeyPhrase, Salt, 1000))
            {
                aes.Key = keyBytes.GetBytes(32);
            }
            // A random IV for encryption; DecryptString overwrites it with the stored one.
            aes.GenerateIV();
            return aes;
        }
    }
}
