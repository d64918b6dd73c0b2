using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;
using ZALVILIX.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALVILIX.Tests;

/// <summary>
/// Starts stubs/AdServer in the test process; the engine reaches it through HttpClient's default proxy,
/// as an app's requests to the ad network's host would.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplication app;

    public AdServer Server { get; } = new AdServer();

    public async Task InitializeAsync()
    {
        app = Server.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        UseServer();
    }

    public void UseServer()
    {
        HttpClient.DefaultProxy = new WebProxy(app.Urls.First());
    }

    /// <summary>Points the engine at a server that answers every request with this status and body.</summary>
    public static async Task<WebApplication> Answering(int status, string body)
    {
        var answer = WebApplication.CreateBuilder(new[] { "--urls", "http://127.0.0.1:0" }).Build();
        answer.Run(context =>
        {
            context.Response.StatusCode = status;
            return context.Response.WriteAsync(body);
        });
        await answer.StartAsync();
        HttpClient.DefaultProxy = new WebProxy(answer.Urls.First());
        return answer;
    }

    public Task DisposeAsync()
    {
        return app.StopAsync();
    }
}

[CollectionDefinition("ad server")]
public sealed class AdServerCollection : ICollectionFixture<ServerFixture>
{
}
