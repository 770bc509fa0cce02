/*
 * Exposes HTTP routes under /api/mcp that list the MCP servers, list one server's tools and run
 * one of its tools, all through the injected McpServers. Both per-server routes first resolve the
 * server from the query-string template and the route id, and answer 404 before contacting
 * anything if there is no match. Exceptions of the kinds Failed accepts become a 502 problem
 * response carrying the exception's message. Other exceptions are not caught.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using ModelContextProtocol;

namespace Sollanex.Api.Modules.Mcp;

/// <summary>
/// The MCP servers: lists them, lists the tools one offers, and runs one of its tools.
/// </summary>
public static class McpEndpoints
{
    public static IEndpointRouteBuilder MapMcpEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/mcp")
            .WithTags("MCP");

        // There is no lookup or failure handling here, so whatever servers.All holds is returned
        // as it stands.
        group.MapGet("/", (McpServers servers) => TypedResults.Ok(servers.All));

        group.MapGet("/{id}/tools", async Task<Results<Ok<IReadOnlyList<McpToolInfo>>, NotFound, ProblemHttpResult>> (string id, string template, McpServers servers, CancellationToken ct) =>
        {
            // The lookup needs both values: template comes from the query string and id from the
            // route.
            var found = servers.Find(template, id);
            if (found is null)
            {
                return TypedResults.NotFound();
            }

            try
            {
                return TypedResults.Ok(await servers.ToolsAsync(found, ct));
            }
            catch (Exception ex) when (Failed(ex))
            {
                // The route id, not the found server, names the server in the 502 title.
                return Unavailable(id, ex);
            }
        });

        group.MapPost("/{id}/tools/{tool}", async Task<Results<Ok<McpToolResult>, NotFound, ProblemHttpResult>> (
            string id,
            string tool,
            string template,
            McpCallRequest request,
            McpServers servers,
            CancellationToken ct) =>
        {
            var found = servers.Find(template, id);
            if (found is null)
            {
                return TypedResults.NotFound();
            }

            // Missing or null arguments become an empty dictionary. Each JsonElement is boxed
            // unchanged, so {"q":"x"} gives one entry "q" that holds the JSON string element.
            var arguments = (request.Arguments ?? [])
                .ToDictionary(a => a.Key, a => (object?)a.Value);

            try
            {
                return TypedResults.Ok(await servers.CallAsync(found, tool, arguments, ct));
            }
            catch (Exception ex) when (Failed(ex))
            {
                return Unavailable(id, ex);
            }
        });

        // Returning the builder lets the caller chain further mappings.
        return app;
    }

    /// <summary>The failures that mean the server couldn't be reached or didn't answer.</summary>
    private static bool Failed(Exception ex)
        => ex is McpException or IOException or InvalidOperationException or System.ComponentModel.Win32Exception;

    /// <summary>A server that couldn't be reached or didn't answer is reported as a bad gateway.</summary>
    private static ProblemHttpResult Unavailable(string id, Exception ex)
        => TypedResults.Problem(ex.Message, statusCode: 502, title: $"The MCP server '{id}' isn't available.");
}
