using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalbeLio.Encryption
{
    /// <summary>
    /// Protects strings with the system's data protection, for the current user or for the
    /// machine, as base64 text.
    /// </summary>
    public static class Encryption
    {
        public static string Encrypt(string aText, DataProtectionScope aScope)
        {
            if (aText == null) return null;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(aText), null, aScope));
        }

        public static string Decrypt(string aCipherText, DataProtectionScope aScope)
        {
            if (aCipherText == null) return null;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(aCipherText), null, aScope));
        }
    }
}
