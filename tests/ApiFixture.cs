using Bralalin.Windows.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Bralalin.Windows.Tests;

[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<ApiFixture>;

/// <summary>
/// stubs/ApiServer, started in-process on the address that BuildConfig.ApiBaseUrl names, and a
/// small site on loopback for it to audit.
/// </summary>
public sealed class ApiFixture : IAsyncLifetime
{
    public WebApplication Server { get; } = ApiServer.Server.Create(["--urls", BuildConfig.ApiBaseUrl]);
    public ApiServer.State State => Server.Services.GetRequiredService<ApiServer.State>();
    public WebApplication Site { get; }
    public string SiteUrl => Site.Urls.First();
    /// <summary>While set, the server drops the connection of each token refresh.</summary>
    public bool DropRefresh { get; set; }

    public ApiFixture()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        Server.Use(async (c, next) =>
        {
            if (DropRefresh && c.Request.Path == "/auth/refresh") c.Abort();
            else await next();
        });
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        Site = builder.Build();
        // Over plain HTTP, without a meta description and with two H1s: only the title check passes.
        Site.MapGet("/{**path}", () => Results.Content(
            "<html><head><title>Test shop</title></head><body><h1>Shop</h1><h1>Offers</h1><p>Fresh bread daily.</p></body></html>",
            "text/html"));
    }

    public Task InitializeAsync() => Task.WhenAll(Server.StartAsync(), Site.StartAsync());

    public async Task DisposeAsync()
    {
        await Server.StopAsync();
        await Site.StopAsync();
    }

    /// <summary>Signs up, and so in, a new account of its own.</summary>
    public static async Task<string> NewAccount()
    {
        var email = $"t{Guid.NewGuid():N}@example.com";
        await Api.SignUp(email, "correct horse battery", "Test Person");
        return email;
    }

    /// <summary>Polls the report as ReportView does, until it and its AI section are finished.</summary>
    public static async Task<ReportOut> Finished(string id)
    {
        for (var i = 0; i < 100; i++)
        {
            var r = await Api.Report(id);
            if (!r.InProgress && !r.AiWaiting) return r;
            await Task.Delay(200);
        }
        throw new TimeoutException(id);
    }
}
