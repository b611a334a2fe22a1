/*
 * Tests MongoDbRuntimeQueryService against a StandInServer that serves only MongoDB, which the
 * constructor seeds with five cars in shop.cars. Each test gets a fresh server and client, so
 * inserted documents never build up across tests. Dispose closes the client before the server it
 * connects to. A filter that is a JSON object acts as a find filter, and an array acts as an
 * aggregation pipeline.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using ObdeNix.AIBridge.Services.Runtime;
using ObdeNix.AIBridge.StandIn;

namespace ObdeNix.AIBridge.Tests;

public sealed class MongoDbRuntimeQueryServiceTests : IDisposable
{
    private readonly StandInServer _server = StandInServer.Start(httpPort: null, mongoPort: 0);
    private readonly MongoClient _client;
    private readonly IMongoCollection<BsonDocument> _cars;

    public MongoDbRuntimeQueryServiceTests()
    {
        _client = new MongoClient(_server.MongoConnectionString);
        _cars = _client.GetDatabase("shop").GetCollection<BsonDocument>("cars");
        _cars.InsertMany(new[]
        {
            new BsonDocument { { "brand", "Honda" }, { "model", "City" }, { "price", 500 }, { "color", "red" } },
            new BsonDocument { { "brand", "Honda" }, { "model", "Civic" }, { "price", 700 }, { "color", "black" } },
            new BsonDocument { { "brand", "Honda" }, { "model", "Jazz" }, { "price", 400 }, { "color", "red" } },
            new BsonDocument { { "brand", "Toyota" }, { "model", "Vios" }, { "price", 450.5 }, { "color", "red" } },
            new BsonDocument { { "brand", "Toyota" }, { "model", "Camry" }, { "price", 900 }, { "color", "white" } }
        });
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// A maxRows of 0 returns every match in insertion order, and a positive value caps the result,
    /// for pipelines too. Red cars sorted by falling price are City 500, Vios 450.5 and Jazz 400,
    /// so a cap of 2 keeps City and Vios. A leading // line is skipped.
    /// </summary>
    [Theory]
    [InlineData("// Honda from 500 up\n{ \"brand\": \"Honda\", \"price\": { \"$gte\": 500 } }", 0, "City,Civic")]
    [InlineData("{ \"brand\": \"Honda\", \"price\": { \"$gte\": 500 } }", 1, "City")]
    [InlineData("[{ \"$match\": { \"color\": \"red\" } }, { \"$sort\": { \"price\": -1 } }, { \"$project\": { \"_id\": 0, \"model\": 1 } }]", 0, "City,Vios,Jazz")]
    [InlineData("[{ \"$match\": { \"color\": \"red\" } }, { \"$sort\": { \"price\": -1 } }]", 2, "City,Vios")]
    public async Task ReadDocumentsAsync_ReadsWithAFindFilterOrAPipeline(string filterQuery, int maxRows, string expectedModels)
    {
        var documents = await MongoDbRuntimeQueryService.Instance.ReadDocumentsAsync(_cars, filterQuery, maxRows, CancellationToken.None);

        Assert.Equal(expectedModels, string.Join(",", documents.Select(document => document["model"].AsString)));
    }

    /// <summary>
    /// An empty filter counts all five documents, and a pipeline matching nothing gives 0. A
    /// pipeline containing $out gives null instead of a count.
    /// </summary>
    [Theory]
    [InlineData("", 5L)]
    [InlineData("{ \"color\": \"red\" }", 3L)]
    [InlineData("[{ \"$match\": { \"brand\": \"Toyota\" } }]", 2L)]
    [InlineData("[{ \"$match\": { \"brand\": \"Kia\" } }]", 0L)]
    [InlineData("[{ \"$match\": { \"brand\": \"Toyota\" } }, { \"$out\": \"copy\" }]", null)]
    public async Task CountDocumentsAsync_CountsFiltersAndPipelines(string filterQuery, long? expected)
    {
        Assert.Equal(expected, await MongoDbRuntimeQueryService.Instance.CountDocumentsAsync(_cars, filterQuery, CancellationToken.None));
    }
}
