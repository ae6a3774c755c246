/*
 * Gives repositories a typed collection for any entity type.
 */
using MongoDB.Driver;

namespace Moonlit.Data
{
    public interface IMongoDb
    {
        IMongoCollection<TDocEntity> GetCollection<TDocEntity>();
    }
}
