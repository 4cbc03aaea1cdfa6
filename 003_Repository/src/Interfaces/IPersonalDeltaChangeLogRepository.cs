using AgentModel.Model.AppDatabase;
using System;

namespace Repository.Interfaces
{
    /// <summary>
    /// personal_delta_change_log 테이블을 관리하는 리포지토리 인터페이스
    /// 델타 동기화(Delta Sync) 성능을 위한 로컬 스냅샷(최종 상태) 테이블입니다.
    /// </summary>
    public interface IPersonalDeltaChangeLogRepository : IGenericRepository<PersonalDeltaChangeLog>
    {
        /// <summary>
        /// 델타 테이블의 가장 최근 동기화 날짜를 조회합니다.
        /// </summary>
        /// <returns>최근 동기화 날짜 (없으면 null)</returns>
        DateTime? GetLatestSyncedAt();

        /// <summary>
        /// 특정 환자(userBizNo)의 델타 테이블에서 가장 최근 동기화 날짜를 조회합니다.
        /// </summary>
        /// <param name="userBizNo">환자 이진코드</param>
        /// <returns>최근 동기화 날짜 (없으면 null)</returns>
        DateTime? GetLatestSyncedAtByUserBizNo(string userBizNo);
    }
}
