/*
 * Wraps Windows DPAPI. Protect encrypts UTF-8 text for the current user and returns Base64, and
 * Unprotect reverses that. Both pass null or empty input through unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Repository
{
    /// <summary>
    /// DPAPI로 로컬 비밀(인증서 비밀번호 등)을 보호한다.
    /// 보호 범위는 CurrentUser 로 제한한다. 애플리케이션 외 저장은 원문 평문 저장을 금지한다.
    /// </summary>
    internal static class LocalSecretProtector
    {
        /// <summary>
        /// The same fixed entropy is passed to both Protect and Unprotect. Data protected with
        /// different entropy, or under another user profile, cannot be read back.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BeltaDex.PushPush.Certificate.v1");

        public static string Protect(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return plainText;
            byte[] plain = Encoding.UTF8.GetBytes(plainText);
            byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        public static string Unprotect(string protectedBase64)
        {
            if (string.IsNullOrEmpty(protectedBase64)) return protectedBase64;
            byte[] protectedBytes = Convert.FromBase64String(protectedBase64);
            byte[] plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
