/*
 * Encrypts and decrypts strings with Rijndael-CBC using a token as the only secret. The key comes
 * from Rfc2898DeriveBytes with the token as both password and salt, and the IV comes from the
 * token's first 16 characters. The URL variants wrap Encrypt and Decrypt and swap the Base64
 * characters that are awkward in URLs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Selriza.Windows.Security.Crypt
{
    public static class StringEncryption
    {
        /// <summary>
        /// Base64 never produces '_', '!' or '-', so this mapping is one-to-one and DecryptFromURL
        /// can reverse it exactly.
        /// </summary>
        public static string EncryptForURL(this string str, string token)
        {
            string result = Encrypt(str, token);

            result = result.Replace("=", "_");
            result = result.Replace("/", "!");
            result = result.Replace("+", "-");

            return result;
        }
        public static string DecryptFromURL(this string str, string token)
        {
            str = str.Replace("_", "=");
            str = str.Replace("!", "/");
            str = str.Replace("-", "+");

            return Decrypt(str, token);
        }
        /// <summary>
        /// Empty or null text gives an empty string. A token shorter than 8 characters returns the
        /// text unencrypted, and a null token throws.
        /// </summary>
        public static string Encrypt(this string str, string token)
        {
            if (string.IsNullOrEmpty(str))
                return string.Empty;

            if (token.Length < 8)
                return str;

            // The IV uses exactly 16 characters of the token. For example, the 10-character token
            // "abcdefghij" becomes "000000abcdefghij", and longer tokens are cut to their first 16
            // characters.
            string iv = token;
            if (iv.Length > 16)
                iv = iv.Substring(0, 16);
            else if (iv.Length < 16)
                iv = iv.PadLeft(16, '0');

            var clearBytes = Encoding.UTF8.GetBytes(str);
            // Rfc2898DeriveBytes rejects salts shorter than 8 bytes, which the token-length check
            // above rules out.
            var key = new Rfc2898DeriveBytes(token, Encoding.ASCII.GetBytes(token)).GetBytes(256 / 8);

            // Zero padding adds no length marker, which is why Decrypt turns padding off and trims
            // trailing NUL characters instead.
            var r = new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.Zeros
            };

            var ct = r.CreateEncryptor(key, Encoding.ASCII.GetBytes(iv));

            byte[] encryptedBinary;

            using (var ms = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(ms, ct, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(clearBytes, 0, clearBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    encryptedBinary = ms.ToArray();
                    cryptoStream.Close();
                }
                ms.Close();
            }

            return Convert.ToBase64String(encryptedBinary);
        }
        /// <summary>
        /// Mirrors Encrypt, with the same empty-text and short-token rules. Input that is not
        /// Base64 throws a FormatException.
        /// </summary>
        public static string Decrypt(this string str, string token)
        {
            if (string.IsNullOrEmpty(str))
                return string.Empty;

            if (token.Length < 8)
                return str;

            string iv = token;
            if (iv.Length > 16)
                iv = iv.Substring(0, 16);
            else if (iv.Length < 16)
                iv = iv.PadLeft(16, '0');

            var cipherBytes = Convert.FromBase64String(str);
            var key = new Rfc2898DeriveBytes(token, Encoding.ASCII.GetBytes(token)).GetBytes(256 / 8);

            var r = new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.None
            };

            var rt = r.CreateDecryptor(key, Encoding.ASCII.GetBytes(iv));

            var amstream = new MemoryStream(cipherBytes);
            var cstream = new CryptoStream(amstream, rt, CryptoStreamMode.Read);
            var fromEncrypt = new byte[cipherBytes.Length];
            var dbytes = cstream.Read(fromEncrypt, 0, fromEncrypt.Length);
            amstream.Close();
            cstream.Close();

            // Strips the zero padding, which also removes any NUL characters that ended the
            // original text.
            return Encoding.UTF8.GetString(fromEncrypt, 0, dbytes).TrimEnd("\0".ToCharArray());

        }
    }
}
