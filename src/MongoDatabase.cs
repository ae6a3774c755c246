/*
 * Validates the options, then builds one MongoDB client and database handle at construction and
 * hands out typed collections from them. The connection string and database name are read only
 * once, in the constructor. The GUID setting is read again on every GetCollection call, so a later
 * options change affects only that setting.
 */
using Microsoft.Extensions.Options;
using MongoDB.Driver;

namespace Moonlit.Data
{
    public class MongoDatabase : IMongoDb
    {
        private readonly IOptionsMonitor<MongoDbOptions> _options;
        private readonly IMongoClient _mongoClient;
        private IMongoDatabase _db;
        public MongoDatabase(IOptionsMonitor<MongoDbOptions> options)
        {
            // Any missing option stops construction with MoonlitFaultException before a client is
            // created.
            if (options?.CurrentValue == null)
            {
                throw new MoonlitFaultException("MongoDbOptions cannot be null");
            }

            if (string.IsNullOrEmpty(options.CurrentValue.ConnectionString))
            {
                throw new MoonlitFaultException("ConnectionString cannot be null");
            }

            if (string.IsNullOrEmpty(options.CurrentValue.Database))
            {
                throw new MoonlitFaultException("Database cannot be null");

            }

            _options = options;
            _mongoClient = new MongoClient(options.CurrentValue.ConnectionString);
            _db = _mongoClient.GetDatabase(options.CurrentValue.Database);


        }

        public IMongoCollection<TDocEntity> GetCollection<TDocEntity>()
        {
            var settings = new MongoCollectionSettings();
            if (_options.CurrentValue.IsGuidStandard)
            {
                settings.GuidRepresentation = MongoDB.Bson.GuidRepresentation.Standard;
            }
            // The collection name is the bare type name, so same-named types from different
            // namespaces share one collection.
            return _db.GetCollection<TDocEntity>(typeof(TDocEntity).Name, settings);
        }
    }
}
