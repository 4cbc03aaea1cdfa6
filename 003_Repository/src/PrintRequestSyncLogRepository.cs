/*
 * Reads print request sync logs whose printing succeeded, as the pending set for server sync.
 */
using AgentModel.Model.AppDatabase;
using Repository.Interfaces;
using System.Linq;
using System.Collections.Generic;

namespace Repository
{
    /// <summary>
    /// PrintRequestSyncLog 테이블을 조작하는 레포지토리 구현체
    /// </summary>
    public class PrintRequestSyncLogRepository : GenericRepository<PrintRequestSyncLog, AppDBContext>, IPrintRequestSyncLogRepository
    {
        public PrintRequestSyncLogRepository(AppDBContext context) : base(context)
        {
        }

        /// <inheritdoc />
        public List<PrintRequestSyncLog> GetUnsyncedPrintRequestLogsAsync()
        {
            // Rows come back oldest ReceivedDate first. When nothing matches, the result is an
            // empty list, not null.
            return _context.PrintRequestSyncLog
                            .Where(x => x.Status == PrintRequestSyncLogStatus.PrintSuccess)
                            .OrderBy(x => x.ReceivedDate)
                            .ToList();
        }
    }
}
