using System;
using System.Security.Cryptography;
using System.Text;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// 本地数据保护：用 Windows DPAPI（当前用户范围）加密落盘的字符串，purpose 作为附加熵，
    /// 不同用途的数据不能互相解密。
    /// </summary>
    public static class LocalDataProtector
    {
        /// <summary>
        /// Marks a protected value so plain text from earlier builds can be told apart.
        /// </summary>
        private const string Prefix = "dpapi1:";

        public static bool IsProtected(string value)
        {
            return !string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal);
        }

        public static string ProtectString(string value, string purpose)
        {
            byte[] cipher = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(value ?? string.Empty),
                Encoding.UTF8.GetBytes(purpose ?? string.Empty),
                DataProtectionScope.CurrentUser);
            return Prefix + Convert.ToBase64String(cipher);
        }

        /// <summary>
        /// False for a value that is not protected, was protected with another purpose, by another
        /// user, or is damaged.
        /// </summary>
        public static bool TryUnprotectString(string value, string purpose, out string plainText)
        {
            plainText = string.Empty;
            if (!IsProtected(value))
            {
                return false;
            }

            try
            {
                byte[] plain = ProtectedData.Unprotect(
                    Convert.FromBase64String(value.Substring(Prefix.Length)),
                    Encoding.UTF8.GetBytes(purpose ?? string.Empty),
                    DataProtectionScope.CurrentUser);
                plainText = Encoding.UTF8.GetString(plain);
                return true;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                return false;
            }
        }
    }
}
