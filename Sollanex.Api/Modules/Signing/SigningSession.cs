using Microsoft.Extensions.Configuration;
using Sollanex.Api.Modules.Assistant;

namespace Sollanex.Api.Modules.Signing;

/// <summary>
/// The assistant's account session, exactly as assistant calls pass it —
/// configuration by default, the request's own identity as the override — so the signing
/// module's cloud calls ride the same sign-in without inventing a second one.
/// </summary>
public static class SigningSession
{
    public static string? Current(AssistantKey key, IConfiguration config)
    {
        // An empty per-request key falls back to configuration, so a blank header is the same as
        // no header.
        var value = key.Value is { Length: > 0 } ? key.Value : config["OpenAI:ApiKey"];
        // Only an account session counts; any other key is not handed to the signing service.
        return value is { Length: > 4 } && value.StartsWith("jrs_", StringComparison.Ordinal)
            ? value
            : null;
    }
}
