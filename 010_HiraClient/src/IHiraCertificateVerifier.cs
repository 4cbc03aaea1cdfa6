using System.Threading;
using System.Threading.Tasks;
using HiraClient.Models;

namespace HiraClient
{
    /// <summary>인증서로 HIRA 로그인이 되는지 확인한다.</summary>
    public interface IHiraCertificateVerifier
    {
        Task<HiraVerifyResult> VerifyAsync(HiraCertificateMaterial material, CancellationToken cancellationToken = default);
    }
}
