/*
 * Implements the generic document repository on top of IMongoDb, asking it for the entity type's
 * collection on every call. Remove, GetById and Update all match the stored "_id" field against
 * the entity's Id, and GetQuery exposes the collection as a LINQ queryable.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System.Linq;

namespace Moonlit.Data
{
    public class MongoDbDocRepository<TDocEntity, TKey> : IDocRepository<TDocEntity, TKey> where TDocEntity : class, IDocEntity<TKey>
    {
        private readonly IMongoDb _mongodb;
        public MongoDbDocRepository(IMongoDb mongodb)
        {
            _mongodb = mongodb;
        }

        public virtual IQueryable<TDocEntity> GetQuery()
        {
            return _mongodb.GetCollection<TDocEntity>().AsQueryable();
        }

        public virtual void Remove(TDocEntity entity)
        {
            var filter = Builders<TDocEntity>.Filter.Eq("_id", entity.Id);
            _mongodb.GetCollection<TDocEntity>().DeleteOne(filter);
        }

        public virtual void Insert(TDocEntity entity)
        {
            _mongodb.GetCollection<TDocEntity>().InsertOne(entity);
        }

        public virtual TDocEntity GetById(TKey id)
        {
            var filter = Builders<TDocEntity>.Filter.Eq("_id", id);
            // FirstOrDefault yields null when no document has this id.
            return _mongodb.GetCollection<TDocEntity>().Find(filter).FirstOrDefault();
        }

        public virtual void Update(TDocEntity entity)
        {
            UpdateInternal(entity);
        }

        private void UpdateInternal(TDocEntity entity)
        {
            var filter = Builders<TDocEntity>.Filter.Eq("_id", entity.Id);
            // Serialising through the driver's class map gives the same field names as the stored
            // document.
            var bsonDoc = entity.ToBsonDocument();
            // Dropping "_id" means the $set never touches the key the filter matched on.
            bsonDoc.Remove("_id");
            var updateDefinition = new BsonDocumentUpdateDefinition<TDocEntity>(
                new BsonDocument("$set", bsonDoc));
            // No upsert option is given, so an entity whose Id is not stored changes nothing and
            // is not inserted.
            _mongodb.GetCollection<TDocEntity>().UpdateOne(filter, updateDefinition);
        }
    }
}
