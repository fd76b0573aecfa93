/*
 * Encrypt and Decrypt mirror each other around CreateAes, so output opens only with the key text
 * it was made with. A null key text counts as empty, and each call uses its own Aes object.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace galviNix
{
    /// <summary>
    /// AES (CBC, PKCS7) with a random IV written in front of the cipher bytes, Base64 encoded.
    /// The AES key is the SHA-256 of the key text; an empty key text means the tool's local key.
    /// </summary>
    public static class AesEncryptor
    {
        private const string LocalKey = "galviNix local key 7c41f0a2-5e9b-4d3a-a8e6-2f19c0b6d845";

        public static string Encrypt(string plainText, string key)
        {
            using (Aes aes = CreateAes(key))
            {
                // A fresh IV is made on each call, so the same text and key give different output
                // every time.
                aes.GenerateIV();
                using (MemoryStream output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(plain, 0, plain.Length);
                    }
                    // Read only after the CryptoStream is disposed, which flushes the last padded
                    // block. For example, 5 UTF-8 bytes pad to 16, so with the IV the output is 32
                    // bytes, or 44 Base64 characters.
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        public static string Decrypt(string cipherText, string key)
        {
            byte[] cipher = Convert.FromBase64String(cipherText);
            using (Aes aes = CreateAes(key))
            {
                // BlockSize is in bits, so 128 / 8 gives the 16-byte IV that Encrypt wrote first.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(cipher, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // A wrong key or altered text usually fails the PKCS7 check here and throws
                    // CryptographicException.
                    byte[] plain = decryptor.TransformFinalBlock(cipher, iv.Length, cipher.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 yields 32 bytes, so the key is AES-256 whatever the key text's length.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(key) ? LocalKey : key));
            }
            return aes;
        }
    }
}
