/*
 * Shared CRUD contract over an integer key, which the table-specific repository interfaces extend
 * with their own queries.
 */
using System.Collections.Generic;

namespace Repository.Interfaces
{
    /// <summary>
    /// 테이블별 리포지토리가 공유하는 기본 CRUD 인터페이스
    /// </summary>
    public interface IGenericRepository<T> where T : class
    {
        T GetById(int id);
        IEnumerable<T> GetAll();
        void Add(T entity);
        void AddRange(IEnumerable<T> entities);
        void Update(T entity);
        void UpdateRange(IEnumerable<T> entities);
        void Delete(int id);
    }
}
