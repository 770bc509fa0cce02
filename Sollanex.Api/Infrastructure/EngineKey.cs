using System.Security.Cryptography;
using System.Text;

namespace Sollanex.Api.Infrastructure;

/// <summary>
///   The engine's door, guarded by a shared key sent in a header. When no key is
///   configured, every request passes.
/// </summary>
public sealed class EngineKey(RequestDelegate next, IConfiguration config) {
    public const string Header = "X-Sollanex-Engine-Key";
    /// <summary>
    /// A missing or empty Engine:Key leaves this null, which turns the guard off.
    /// </summary>
    private readonly byte[]? _key = config["Engine:Key"] is { Length: > 0 } key ? Encoding.UTF8.GetBytes(key) : null;

    public Task InvokeAsync(HttpContext http) {
        if (_key is null) return next(http);

        // A missing header becomes zero bytes, which never match, since a configured key is never
        // empty.
        byte[] offered = Encoding.UTF8.GetBytes(http.Request.Headers[Header].FirstOrDefault() ?? "");
        // The comparison takes the same time wherever the bytes differ.
        if (offered.Length == _key.Length
            && CryptographicOperations.FixedTimeEquals(offered, _key)) return next(http);

        http.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return Task.CompletedTask;
    }
}
