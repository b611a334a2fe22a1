// Stands in for the servers ObdeNix AI Bridge talks to, on 127.0.0.1: an OpenAI-compatible AI
// provider (OpenAiStandIn.cs), the update feed (a JSON file served as it is at /update) and a
// MongoDB server (MongoWireListener.cs over MongoStore.cs).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ObdeNix.AIBridge.StandIn;

public sealed class StandInServer : IDisposable
{
    private readonly WebApplication? _web;
    private readonly MongoWireListener? _mongo;

    private StandInServer(WebApplication? web, MongoWireListener? mongo, MongoStore mongoStore)
    {
        _web = web;
        _mongo = mongo;
        Mongo = mongoStore;
    }

    /// <summary>
    /// Starts the HTTP side when httpPort is given and the MongoDB listener when mongoPort is
    /// given; port 0 takes a free port. The update file is read again on every request.
    /// </summary>
    public static StandInServer Start(int? httpPort = 0, int? mongoPort = 0, string? updateFile = null, string? mongoSeedFile = null)
    {
        var store = new MongoStore();
        if (mongoSeedFile != null)
            store.Seed(mongoSeedFile);

        WebApplication? web = null;
        if (httpPort.HasValue)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{httpPort.Value}");
            web = builder.Build();
            OpenAiStandIn.Map(web);
            web.MapMethods("/update", new[] { "GET", "POST" }, () => (updateFile == null)
                ? Results.NotFound()
                : Results.Text(File.ReadAllText(updateFile), "application/json"));
            web.Start();
        }

        var mongo = mongoPort.HasValue ? new MongoWireListener(store, mongoPort.Value) : null;
        return new StandInServer(web, mongo, store);
    }

    public int HttpPort => (_web == null) ? 0 : new Uri(_web.Urls.First()).Port;
    public int MongoPort => _mongo?.Port ?? 0;
    public string AiBaseUrl => $"http://127.0.0.1:{HttpPort}/v1";
    public string UpdateUrl => $"http://127.0.0.1:{HttpPort}/update";
    public string MongoConnectionString => $"mongodb://127.0.0.1:{MongoPort}";

    /// <summary>
    /// The in-memory MongoDB data, for seeding and changing documents from tests.
    /// </summary>
    public MongoStore Mongo { get; }

    public void Dispose()
    {
        _mongo?.Dispose();
        if (_web == null)
            return;
        _web.StopAsync().GetAwaiter().GetResult();
        _web.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
