/*
 * Encrypts and decrypts text with AES under the key and IV of an ATKey, taking UTF-8 bytes in and
 * giving Base64 text out. A string from Encrypt2String comes back only through Decrypt2String with
 * the same ATKey.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CALBEREL.Atlas.Cryptography
{
    /// <summary>
    /// Reversible encryption of stored secrets (passwords in configuration files): AES with the given key,
    /// the cipher text kept as Base64.
    /// </summary>
    public static class ATCryptographyBaseServices
    {
        public static string Encrypt2String(string a_plainText, ATKey a_key)
        {
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(a_key.Key, a_key.IV))
            {
                // Null is encrypted like an empty string, which still yields one padded cipher
                // block, so the result is never empty.
                byte[] plain = Encoding.UTF8.GetBytes(a_plainText ?? string.Empty);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static string Decrypt2String(string a_cipherText, ATKey a_key)
        {
            // Null or empty cipher text returns an empty string without using the key.
            if (string.IsNullOrEmpty(a_cipherText))
                return string.Empty;
            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(a_key.Key, a_key.IV))
            {
                byte[] cipher = Convert.FromBase64String(a_cipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
