/*
 * Encrypts and decrypts text with Windows DPAPI in the current user's scope plus a fixed entropy,
 * so only the same Windows user can decrypt the result, which is stored as Base64. Null or empty
 * input yields an empty string in both directions.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MEC.Outlook.Core
{
    /// <summary>
    ///   Encrypts the user's credentials for the user's settings (data protection, current user).
    /// </summary>
    public static class Crypto
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MEC.Outlook.SpamTag");

        public static string Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser));
        }

        public static string Decrypt(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted)) return string.Empty;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), Entropy, DataProtectionScope.CurrentUser));
        }
    }
}
