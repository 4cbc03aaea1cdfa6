using AgentModel.Model.AppDatabase;
using System.Collections.Generic;

namespace Repository.Interfaces
{
    /// <summary>
    /// PrintRequestSyncLog 테이블을 조작하는 레포지토리 인터페이스
    /// </summary>
    public interface IPrintRequestSyncLogRepository : IGenericRepository<PrintRequestSyncLog>
    {
        /// <summary>
        /// Status가 PrintSuccess인 모든 PrintRequestLog 조회 (PrintPdfSync 서버 동기화 대상)
        /// </summary>
        List<PrintRequestSyncLog> GetUnsyncedPrintRequestLogsAsync();
    }
}
