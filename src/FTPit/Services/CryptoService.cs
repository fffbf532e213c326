/*
 * Encrypts and decrypts strings with Windows DPAPI in current-user scope and stores the result as
 * Base64 text, so values saved in JSON can only be read back under the same user account.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace FTPit.Services
{
    public static class CryptoService
    {
        public static string Protect(string plain)
        {
            // Null and empty both map to "", so empty fields round-trip as "" without touching
            // DPAPI.
            if (string.IsNullOrEmpty(plain))
                return "";

            byte[] encryptedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plain),
                null,
                DataProtectionScope.CurrentUser);

            return Convert.ToBase64String(encryptedBytes);
        }

        public static string Unprotect(string cipher)
        {
            if (string.IsNullOrEmpty(cipher))
                return "";

            // Text that is not valid Base64 throws here, and data encrypted for another user fails
            // in ProtectedData.Unprotect.
            byte[] encryptedBytes = Convert.FromBase64String(cipher);

            byte[] decryptedBytes = ProtectedData.Unprotect(
                encryptedBytes,
                null,
                DataProtectionScope.CurrentUser);

            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }
}
