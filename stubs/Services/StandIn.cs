// Stand-ins for the outside services the engine calls, in one program on loopback: the Responses API
// (Responses.cs), the account server's token renewal and signing (Accounts.cs), Microsoft Graph and Gmail
// (Mail.cs), Clio and iManage (Clio.cs). The engine reaches the last four at their own https addresses,
// which a setting rewrites to {this server}/{host}{path}. State is kept in memory; the mailbox, calendar
// and matters come from data.json.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Sollanex.Stubs.Services;

public static class StandIn
{
    /// <summary>
    /// The stand-in, built but not started. A test starts it on a free port with
    /// <c>--urls http://127.0.0.1:0</c> and reads the bound address from <c>Urls</c> after <c>StartAsync</c>.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        // Comments are skipped, so the data file can say at its top what it stands in for.
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")),
            documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
        var accounts = new Accounts();
        Responses.Map(app);
        accounts.Map(app);
        new Mail(data, accounts).Map(app);
        new Clio(data, accounts).Map(app);
        return app;
    }

    /// <summary>The bearer token a request carries, or null.</summary>
    public static string? Bearer(HttpContext http) =>
        http.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && header[7..].Trim() is { Length: > 0 } token ? token : null;

    /// <summary>This server's own address, as the caller reached it.</summary>
    public static string Self(HttpContext http) => $"{http.Request.Scheme}://{http.Request.Host}";

    /// <summary>Lets a request through only with a token <paramref name="accepts"/> takes, answering <paramref name="refused"/> otherwise.</summary>
    public static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> Requires(
        Func<string?, bool> accepts, IResult refused) =>
        async (context, next) => accepts(Bearer(context.HttpContext)) ? await next(context) : refused;

    /// <summary>
    /// Whether a text holds what is searched for, in any case: a word at the start of one of its words, or a
    /// phrase (with spaces) anywhere.
    /// </summary>
    public static bool Mentions(string text, string words) => words.Contains(' ')
        ? text.Contains(words, StringComparison.OrdinalIgnoreCase)
        : Regex.IsMatch(text, $@"(?<![\p{{L}}\p{{N}}]){Regex.Escape(words)}", RegexOptions.IgnoreCase);

    /// <summary>An error in the shape these services share: {error: {message, code}}.</summary>
    public static IResult Error(int status, string message, string? code = null) =>
        Results.Json(new JsonObject { ["error"] = code is null ? new JsonObject { ["message"] = message } : new JsonObject { ["message"] = message, ["code"] = code } }, statusCode: status);
}
