// Stand-in for the in-house Wsf.Crypto library, which no registry serves: string encryption with
// DPAPI (ProtectedData, current-user scope) and the caller's entropy, as Base64 text.
using System;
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
    }
}
