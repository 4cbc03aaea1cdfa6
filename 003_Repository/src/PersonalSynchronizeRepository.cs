using AgentModel.Model.AppDatabase;
using Repository.Interfaces;
using System.Linq;

namespace Repository
{
    /// <summary>
    /// personal_synchronize 테이블을 관리하는 리포지토리 구현 클래스
    /// </summary>
    /// <remarks>
    /// 처방전 건별 sha1_hash로 동일 데이터 중복 처리를 방지합니다.
    /// 별도 트랙 또는 전체 기간 스캔 시 duplicate prevention 기능으로 사용됩니다.
    /// </remarks>
    public class PersonalSynchronizeRepository : GenericRepository<PersonalSynchronize, AppDBContext>, IPersonalSynchronizeRepository
    {
        /// <inheritdoc />
        public PersonalSynchronizeRepository(AppDBContext context) : base(context)
        {
        }

        /// <inheritdoc />
        public PersonalSynchronize GetLatestSyncRecord()
        {
            // Returns the newest record by SynchronizedTime, or null when the table is empty.
            return _context.PersonalSynchronize
                            .OrderByDescending(d => d.SynchronizedTime)
                            .FirstOrDefault();
        }

        /// <inheritdoc />
        public PersonalSynchronize GetLatestSyncRecordByUserBizNo(string userBizNo)
        {
            return _context.PersonalSynchronize
                            .Where(d => d.UserBizNo == userBizNo)
                            .OrderByDescending(d => d.SynchronizedTime)
                            .FirstOrDefault();
        }

        /// <inheritdoc />
        public void UpdateWithSeparateContext(PersonalSynchronize recored)
        {
            // Uses a short-lived context, so the update is committed right away, independently of
            // any pending changes in the shared _context.
            using (var newContext = new AppDBContext())
            {
                // Update marks the whole entity as modified, so every column is written.
                newContext.Set<PersonalSynchronize>().Update(recored);
                newContext.SaveChanges();
            }
        }

        /// <inheritdoc />
        public PersonalSynchronize GetPersonalSynchronizeBySHA1(string sha1)
        {
            // SingleOrDefault throws if more than one row shares this hash. A null or empty hash
            // returns null without running a query.
            return string.IsNullOrEmpty(sha1) ? null :
                _context.PersonalSynchronize.SingleOrDefault(d => d.Sha1Hash == sha1);
        }

        /// <inheritdoc />
        public PersonalSynchronize GetLatestSyncRecordByUserBizNoAndHash(string userBizNo, string sha1)
        {
            // 동일 환자·동일 해시의 레코드 조회 (personal_synchronize: 처방전 건별 해시 중복 체크용)
            if (string.IsNullOrEmpty(sha1))
                return null;

            // Filters by user and hash together. If several rows match, the newest one is
            // returned, and duplicates do not cause an error.
            return _context.PersonalSynchronize
                            .Where(d => d.UserBizNo == userBizNo && d.Sha1Hash == sha1)
                            .OrderByDescending(d => d.SynchronizedTime)
                            .FirstOrDefault();
        }

        /// <inheritdoc />
        public PersonalSynchronize Add(PersonalSynchronize entity)
        {
            // 기존 Add()의 내부 SaveChanges()는 PrintRequestSyncLog 저장 시 트랜잭션 단위 저장을 방해하므로, PersonalSynchronize처럼 즉시 INSERT가 필요한 로직에서 사용하는 별도 컨텍스트 기반 Add() 메서드를 둡니다.
            using (var newContext = new AppDBContext())
            {
                // The insert is committed in its own context, so it is saved even if the caller's
                // _context later fails or is never saved.
                newContext.PersonalSynchronize.Add(entity);
                newContext.SaveChanges();
                return entity;
            }
        }
    }
}
