/*
 * Turns NPKI certificate material into a BouncyCastle certificate and private key for
 * HiraCmsSigner, either from a DER certificate plus an encrypted key file or from a PKCS#12 blob.
 * For the key file, DecryptPrivateKey reads the algorithm OID, derives a SEED key and IV with
 * PBKDF1-SHA1 or PBKDF2-SHA1, decrypts with SEED-CBC and PKCS#7 padding, then parses the plaintext
 * as a private key. TryReadNotAfter reads only the expiry date and turns every failure into null.
 */
using System;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;

namespace HiraClient
{
    /// <summary>NPKI 인증서(.der)와 암호화된 개인키(.key)를 읽어 <see cref="Org.BouncyCastle.X509.X509Certificate"/>와 개인키로 만들고, <see cref="HiraCmsSigner"/>에 넘길 수 있는 형태로 돌려준다.</summary>
    public static class Npki
    {
        public sealed class Loaded
        {
            public required Org.BouncyCastle.X509.X509Certificate Certificate { get; init; }
            public required AsymmetricKeyParameter PrivateKey { get; init; }
            /// <summary>파일에서 확인된 개인키 암호화 방식 — 화면/로그 표시용.</summary>
            public required string KeyAlgorithm { get; init; }
        }

        private const string OidSeedCbcWithSha1 = "1.2.410.200004.1.15";
        private const string OidPbes2           = "1.2.840.113549.1.5.13";
        private const string OidPbkdf2          = "1.2.840.113549.1.5.12";
        private const string OidSeedCbc         = "1.2.410.200004.1.4";

        /// <summary>인증서 만료일만 읽어 본다. 읽기 실패 시 null.</summary>
        public static DateTime? TryReadNotAfter(string certType, byte[] certBytes, string? password)
        {
            if (certBytes == null || certBytes.Length == 0) return null;
            try
            {
                // Only a case-insensitive "pfx" selects the PKCS#12 reader; every other type
                // string, including unknown ones, is parsed as a DER certificate.
                X509Certificate? cert = string.Equals(certType, Models.HiraCertTypes.Pfx, StringComparison.OrdinalIgnoreCase)
                    ? ReadPfxCertificate(certBytes, password)
                    : new X509CertificateParser().ReadCertificate(certBytes);
                // NotAfter is converted to local time, so the value depends on the machine's time
                // zone; a null certificate from the pfx reader yields null.
                return cert?.NotAfter.ToLocalTime();
            }
            catch
            {
                // Any failure, such as a wrong pfx password or malformed DER, is reported only as
                // a missing date.
                return null;
            }
        }

        /// <summary>pfx 바이트에서 첫 개인키 항목의 인증서를 꺼낸다.</summary>
        private static X509Certificate? ReadPfxCertificate(byte[] pfxBytes, string? password)
        {
            // A null password is loaded as an empty one rather than rejected.
            var store = new Pkcs12StoreBuilder().Build();
            using (var ms = new MemoryStream(pfxBytes))
                store.Load(ms, (password ?? string.Empty).ToCharArray());
            foreach (var alias in store.Aliases)
            {
                // Entries without a private key are skipped; the first key entry with a non-empty
                // chain wins, and the first certificate of its chain is returned.
                if (!store.IsKeyEntry(alias)) continue;
                var chain = store.GetCertificateChain(alias);
                if (chain != null && chain.Length > 0) return chain[0].Certificate;
            }
            return null;
        }

        /// <summary>der(인증서)와 key(암호화된 개인키) 바이트만으로 로드 — 파일 I/O/ASP.NET 타입에 의존하지 않는다.</summary>
        public static Loaded LoadFromDerAndKey(byte[] derBytes, byte[] encryptedKeyBytes, string password)
        {
            // Both byte arrays must be non-empty; the checks run before parsing so an empty input
            // gives a clear ArgumentException.
            if (derBytes == null || derBytes.Length == 0) throw new ArgumentException("인증서(der) 내용이 비어 있습니다.", nameof(derBytes));
            if (encryptedKeyBytes == null || encryptedKeyBytes.Length == 0) throw new ArgumentException("개인키(key) 내용이 비어 있습니다.", nameof(encryptedKeyBytes));
            var cert = new X509CertificateParser().ReadCertificate(derBytes);
            // The password is passed on without a null fallback, so it must be non-null here,
            // unlike the pfx path.
            var (key, algo) = DecryptPrivateKey(encryptedKeyBytes, password);
            return new Loaded { Certificate = cert, PrivateKey = key, KeyAlgorithm = algo };
        }

        /// <summary>pfx 바이트와 비밀번호만으로 로드 — 파일 I/O/ASP.NET 타입에 의존하지 않는다.</summary>
        public static Loaded LoadFromPfxBytes(byte[] pfxBytes, string password)
        {
            var store = new Pkcs12StoreBuilder().Build();
            using (var ms = new MemoryStream(pfxBytes))
                store.Load(ms, (password ?? string.Empty).ToCharArray());

            foreach (var alias in store.Aliases)
            {
                if (!store.IsKeyEntry(alias)) continue;
                // The key comes from the same alias as the chain, so the returned certificate and
                // key belong to one entry.
                var key = store.GetKey(alias).Key;
                var chain = store.GetCertificateChain(alias);
                if (chain != null && chain.Length > 0)
                    return new Loaded { Certificate = chain[0].Certificate, PrivateKey = key, KeyAlgorithm = "PKCS#12" };
            }
            throw new InvalidOperationException("pfx 안에서 개인키 항목을 찾지 못했습니다.");
        }

        /// <summary>pbeWithSHA1AndSEED-CBC(OID 1.2.410.200004.1.15) 와 PBES2 두 가지 구현. 알 수 없는 OID는 명확히 거부한다.</summary>
        public static (AsymmetricKeyParameter Key, string AlgorithmDescription) DecryptPrivateKey(byte[] encrypted, string password)
        {
            // Expects SEQUENCE { AlgorithmIdentifier, OCTET STRING ciphertext }; any other shape
            // fails with an invalid cast before the password is used.
            var seq = (Asn1Sequence)Asn1Object.FromByteArray(encrypted);
            var algId = (Asn1Sequence)seq[0];
            var oid = ((DerObjectIdentifier)algId[0]).Id;
            var ciphertext = ((Asn1OctetString)seq[1]).GetOctets();
            // ASCII encoding replaces each non-ASCII password character with '?' before key
            // derivation.
            var passwordBytes = System.Text.Encoding.ASCII.GetBytes(password);

            byte[] key;
            byte[] iv;
            string algoDesc;

            switch (oid)
            {
                case OidSeedCbcWithSha1:
                {
                    // PBEParameter ::= SEQUENCE { salt OCTET STRING, iterationCount INTEGER }
                    var p = (Asn1Sequence)algId[1];
                    var salt = ((Asn1OctetString)p[0]).GetOctets();
                    int iter = ((DerInteger)p[1]).Value.IntValue;

                    // PBKDF1-SHA1 (RFC 2898, Section 5.1): T_1 = SHA1(P || S), T_i = SHA1(T_{i-1}), DK = T_c.
                    var dk = Pbkdf1Sha1(passwordBytes, salt, iter, 20);
                    // PBKDF1 output is 20 bytes, the SHA-1 digest size: bytes 0-15 become the
                    // 16-byte SEED key and bytes 16-19 feed the IV.
                    key = dk.AsSpan(0, 16).ToArray();
                    var ivSeed = dk.AsSpan(16, 4).ToArray();
                    // The IV is the first 16 bytes of SHA-1 over those last 4 derived bytes, not
                    // read from the file.
                    iv = Sha1(ivSeed).AsSpan(0, 16).ToArray();
                    algoDesc = $"seedCBCWithSHA1 (PBKDF1-SHA1, iter={iter})";
                    break;
                }
                case OidPbes2:
                {
                    // PBES2-params ::= SEQUENCE { keyDerivationFunc AlgorithmIdentifier, encryptionScheme AlgorithmIdentifier }
                    var seqParams = (Asn1Sequence)algId[1];
                    var kdf = (Asn1Sequence)seqParams[0];
                    var kdfOid = ((DerObjectIdentifier)kdf[0]).Id;
                    // Only PBKDF2 is accepted as the key-derivation function, and its PRF is taken
                    // as HMAC-SHA1 without reading it from the parameters.
                    if (kdfOid != OidPbkdf2) throw new NotSupportedException($"지원하지 않는 KDF OID: {kdfOid}");
                    var kdfParams = (Asn1Sequence)kdf[1];
                    var salt = ((Asn1OctetString)kdfParams[0]).GetOctets();
                    int iter = ((DerInteger)kdfParams[1]).Value.IntValue;

                    var encScheme = (Asn1Sequence)seqParams[1];
                    var encOid = ((DerObjectIdentifier)encScheme[0]).Id;
                    if (encOid != OidSeedCbc) throw new NotSupportedException($"지원하지 않는 암호화 OID: {encOid} (SEED-CBC 만 구현)");
                    // For PBES2 the IV is the raw octet string parameter of the SEED-CBC scheme,
                    // unlike the derived IV above.
                    iv = ((Asn1OctetString)encScheme[1]).GetOctets();

                    key = Pbkdf2Sha1(passwordBytes, salt, iter, 16);
                    algoDesc = $"PBES2 + PBKDF2-SHA1 + SEED-CBC (iter={iter})";
                    break;
                }
                default:
                    throw new NotSupportedException(
                        $"지원하지 않는 개인키 암호화 OID: {oid}\n" +
                        "  (구현된 것: 1.2.410.200004.1.15 seedCBCWithSHA1, 1.2.840.113549.1.5.13 PBES2+SEED)");
            }

            byte[] derPrivateKey;
            try
            {
                // A wrong key usually produces invalid PKCS#7 padding, which DoFinal rejects; the
                // original exception is kept only as message text.
                derPrivateKey = SeedCbcDecrypt(ciphertext, key, iv);
            }
            catch (Exception ex)
            {
                throw new System.Security.Cryptography.CryptographicException($"개인키 복호화 실패 — 비밀번호가 틀렸을 가능성이 큽니다. ({ex.Message})");
            }

            try
            {
                // If the padding happened to look valid, a wrong password is caught here instead,
                // when the plaintext does not parse as a private key structure.
                var pk = Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(derPrivateKey);
                return (pk, algoDesc);
            }
            catch (Exception ex)
            {
                throw new System.Security.Cryptography.CryptographicException($"복호화는 되었으나 PKCS#8 파싱에 실패했습니다 — 비밀번호 오류로 쓰레기 평문이 나온 경우입니다. ({ex.Message})");
            }
        }

        private static byte[] Pbkdf2Sha1(byte[] password, byte[] salt, int iterations, int lengthBytes)
        {
            var gen = new Pkcs5S2ParametersGenerator(new Org.BouncyCastle.Crypto.Digests.Sha1Digest());
            gen.Init(password, salt, iterations);
            // The length is given in bits, so 16 bytes requests 128 bits.
            var kp = (Org.BouncyCastle.Crypto.Parameters.KeyParameter)gen.GenerateDerivedMacParameters(lengthBytes * 8);
            return kp.GetKey();
        }

        private static byte[] Sha1(byte[] data)
        {
            using var sha = System.Security.Cryptography.SHA1.Create();
            return sha.ComputeHash(data);
        }

        /// <summary>PBKDF1(T_1 = SHA1(P||S), T_i = SHA1(T_{i-1})) — 표준 RFC 2898.</summary>
        private static byte[] Pbkdf1Sha1(byte[] password, byte[] salt, int iterations, int len)
        {
            // Hashes password bytes followed by salt bytes; for example, 5 password bytes and 8
            // salt bytes form a 13-byte input to the first SHA-1.
            var combined = new byte[password.Length + salt.Length];
            Buffer.BlockCopy(password, 0, combined, 0, password.Length);
            Buffer.BlockCopy(salt, 0, combined, password.Length, salt.Length);
            var t = Sha1(combined);
            // The first hash counts as iteration one, so iterations of 1, 0 or a negative value
            // all return SHA1(P||S) unchanged.
            for (int i = 1; i < iterations; i++)
                t = Sha1(t);
            // len cannot exceed 20, the SHA-1 digest length, or the span slice throws.
            return t.AsSpan(0, len).ToArray();
        }

        /// <summary>SEED-CBC + PKCS#7 패딩 복호화.</summary>
        private static byte[] SeedCbcDecrypt(byte[] data, byte[] key, byte[] iv)
        {
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new SeedEngine()), new Pkcs7Padding());
            cipher.Init(false, new Org.BouncyCastle.Crypto.Parameters.ParametersWithIV(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), iv));
            // GetOutputSize gives an upper bound that still includes the padding block; the real
            // length is only known after DoFinal strips it.
            var outBuf = new byte[cipher.GetOutputSize(data.Length)];
            int len = cipher.ProcessBytes(data, 0, data.Length, outBuf, 0);
            len += cipher.DoFinal(outBuf, len);
            return outBuf.AsSpan(0, len).ToArray();
        }
    }
}
