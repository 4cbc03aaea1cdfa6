/*
 * Stores and reads cached pill images keyed by product code. Each call gets its own short-lived
 * AppDBContext, built from the connection string of the injected context, so no tracked entities
 * carry over between calls. Writes go through one semaphore per repository instance and run one at
 * a time; reads take no lock. The plain add and update methods quietly drop a batch that hits a
 * constraint or tracking conflict. AddRangeIfNotExistsAsync and UpsertRange first read the stored
 * codes to decide what to insert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using AgentModel.Model.AppDatabase;

using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

using Repository.Interfaces;

namespace Repository;

public class CachedPillImageBlobRepository : GenericRepository<CachedPillImageBlob, AppDBContext>, ICachedPillImageBlobRepository
{
    private readonly Func<AppDBContext> _contextFactory;
    /// <summary>
    /// A count of 1 admits one writer at a time, but it only covers this instance, not other
    /// instances or processes opening the same file.
    /// </summary>
    private readonly SemaphoreSlim _dbWriteLock = new(1, 1);

    public CachedPillImageBlobRepository(AppDBContext context) : base(context)
    {
        // context가 OnConfiguring으로 단일 인스턴스에 있더라도 팩토리에서는 재생성 가능하도록 연결문자열 확보
        var connString = context.Database.GetDbConnection().ConnectionString;
        // The lambda captures only the string, so every call gets a new, independent context; the
        // injected context serves only the base class.
        _contextFactory = () => new AppDBContext(new DbContextOptionsBuilder<AppDBContext>().UseSqlite(connString).Options);
    }

    private AppDBContext NewContext() => _contextFactory();

    public CachedPillImageBlob GetCachedPillImageBlobByProductCode(string productCode)
    {
        using var db = NewContext();
        return db.CachedPillImageBlob.AsNoTracking().FirstOrDefault(x => x.ProductCode == productCode);
    }

    public List<CachedPillImageBlob> GetCachedPillImageBlobsByProductCodes(List<string> productCodes)
    {
        using var db = NewContext();
        return db.CachedPillImageBlob.AsNoTracking().Where(x => productCodes.Contains(x.ProductCode)).ToList();
    }

    public void Add(CachedPillImageBlob entity)
    {
        _dbWriteLock.Wait();
        try
        {
            using var db = NewContext();
            try
            {
                db.CachedPillImageBlob.Add(entity);
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                // Returning here leaves an already stored ProductCode unchanged, and the caller
                // sees no error.
                if (IsUniqueConstraintViolation(ex)) return;
                throw;
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    public void AddRange(IEnumerable<CachedPillImageBlob> entities)
    {
        _dbWriteLock.Wait();
        try
        {
            using var db = NewContext();
            try
            {
                db.CachedPillImageBlob.AddRange(entities);
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                // EF Core saves a batch in one transaction, so a single clashing code discards
                // every entity in it, not just the clashing one.
                if (IsUniqueConstraintViolation(ex)) return;
                throw;
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    public void Update(CachedPillImageBlob entity)
    {
        _dbWriteLock.Wait();
        try
        {
            using var db = NewContext();
            try
            {
                // Update marks every column modified. If the row is missing, SaveChanges throws a
                // concurrency exception with no SqliteException inside, so it is rethrown.
                db.CachedPillImageBlob.Update(entity);
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                if (IsUniqueConstraintViolation(ex)) return;
                throw;
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    public void UpdateRange(IEnumerable<CachedPillImageBlob> entities)
    {
        _dbWriteLock.Wait();
        try
        {
            using var db = NewContext();
            try
            {
                db.CachedPillImageBlob.UpdateRange(entities);
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                if (IsUniqueConstraintViolation(ex)) return;
                throw;
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    public async Task AddRangeIfNotExistsAsync(List<CachedPillImageBlob> newEntities)
    {
        await _dbWriteLock.WaitAsync();
        try
        {
            using var db = NewContext();
            // Incoming A, A, B with A stored adds only B; with nothing stored it adds A once, then
            // B, because each added code joins existingCodes. This path has no catch, so any save
            // error reaches the caller.
            var newCodes = newEntities.Select(e => e.ProductCode).ToList();
            var existingCodes = db.CachedPillImageBlob
                .AsNoTracking()
                .Where(x => newCodes.Contains(x.ProductCode))
                .Select(x => x.ProductCode)
                .ToHashSet();

            foreach (var entity in newEntities)
            {
                if (!existingCodes.Contains(entity.ProductCode))
                {
                    db.CachedPillImageBlob.Add(entity);
                    existingCodes.Add(entity.ProductCode);
                }
            }

            if (db.ChangeTracker.HasChanges())
                await db.SaveChangesAsync();
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    public void UpsertRange(IEnumerable<CachedPillImageBlob> entities)
    {
        if (entities == null) return;

        // Blank codes are dropped first, and an empty remainder returns before the lock is taken.
        var list = entities.Where(x => !string.IsNullOrWhiteSpace(x.ProductCode)).ToList();
        if (!list.Any()) return;

        _dbWriteLock.Wait();
        try
        {
            using var db = NewContext();
            var productCodes = list.Select(x => x.ProductCode).Distinct().ToList();
            // This query tracks its results, so the assignments below become updates, and
            // CreationDateTime keeps its stored value.
            var existingByCode = db.CachedPillImageBlob
                .Where(x => productCodes.Contains(x.ProductCode))
                .ToDictionary(x => x.ProductCode);

            foreach (var incoming in list)
            {
                if (existingByCode.TryGetValue(incoming.ProductCode, out var existing))
                {
                    existing.Base64Blob = incoming.Base64Blob;
                    existing.Extension = incoming.Extension;
                    existing.ETAG = incoming.ETAG;
                    existing.Reason = incoming.Reason;
                    existing.ModificationDateTime = incoming.ModificationDateTime;
                }
                else
                {
                    db.CachedPillImageBlob.Add(incoming);
                    // Registering the new entity under its code turns a later duplicate into an
                    // update of it: X with ETAG e1, then X with e2, both new, inserts one row
                    // holding e2.
                    existingByCode[incoming.ProductCode] = incoming;
                }
            }

            db.SaveChanges();
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Code 19 is SQLite's constraint error, accepted for any extended code. The message check
    /// catches EF refusing to track two instances with the same key, such as two entities with one
    /// code in a batch.
    /// </summary>
    private bool IsUniqueConstraintViolation(Exception ex)
    {
        if (ex is DbUpdateException dbEx && dbEx.InnerException is SqliteException sqliteEx)
        {
            if (sqliteEx.SqliteErrorCode == 19)
                return true;
        }
        if (ex is InvalidOperationException opEx && opEx.Message.Contains("cannot be tracked"))
            return true;
        return false;
    }
}
