/*
 * Stores, reads, changes, removes and queries document entities by their key.
 */
using System.Linq;

namespace Moonlit.Data
{
    public interface IDocRepository<TDocEntity, TKey>
    {
        IQueryable<TDocEntity> GetQuery();
        void Remove(TDocEntity entity);
        void Insert(TDocEntity entity);
        TDocEntity GetById(TKey id);
        void Update(TDocEntity entity);
    }
}
