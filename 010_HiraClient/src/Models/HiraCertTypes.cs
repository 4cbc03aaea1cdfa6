/*
 * Holds the two accepted certificate-type codes, DER plus encrypted key and PKCS#12, and checks
 * that a supplied value is one of them.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using HiraClient.Models;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;

namespace HiraClient.Models
{
    public static class HiraCertTypes
    {
        /// <summary>NPKI der 인증서 + 암호화된 key — Npki.LoadFromDerAndKey로 읽는다.</summary>
        public const string DerKey = "1";

        /// <summary>pfx(PKCS#12) 인증서 — Npki.LoadFromPfxBytes로 읽는다.</summary>
        public const string Pfx = "pfx";

        /// <summary>
        /// Exact, case-sensitive match, so null or "PFX" is rejected here.
        /// </summary>
        public static bool IsValid(string? value) => value == DerKey || value == Pfx;
    }
}
