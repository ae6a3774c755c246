/*
 * Settings MongoDatabase reads for connection, database name and GUID storage.
 */
namespace Moonlit.Data
{
    public class MongoDbOptions
    {
        public string Database { get; set; }
        public bool IsGuidStandard { get; set; }
        public string ConnectionString { get; set; }
    }
}
