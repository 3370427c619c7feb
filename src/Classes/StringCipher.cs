using System;
using System.Security.Cryptography;
using System.Text;

namespace BackupManager.Classes
{
    /// <summary>
    /// Encrypts the session file's values for the current user, as one line of base64.
    /// </summary>
    static class StringCipher
    {
        public static string Encrypt(string plainText)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        public static string Decrypt(string cipherText)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(cipherText), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }
}
