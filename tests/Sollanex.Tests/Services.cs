using Microsoft.AspNetCore.Builder;
using Sollanex.Stubs.Services;

namespace Sollanex.Tests;

/// <summary>
/// The outside services' stand-in (stubs/Services), started in the test on a free loopback port, with
/// the settings that point the engine at it.
/// </summary>
public sealed class Services : IAsyncDisposable
{
    private readonly WebApplication _app;

    private Services(WebApplication app) => (_app, Url) = (app, app.Urls.First());

    public string Url { get; }

    public (string Key, string? Value)[] Settings =>
    [
        ("OpenAI:BaseUrl", Url + "/v1"), ("OpenAI:ApiKey", "jrs_test"), ("Connectors:BaseUrl", Url),
        ("Signing:BaseUrl", Url), ("Connectors:ServicesUrl", Url),
    ];

    public static async Task<Services> StartAsync()
    {
        var app = StandIn.Create(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new Services(app);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
