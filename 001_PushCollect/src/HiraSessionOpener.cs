/*
 * Opens a HIRA session for one institution from its stored certificate. A missing or expired
 * certificate is refused with a message. Otherwise it logs in with the stored files and the
 * password, which the repository supplies separately. The outcome is wrapped in OpenResult, whose
 * success means a session is present, and the caller receives that session to use and dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using HiraClient;
using HiraClient.Models;
using Repository.Interfaces;

namespace PushCollect
{
    /// <summary>
    /// 등록된 인증서로 HIRA 세션을 연다.
    /// </summary>
    public class HiraSessionOpener
    {
        private readonly ILocalCertificateRepository _certificates;
        private readonly HiraApiClient _hira;

        public HiraSessionOpener(ILocalCertificateRepository certificates, HiraApiClient hira)
        {
            _certificates = certificates;
            _hira = hira;
        }

        public async Task<OpenResult> OpenAsync(string institutionNo, CancellationToken ct = default)
        {
            var cert = _certificates.Get(institutionNo);
            if (cert == null)
                return OpenResult.Fail("등록된 인증서가 없습니다.");

            // Expiry compares dates only, so a certificate that expires today still opens, and a
            // missing ExpDate is never treated as expired.
            if (cert.ExpDate.HasValue && cert.ExpDate.Value.Date < System.DateTime.Now.Date)
                return OpenResult.Fail("인증서가 만료되었습니다. 새 인증서로 다시 등록해 주세요.");

            var material = new HiraCertificateMaterial
            {
                CertType = cert.CertType,
                CertFile = cert.CertFile,
                KeyFile = cert.KeyFile,
                Password = _certificates.GetPassword(institutionNo)
            };

            // Login is not wrapped in a try, so anything LoginAsync throws reaches the caller
            // instead of becoming OpenResult.Fail.
            var session = await _hira.LoginAsync(material, ct).ConfigureAwait(false);
            return OpenResult.Ok(session);
        }

        public class OpenResult
        {
            public HiraApiClient.HiraSession Session { get; set; }
            public string Error { get; set; }
            /// <summary>
            /// Success is derived from Session alone: Ok leaves Error null, and Fail leaves Session
            /// null.
            /// </summary>
            public bool IsSuccess => Session != null;

            public static OpenResult Ok(HiraApiClient.HiraSession session) =>
                new OpenResult { Session = session };

            public static OpenResult Fail(string error) =>
                new OpenResult { Error = error };
        }
    }
}
