/*
 * Encrypts and decrypts passwords with Windows DPAPI in current-user scope and passes them around
 * as Base64 text; the server, user, type and port parameters are not used.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Stronglib.Bridge {
    public class Keychain {
        public string get(string server, string username, string driveType, string port, string encryptedPassword) {
            if (encryptedPassword == null)
            {
                return "";
            }

            byte[] encryptedBytes = Convert.FromBase64String(encryptedPassword);
            // Current-user scope means only the same Windows account can decrypt what save
            // produced.
            byte[] bytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
            string password = System.Text.Encoding.UTF8.GetString(bytes);

            return password;
        }
        public string save(string server, string username, string password, string driveType, string port) {
            Byte[] byteKey = Encoding.UTF8.GetBytes(password);
            byte[] bytes = ProtectedData.Protect(byteKey, null, DataProtectionScope.CurrentUser);
            // Nothing is stored here; the caller keeps this Base64 string and passes it back to
            // get later.
            string encryptedPassword = Convert.ToBase64String(bytes);

            return encryptedPassword;
        }
    }
}
