using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PushQuery.Reference
{
    /// <summary>
    /// 약가 이력·회수 공표 기준정보. 가져오지 못하면 <see cref="ReferenceUnavailableException"/>.
    /// </summary>
    public interface IReferenceDataSource
    {
        /// <summary>보험코드별 약가 이력: fromDate 이후 게시분과, 코드마다 그 직전 게시 1건.</summary>
        Task<IReadOnlyList<ReferencePrice>> GetPricesAsync(IReadOnlyCollection<string> ediCodes, DateTime fromDate, CancellationToken ct = default);

        /// <summary>회수·폐기 공표. months 가 0 이하이면 기준정보가 가진 전부.</summary>
        Task<IReadOnlyList<ReferenceRecall>> GetRecallsAsync(int months, CancellationToken ct = default);
    }

    /// <summary>기준정보 서버 주소와 토큰. 요청마다 새로 읽는다.</summary>
    public class ApiEndpoint
    {
        public string ApiHost { get; set; }
        public string AccessToken { get; set; }
    }

    /// <summary>약가 한 건(보험코드의 한 게시).</summary>
    public class ReferencePrice
    {
        public string EdiCode { get; set; }
        public DateTime AppliedDate { get; set; }
        public decimal Price { get; set; }
        public string BenefitType { get; set; }
    }

    /// <summary>회수·폐기 공표 한 건. ProductName·LotNumbers 는 쉼표로 여러 개, CommandDate 는 yyyy-MM-dd.</summary>
    public class ReferenceRecall
    {
        public string ProductName { get; set; }
        public string LotNumbers { get; set; }
        public string CommandDate { get; set; }
        public string Reason { get; set; }
        public string CompanyName { get; set; }
    }

    /// <summary>기준정보 서버에 닿지 못했거나 응답이 실패. 화면은 재시도를 안내한다.</summary>
    public class ReferenceUnavailableException : Exception
    {
        public ReferenceUnavailableException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }
}
