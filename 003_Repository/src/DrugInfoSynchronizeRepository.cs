using System.Linq;

using AgentModel.Model.AppDatabase;
using Microsoft.EntityFrameworkCore;
using Repository.Interfaces;

namespace Repository;

public class DrugInfoSynchronizeRepository : GenericRepository<DrugInfoSynchronize, AppDBContext>, IDrugInfoSynchronizeRepository
{
    public DrugInfoSynchronizeRepository(AppDBContext context) : base(context)
    {
    }

    /// <summary>
    /// SynchronizedTime 기준 가장 최근 동기화 레코드 1건 조회. 없으면 null.
    /// </summary>
    public DrugInfoSynchronize? GetLatestSyncRecord()
    {
        // Returns the shared context's tracked entity, so later changes to it are saved by that
        // context.
        return _context.DrugInfoSynchronize
            .OrderByDescending(d => d.SynchronizedTime)
            .FirstOrDefault();
    }

    /// <summary>
    /// Sha1Hash 값이 sha1과 같은 레코드 조회. sha1이 null/empty이거나 레코드가 없으면 null.
    /// </summary>
    public DrugInfoSynchronize? GetDrugInfoSynchronizeBySHA1(string sha1)
    {
        if (string.IsNullOrEmpty(sha1)) return null;
        return _context.DrugInfoSynchronize.SingleOrDefault(d => d.Sha1Hash == sha1);
    }

    /// <summary>별도 AppDBContext 인스턴스로 기존 레코드 업데이트.</summary>
    public void UpdateWithSeparateContext(DrugInfoSynchronize record)
    {
        // A new default context avoids a tracking conflict with an instance of the same record
        // already held by the shared context, but it always opens the default database.
        using var context = new AppDBContext();
        context.Set<DrugInfoSynchronize>().Update(record);
        context.SaveChanges();
    }
}
