/*
 * Checks a certificate by logging in through HiraApiClient and reports the outcome as a
 * HiraVerifyResult, and builds the CMS signature used at login. A successful session yields its
 * institution number and organization name. A HiraException keeps its own code and message, any
 * other exception except cancellation becomes HiraFailureCodes.Unavailable, and cancellation
 * propagates to the caller. HiraCmsSigner signs either a fixed one-space ASCII challenge or given
 * bytes as SHA-256 CMS SignedData that embeds the content and the signer certificate.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HiraClient.Models;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace HiraClient
{
    /// <summary>HIRA 로그인에 사용되는 인증서(공동인증서)가 유효한지만 확인하는 검증기.</summary>
    public class HiraCertificateVerifier : IHiraCertificateVerifier
    {
        private readonly HiraApiClient _client;
        private readonly ILogger<HiraCertificateVerifier> _logger;

        public HiraCertificateVerifier(HiraApiClient client, ILogger<HiraCertificateVerifier> logger)
        {
            _client = client;
            _logger = logger;
        }

        /// <summary>인증서로 로그인해 보고 결과만 돌려준다.
        /// 로그인 세션은 끝나면 바로 닫히므로 호출자에 남지 않는다.</summary>
        public async Task<HiraVerifyResult> VerifyAsync(
            HiraCertificateMaterial material,
            CancellationToken cancellationToken = default)
        {
            // Declared outside the try so the finally block can dispose it; it stays null when
            // LoginAsync throws, and the null-conditional call then skips disposal.
            HiraApiClient.HiraSession? session = null;
            try
            {
                session = await _client.LoginAsync(material, cancellationToken);
                // Session fields are copied into the result before the finally block disposes the
                // session.
                return new HiraVerifyResult
                {
                    IsSuccess = true,
                    InstitutionNo = session.InstitutionNo,
                    OrganizationName = session.OrganizationName,
                };
            }
            catch (HiraException ex)
            {
                _logger.LogWarning(ex, "인증서 검증 실패. code: {Code}", ex.Code);
                return new HiraVerifyResult { IsSuccess = false, FailureCode = ex.Code, Message = ex.Message };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "인증서 검증 중 오류");
                return new HiraVerifyResult { IsSuccess = false, FailureCode = HiraFailureCodes.Unavailable, Message = $"인증서 확인 중 오류가 발생했습니다. ({ex.Message})" };
            }
            finally
            {
                session?.Dispose();
            }
        }
    }

    /// <summary>HIRA(요양기관업무포털) 클라이언트의 오류 및 결과 표현 구조.</summary>
    public class HiraException : Exception
    {
        public HiraException(string code, string message, Exception? inner = null) : base(message, inner)
        {
            Code = code;
        }

        public string Code { get; }
    }

    public class HiraVerifyResult
    {
        public bool IsSuccess { get; set; }
        public string? FailureCode { get; set; }
        public string? Message { get; set; }
        public string? InstitutionNo { get; set; }
        public string? OrganizationName { get; set; }
    }

    /// <summary>로그인 시 사용하는 공동인증서 서명의 원문은 " " (한 칸) ASCII이고, CMS SignedData(SHA-256, 원문·인증서 포함)로 서명한다.</summary>
    public static class HiraCmsSigner
    {
        private const string LoginSignInput = " ";

        public static byte[] SignLoginChallenge(X509Certificate cert, AsymmetricKeyParameter privateKey)
            => Sign(Encoding.ASCII.GetBytes(LoginSignInput), cert, privateKey);

        public static byte[] Sign(byte[] content, X509Certificate cert, AsymmetricKeyParameter privateKey)
        {
            var generator = new CmsSignedDataGenerator();
            CmsAttributeTableGenerator? signedAttributes = null;
            CmsAttributeTableGenerator? unsignedAttributes = null;
            // Null attribute generators mean no custom signed or unsigned attribute tables are
            // supplied for this signer.
            generator.AddSigner(privateKey, cert, CmsSignedGenerator.DigestSha256, signedAttributes, unsignedAttributes);
            generator.AddCertificates(CollectionUtilities.CreateStore(new[] { cert }));
            // Passing true encapsulates the content, so the encoded output carries the signed
            // bytes themselves rather than a detached signature.
            return generator.Generate(new CmsProcessableByteArray(content), true).GetEncoded();
        }
    }
}
