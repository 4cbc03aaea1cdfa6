using AgentModel.Model.AppDatabase;

namespace Repository.Interfaces
{
    /// <summary>
    /// drug_info_synchronize 테이블을 관리하는 리포지토리 인터페이스(확장 포인트)
    /// 기본 CRUD는 IGenericRepository<DrugInfoSynchronize>에서 정의됩니다.
    /// </summary>
    public interface IDrugInfoSynchronizeRepository : IGenericRepository<DrugInfoSynchronize>
    {
        DrugInfoSynchronize GetLatestSyncRecord();
        /// <summary>
        /// Commits through a separate context, independently of the shared one.
        /// </summary>
        void UpdateWithSeparateContext(DrugInfoSynchronize recored);
        /// <summary>
        /// Looks up a record by its SHA1 hash value.
        /// </summary>
        DrugInfoSynchronize GetDrugInfoSynchronizeBySHA1(string sha1);
    }
}
