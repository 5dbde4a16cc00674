// Stand-in for the in-house Wsf.Crypto library, which no registry serves: string encryption with
// DPAPI (ProtectedData, current-user scope) and the caller's entropy, as Base64 text; the Aes pair
// (for platforms without DPAPI) uses AES with a key made from the entropy and a random IV.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Wsf.Crypto
{
    public static class CryptoExtensions
    {
        public static string Encrypt(this string plainText, byte[] entropy)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Throws FormatException when the text is not Base64, i.e. was never encrypted.
        /// </summary>
        public static string Decrypt(this string cipherText, byte[] entropy)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(cipherText), entropy, DataProtectionScope.CurrentUser));
        }
    
        public static string EncryptAes(this string plainText, byte[] entropy)
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(entropy);
                var plain = Encoding.UTF8.GetBytes(plainText);
                var cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                var result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        public static string DecryptAes(this string cipherText, byte[] entropy)
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                var data = Convert.FromBase64String(cipherText);
                aes.Key = sha.ComputeHash(entropy);
                aes.IV = data.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }
}
