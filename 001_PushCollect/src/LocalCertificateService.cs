/*
 * Registers, reads and deletes the local pharmacy certificate. Registration first validates the
 * request and builds login material, then asks IHiraCertificateVerifier to log in. It saves only
 * when the login succeeds and also yields an institution number. The entity is keyed by that
 * verified number, not by anything in the request, and an existing entry is updated in place. The
 * expiry is read from the certificate file, with the request's value as fallback, and the password
 * is handed to the repository separately from the entity. Reads go through ToInfo, which maps the
 * stored entity for display and passes null through.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using AgentModel.Model.PushPush;
using HiraClient;
using HiraClient.Models;
using Repository.Interfaces;

namespace PushCollect
{
    /// <summary>인증서 등록 입력.</summary>
    public class RegisterRequest
    {
        /// <summary>
        /// This value is compared with HiraCertTypes.Pfx, ignoring case. Any other value, including
        /// null, is handled as the der/key form, which needs KeyFile.
        /// </summary>
        public string CertType { get; set; }
        /// <summary>
        /// ReadExpiry decodes this value as base64 before reading the expiry from it.
        /// </summary>
        public string CertFile { get; set; }
        public string KeyFile { get; set; }
        public string CertPassword { get; set; }
        public string CertName { get; set; }
        /// <summary>
        /// This value is used only when the expiry cannot be read from the certificate file.
        /// </summary>
        public DateTime? ExpireDate { get; set; }
    }

    /// <summary>인증서 조회/등록 결과(화면 노출용).</summary>
    public class CertificateInfo
    {
        public string InstitutionNo { get; set; }
        public string BizNo { get; set; }
        public string CertName { get; set; }
        public string CertType { get; set; }
        public DateTime? ExpireDate { get; set; }
        /// <summary>
        /// This is filled from LastSyncDate of the stored entity, which WarehousingCollector
        /// updates through MarkCollected.
        /// </summary>
        public DateTime? LastCollectedAt { get; set; }
        public DateTime RegisteredAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }

    public class RegisterResult
    {
        public bool IsSuccess { get; private set; }
        public string Message { get; private set; }
        public CertificateInfo Info { get; private set; }

        public static RegisterResult Ok(CertificateInfo info) =>
            new RegisterResult { IsSuccess = true, Info = info, Message = "OK" };

        public static RegisterResult Fail(string message) =>
            new RegisterResult { IsSuccess = false, Message = message };
    }

    /// <summary>
    /// 요양기관 인증서 관리(비즈니스 규칙).
    ///
    /// 등록 시 인증서 로그인 검증을 통과하고 요양기관번호를 확인하지 못하면 저장하지 않는다.
    /// </summary>
    public class LocalCertificateService
    {
        private readonly ILocalCertificateRepository _repository;
        private readonly IHiraCertificateVerifier _verifier;
        private readonly ILogger<LocalCertificateService> _logger;

        public LocalCertificateService(ILocalCertificateRepository repository, IHiraCertificateVerifier verifier,
            ILogger<LocalCertificateService> logger)
        {
            _repository = repository;
            _verifier = verifier;
            _logger = logger;
        }

        /// <summary>
        /// Returns the repository's current certificate as display info, or null when none is
        /// stored.
        /// </summary>
        public CertificateInfo Get()
        {
            return ToInfo(_repository.GetCurrent());
        }

        /// <summary>
        /// 공동인증서를 검증하고 기관번호를 확인한 뒤 저장한다.
        /// </summary>
        public async Task<RegisterResult> RegisterAsync(RegisterRequest request, string bizNo, CancellationToken ct = default)
        {
            // The checks run in order and return the first failure. KeyFile is checked only after
            // the type is known.
            if (request == null) return RegisterResult.Fail("요청이 비어 있습니다.");
            if (string.IsNullOrWhiteSpace(request.CertFile)) return RegisterResult.Fail("인증서 파일이 필요합니다.");
            if (string.IsNullOrWhiteSpace(request.CertPassword)) return RegisterResult.Fail("인증서 비밀번호가 필요합니다.");

            // For example, "PFX" counts as pfx, while "der" or a null type needs a key file.
            var isDerKey = !string.Equals(request.CertType, HiraCertTypes.Pfx, StringComparison.OrdinalIgnoreCase);
            if (isDerKey && string.IsNullOrWhiteSpace(request.KeyFile))
                return RegisterResult.Fail("der/key 형식은 key 파일이 함께 필요합니다.");

            // For pfx, the key file is dropped even if the request carried one; the same rule
            // applies to the saved entity below.
            var material = new HiraCertificateMaterial
            {
                CertType = request.CertType,
                CertFile = request.CertFile,
                KeyFile = isDerKey ? request.KeyFile : null,
                Password = request.CertPassword
            };

            var verify = await _verifier.VerifyAsync(material, ct).ConfigureAwait(false);
            if (!verify.IsSuccess)
            {
                // Only the failure code is logged. The verifier's message, or a default one, goes
                // back to the caller.
                _logger.LogWarning("인증서 검증 실패. code={Code}", verify.FailureCode);
                return RegisterResult.Fail(verify.Message ?? "인증서로 로그인하지 못했습니다.");
            }

            // A successful login without an institution number is still refused, because that
            // number is the key the certificate is stored and looked up under.
            if (string.IsNullOrWhiteSpace(verify.InstitutionNo))
                return RegisterResult.Fail("인증서 로그인은 되었으나 요양기관번호를 확인하지 못했습니다. 고객센터에 문의해 주세요.");

            var existing = _repository.Get(verify.InstitutionNo);
            // Registering an institution that is already stored overwrites the same entity instead
            // of adding a second one.
            var entity = existing ?? new LocalCertificate();
            entity.InstitutionNo = verify.InstitutionNo;
            entity.BizNo = bizNo;
            // A blank CertName falls back to the organization name reported by the verifier.
            entity.CertName = string.IsNullOrWhiteSpace(request.CertName) ? verify.OrganizationName : request.CertName;
            // The expiry read from the file wins. The request's ExpireDate is used only when
            // reading yields null.
            entity.ExpDate = ReadExpiry(request, isDerKey) ?? request.ExpireDate;
            entity.CertType = request.CertType;
            entity.CertFile = request.CertFile;
            entity.KeyFile = isDerKey ? request.KeyFile : null;

            // The password is passed to Save as its own argument; it is never set on the entity.
            _repository.Save(entity, request.CertPassword);
            _logger.LogInformation("인증서 등록 완료. 요양기관번호 {InstitutionNo} ({Name})",
                verify.InstitutionNo, verify.OrganizationName);

            // The result comes from a fresh repository read, not from the entity just saved, so it
            // includes fields this method never sets, such as CreationDateTime.
            return RegisterResult.Ok(ToInfo(_repository.Get(verify.InstitutionNo)));
        }

        /// <summary>
        /// Deletes whichever certificate is current; when none is stored it does nothing.
        /// </summary>
        public void Delete()
        {
            var current = _repository.GetCurrent();
            if (current == null) return;

            _repository.Delete(current.InstitutionNo);
            _logger.LogInformation("인증서 삭제. 요양기관번호 {InstitutionNo}", current.InstitutionNo);
        }

        /// <summary>
        /// 인증서 파일에서 만료일을 읽는다.
        /// 못 읽어도 등록을 막지 않는다. 이때는 요청에 든 만료일을 쓴다.
        /// </summary>
        private DateTime? ReadExpiry(RegisterRequest request, bool isDerKey)
        {
            try
            {
                // Invalid base64 throws here, lands in the catch and yields null, so registration
                // continues with the request's expiry.
                var bytes = System.Convert.FromBase64String(request.CertFile);
                // The type passed on is reduced to DerKey or Pfx from isDerKey, rather than the
                // raw request string.
                var notAfter = Npki.TryReadNotAfter(isDerKey ? HiraCertTypes.DerKey : HiraCertTypes.Pfx, bytes, request.CertPassword);
                if (notAfter == null)
                    _logger.LogWarning("인증서에서 만료일을 읽지 못했습니다. 만료 안내가 동작하지 않습니다.");
                return notAfter;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "인증서 만료일 파싱 실패");
                return null;
            }
        }

        private static CertificateInfo ToInfo(LocalCertificate c)
        {
            if (c == null) return null;
            return new CertificateInfo
            {
                InstitutionNo = c.InstitutionNo,
                BizNo = c.BizNo,
                CertName = c.CertName,
                CertType = c.CertType,
                ExpireDate = c.ExpDate,
                LastCollectedAt = c.LastSyncDate,
                RegisteredAt = c.CreationDateTime,
                UpdatedAt = c.ModificationDateTime
            };
        }
    }
}
