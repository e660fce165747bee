/*
 * Encrypts and decrypts UTF-8 text with AES. Each call derives the key and IV from key1 and key2
 * through Rfc2898DeriveBytes with the fixed Salt and 1000 iterations, so decryption only works
 * with the same two strings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CaldeTia.DataStore.Data
{
    /// <summary>
    /// Symmetric text encryption (AES) with a key derived from two strings; the result is Base64.
    /// </summary>
    public static class Security
    {
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("CaldeTia.DataStore");

        public static string EncryptString(string text, string key1, string key2)
        {
            using (var aes = CreateAes(key1, key2))
            using (var encryptor = aes.CreateEncryptor())
            {
                var data = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string DecryptString(string text, string key1, string key2)
        {
            // A hash that is not set yet decrypts to an empty text.
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            using (var aes = CreateAes(key1, key2))
            using (var decryptor = aes.CreateDecryptor())
            {
                // Convert.FromBase64String throws FormatException when the text is not Base64.
                var data = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static Aes CreateAes(string key1, string key2)
        {
            var aes = Aes.Create();
            // The keys are joined with '|' and a null counts as empty, so ("a", null) and ("a",
            // "") give the same key.
            using (var derive = new Rfc2898DeriveBytes((key1 ?? "") + "|" + (key2 ?? ""), Salt, 1000))
            {
                // The first 32 bytes become a 256-bit key and the next 16 the IV, so equal inputs
                // always give the same key and IV.
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
            }
            return aes;
        }
    }
}
