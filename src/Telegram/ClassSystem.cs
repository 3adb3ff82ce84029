using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using SimpleLogger;

namespace Telegram
{
    /// <summary>
    /// Shared helpers for retries, user input, messages and stored settings.
    /// </summary>
    public static class ClassSystem
    {
        /// <summary>
        /// Logs the failure and uses up one try. Returns false once no tries remain, so the caller
        /// reports the error.
        /// </summary>
        public static bool CheckForRetry(Exception ex, ref int attempts)
        {
            Logger.Log(ex);
            if (attempts <= 0)
                return false;
            attempts--;
            Logger.Log($"Retry, attempts left: {attempts}");
            return true;
        }

        /// <summary>
        /// Keeps only the digits, so "+1 (555) 010-1" gives "15550101" and text without digits "".
        /// </summary>
        public static string formatPhoneNumber(string phone)
        {
            return new string((phone ?? "").Where(char.IsDigit).ToArray());
        }

        public static void MessageError(string text)
        {
            MessageBox.Show(text, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Reads a value stored as Base64 of the current user's DPAPI output. Gives "" when it
        /// cannot be decrypted.
        /// </summary>
        public static string Decrypt(string value)
        {
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                return "";
            }
        }
    }
}
