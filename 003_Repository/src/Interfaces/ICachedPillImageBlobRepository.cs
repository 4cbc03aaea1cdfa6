using AgentModel.Model.AppDatabase;
using System.Collections.Generic;

namespace Repository.Interfaces
{
    /// <summary>
    /// CachedPillImageBlob 테이블을 관리하는 리포지토리 인터페이스
    /// 기본 CRUD 작업은 IGenericRepository<CachedPillImageBlob>에서 정의됩니다.
    /// </summary>
    public interface ICachedPillImageBlobRepository : IGenericRepository<CachedPillImageBlob>
    {
        CachedPillImageBlob GetCachedPillImageBlobByProductCode(string productCode);
        List<CachedPillImageBlob> GetCachedPillImageBlobsByProductCodes(List<string> productCode);
        /// <summary>
        /// Inserts only entries whose key is not already present.
        /// </summary>
        System.Threading.Tasks.Task AddRangeIfNotExistsAsync(List<CachedPillImageBlob> entities);

        /// <summary>
        /// 이미지 캐시를 제품코드 기준 upsert한다(AddRange는 중복 PK 삽입 실패 위험).
        /// 이미 있으면 비즈니스 필드만 갱신(imgType='C'로 초기화하지 않음 — 로컬 이미지 데이터 보호).
        /// </summary>
        void UpsertRange(System.Collections.Generic.IEnumerable<CachedPillImageBlob> entities);
    }
}
