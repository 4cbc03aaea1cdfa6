using System;
using System.Collections.Generic;
using System.Linq;

using Repository.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Repository;

public class GenericRepository<T, TContext> : IGenericRepository<T> where T : class where TContext : DbContext
{
    protected readonly TContext _context;

    public GenericRepository(TContext context)
    {
        _context = context;
    }

    /// <summary>
    /// 테이블의 ID에 해당하는 하나의 행(row)을 반환합니다. DB에서는 주로 PK입니다.
    /// </summary>
    /// <param name="id">찾고자 하는 주요 식별값. 대부분의 경우 PK이지만 테이블 종류에 따라 다르므로 주의!</param>
    public T GetById(int id)
    {
        // Find with an int only works for entities whose single key is an int; DrugInfoSynchronize
        // and CachedPillImageBlob are keyed by strings.
        return _context.Set<T>().Find(id);
    }

    public IEnumerable<T> GetAll()
    {
        return _context.Set<T>().ToList();
    }

    public void Add(T entity)
    {
        try
        {
            _context.Set<T>().Add(entity);
            _context.SaveChanges();
        }
        catch (Exception ex)
        {
            // After an ignored failure the entity is detached, so later SaveChanges
            // calls on this long-lived context do not retry it.
            if (IsUniqueConstraintViolation(ex))
            {
                // 무시: 이미 존재하는 항목이므로 대체(Replace) 처리하지 않고 무시합니다.
                _context.Entry(entity).State = EntityState.Detached;
                return;
            }
            throw;
        }
    }

    public void AddRange(IEnumerable<T> entities)
    {
        // Unlike Add, a duplicate key here throws; on failure the entities stay tracked on the
        // shared context and the next SaveChanges will try them again.
        _context.Set<T>().AddRange(entities);
        _context.SaveChanges();
    }

    public void Update(T entity)
    {
        try
        {
            _context.Set<T>().Update(entity);
            _context.SaveChanges();
        }
        catch (Exception ex)
        {
            if (ex is not InvalidOperationException && IsUniqueConstraintViolation(ex))
            {
                // 무시: DB Unique 제약 조건 위배 시 무시
                return;
            }
            throw;
        }
    }

    public void UpdateRange(IEnumerable<T> entities)
    {
        try
        {
            _context.Set<T>().UpdateRange(entities);
            _context.SaveChanges();
        }
        catch (Exception ex)
        {
            if (IsUniqueConstraintViolation(ex))
            {
                // 무시: 객체 추적 충돌(Tracking Conflict) 또는 DB Unique 제약 조건 위배 시 무시
                return;
            }
            throw;
        }
    }

    public void Delete(int id)
    {
        var entity = _context.Set<T>().Find(id);
        if (entity != null)
        {
            _context.Set<T>().Remove(entity);
            _context.SaveChanges();
        }
    }


    private bool IsUniqueConstraintViolation(Exception ex)
    {
        // 1) DbUpdateException이 SqliteException을 감싼 경우
        if (ex is Microsoft.EntityFrameworkCore.DbUpdateException dbEx && 
            dbEx.InnerException is Microsoft.Data.Sqlite.SqliteException sqliteEx)
        {
            // SQLite Error code 19 : SQLITE_CONSTRAINT (extended 2067 : UNIQUE, 1555 : PRIMARYKEY)
            if (sqliteEx.SqliteErrorCode == 19 &&
                (sqliteEx.SqliteExtendedErrorCode == 2067 || sqliteEx.SqliteExtendedErrorCode == 1555))
                return true;
        }

        // 2) InvalidOperationException (동일 PK가 이미 등록된 경우) 대응
        if (ex is InvalidOperationException opEx &&
            opEx.Message.Contains("cannot be tracked because another instance with the same key value"))
        {
            return true;
        }

        return false;
    }
}
