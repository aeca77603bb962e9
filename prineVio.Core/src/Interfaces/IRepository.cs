/*
 * A generic create, read, update and delete contract over EntityBase types keyed by a long id. The
 * id-based calls and GetAllAsync default tenantId to 1.
 */
using prineVio.Core.Entities;

namespace prineVio.Core.Interfaces;

public interface IRepository<T> where T : EntityBase
{
    Task<T?> GetByIdAsync(long id, int tenantId = 1);
    Task<IEnumerable<T>> GetAllAsync(int tenantId = 1);
    Task<T> AddAsync(T entity);
    Task<T> UpdateAsync(T entity);
    Task DeleteAsync(long id, int tenantId = 1);
    Task<bool> ExistsAsync(long id, int tenantId = 1);
}
