/*
 * Runs the registration and the repository against the mongod.dll process on port 27018, which
 * lives as long as the test process. xUnit makes a new instance per test, so each test gets its
 * own database name and shares the server but not its data. Repo builds a fresh provider from
 * options pointing at that database, and Stored reads the Item collection back with a plain
 * MongoClient to see what reached the server.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using Moonlit;
using Moonlit.Data;
using Moonlit.Data.DependencyInjection;
using Xunit;

public class MongoDbTests
{
    public class Item : IDocEntity<Guid>
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    const string Url = "mongodb://127.0.0.1:27018";
    /// <summary>
    /// Started once, on first use of the class, from the build output folder; the static
    /// constructor kills it at process exit.
    /// </summary>
    static readonly Process Stub = Process.Start("dotnet", $"\"{AppContext.BaseDirectory}mongod.dll\" 27018");
    /// <summary>
    /// The "N" format drops the hyphens, and the leading letter keeps the name from starting with a
    /// digit.
    /// </summary>
    readonly string _db = $"t{Guid.NewGuid():N}";

    static MongoDbTests() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Stub.Kill();

    /// <summary>
    /// Passing standard sets IsGuidStandard: true stores ids as UuidStandard and false as
    /// UuidLegacy, as the theory below checks.
    /// </summary>
    IServiceCollection Services(bool standard = false) => new ServiceCollection().AddMongoDB(o =>
    {
        o.ConnectionString = Url;
        o.Database = _db;
        o.IsGuidStandard = standard;
    });

    MongoDbDocRepository<Item, Guid> Repo(bool standard = false) =>
        new(Services(standard).BuildServiceProvider().GetRequiredService<IMongoDb>());

    static Item Add(MongoDbDocRepository<Item, Guid> repo, string name)
    {
        var item = new Item { Id = Guid.NewGuid(), Name = name };
        repo.Insert(item);
        return item;
    }

    /// <summary>
    /// Reads through the driver rather than the repository, so the assertions see the documents as
    /// stored, in insert order on this server.
    /// </summary>
    List<BsonDocument> Stored() =>
        new MongoClient(Url).GetDatabase(_db).GetCollection<BsonDocument>("Item").Find(new BsonDocument()).ToList();

    /// <summary>
    /// The options are checked when IMongoDb is resolved, not when it is registered, so the fault
    /// shows up here.
    /// </summary>
    static string Fault(IServiceCollection services) =>
        Assert.Throws<MoonlitFaultException>(() => services.BuildServiceProvider().GetService<IMongoDb>()).Message;

    [Fact]
    public void AddMongoDB_shares_one_database_with_the_given_options()
    {
        var provider = Services().BuildServiceProvider();
        Assert.Same(provider.GetService<IMongoDb>(), provider.GetService<IMongoDb>());
        Add(Repo(), "a");
        Assert.Single(Stored());
    }

    [Fact]
    public void AddMongoDB_without_options_takes_them_from_elsewhere()
    {
        var services = new ServiceCollection().AddMongoDB();
        // The empty delegate leaves ConnectionString unset, and a later Configure adds the values;
        // both delegates run, so resolution then succeeds.
        Assert.Equal("ConnectionString cannot be null", Fault(services));
        services.Configure<MongoDbOptions>(o =>
        {
            o.ConnectionString = Url;
            o.Database = _db;
        });
        Assert.IsType<MongoDatabase>(services.BuildServiceProvider().GetService<IMongoDb>());
    }

    [Fact]
    public void MongoDatabase_refuses_missing_options()
    {
        Assert.Equal("MongoDbOptions cannot be null", Assert.Throws<MoonlitFaultException>(() => new MongoDatabase(null)).Message);
        // With ConnectionString given, Database is the value reported as missing.
        Assert.Equal("Database cannot be null", Fault(new ServiceCollection().AddMongoDB(o => o.ConnectionString = Url)));
    }

    [Theory]
    [InlineData(true, BsonBinarySubType.UuidStandard)]
    [InlineData(false, BsonBinarySubType.UuidLegacy)]
    public void GetCollection_is_named_after_the_type_and_stores_guids_as_set(bool standard, BsonBinarySubType subType)
    {
        Add(Repo(standard), "a");
        Assert.Equal(subType, Stored().Single()["_id"].AsBsonBinaryData.SubType);
    }

    [Fact]
    public void GetById_returns_the_inserted_entity_or_null()
    {
        var repo = Repo();
        var item = Add(repo, "a");
        Assert.Equal("a", repo.GetById(item.Id).Name);
        // A fresh Guid matches no document, so GetById gives null instead of throwing.
        Assert.Null(repo.GetById(Guid.NewGuid()));
    }

    [Fact]
    public void Update_changes_that_stored_entity_alone()
    {
        var repo = Repo();
        Add(repo, "a");
        var item = Add(repo, "b");
        item.Name = "c";
        repo.Update(item);
        // An Id that was never inserted changes nothing and adds nothing, so the names stay "a"
        // and "c".
        repo.Update(new Item { Id = Guid.NewGuid(), Name = "d" });
        Assert.Equal(new[] { "a", "c" }, Stored().Select(d => d["Name"].AsString));
    }

    [Fact]
    public void Remove_deletes_that_entity_alone()
    {
        var repo = Repo();
        Add(repo, "a");
        // Removal matches by Id, so "a" is left alone.
        repo.Remove(Add(repo, "b"));
        Assert.Equal("a", Stored().Single()["Name"].AsString);
    }

    [Fact]
    public void GetQuery_returns_the_matching_entities()
    {
        var repo = Repo();
        Add(repo, "a");
        Add(repo, "b");
        // "a" is stored once, so Single passes only if the filter was applied.
        Assert.Equal("a", Assert.Single(repo.GetQuery().Where(x => x.Name == "a")).Name);
    }
}
