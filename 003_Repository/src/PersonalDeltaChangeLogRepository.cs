/*
 * Reports when the delta snapshot table was last synced, either overall or for one patient, by
 * taking the highest SyncedAt.
 */
using AgentModel.Model.AppDatabase;
using Repository.Interfaces;
using System;
using System.Linq;

namespace Repository
{
    /// <summary>
    /// personal_delta_change_log 테이블을 관리하는 리포지토리 구현 클래스
    /// 델타 동기화(Delta Sync) 성능을 위한 로컬 스냅샷(최종 상태) 테이블입니다.
    /// </summary>
    public class PersonalDeltaChangeLogRepository : GenericRepository<PersonalDeltaChangeLog, AppDBContext>, IPersonalDeltaChangeLogRepository
    {
        public PersonalDeltaChangeLogRepository(AppDBContext context) : base(context)
        {
        }

        public DateTime? GetLatestSyncedAt()
        {
            // SyncedAt is cast to a nullable DateTime before FirstOrDefault. This way an empty
            // table returns null instead of DateTime.MinValue. The same applies below when a
            // patient has no rows.
            return _context.PersonalDeltaChangeLog
                           .OrderByDescending(d => d.SyncedAt)
                           .Select(d => (DateTime?)d.SyncedAt)
                           .FirstOrDefault();
        }

        public DateTime? GetLatestSyncedAtByUserBizNo(string userBizNo)
        {
            return _context.PersonalDeltaChangeLog
                           .Where(d => d.UserBizNo == userBizNo)
                           .OrderByDescending(d => d.SyncedAt)
                           .Select(d => (DateTime?)d.SyncedAt)
                           .FirstOrDefault();
        }
    }
}
