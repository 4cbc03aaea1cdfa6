using System;
using System.Security.Cryptography;
using System.Text;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// DPAPI(DataProtection) 기반 로컬 암호화 유틸리티.
    /// CurrentUser 스코프 사용 - 같은 Windows 사용자 계정에서만 복호화 가능.
    /// </summary>
    public static class DpapiHelper
    {
        /// <summary>
        /// 평문을 DPAPI로 암호화하여 Base64 문자열 반환
        /// </summary>
        public static string ProtectToBase64(string plaintext)
        {
            // Null or empty input yields null rather than an encrypted empty string, so callers
            // must treat null as "nothing stored".
            if (string.IsNullOrEmpty(plaintext))
                return null;

            var bytes = Encoding.UTF8.GetBytes(plaintext);
            // No extra entropy is passed, so any process running as the same Windows user can
            // decrypt the result.
            var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Base64로 인코딩된 DPAPI 암호문을 복호화
        /// </summary>
        public static string UnprotectFromBase64(string base64Cipher)
        {
            if (string.IsNullOrEmpty(base64Cipher))
                return null;

            // Throws FormatException on malformed Base64, and Unprotect throws
            // CryptographicException if the data came from another user or machine.
            var encrypted = Convert.FromBase64String(base64Cipher);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }
    }
}
