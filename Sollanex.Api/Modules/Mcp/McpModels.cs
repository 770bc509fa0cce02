using System.Text.Json;

namespace Sollanex.Api.Modules.Mcp;

/// <summary>An MCP server and what it offers.</summary>
/// <param name="Id">The server's id.</param>
/// <param name="Name">The server's name.</param>
/// <param name="Version">The server's version.</param>
/// <param name="Description">What the server offers, as it describes itself.</param>
/// <param name="Template">The template the server belongs to.</param>
public sealed record McpServerInfo(string Id, string Name, string Version, string? Description, string Template);

/// <summary>A tool a server offers, for a person to fill in and run.</summary>
/// <param name="Name">The name to run it by.</param>
/// <param name="Description">What the tool does, as the server describes it.</param>
/// <param name="InputSchema">The JSON schema of its arguments.</param>
public sealed record McpToolInfo(string Name, string Description, JsonElement InputSchema);

/// <summary>What running a tool returned.</summary>
/// <param name="IsError">The server reported that the run went wrong; <paramref name="Text"/> is its answer.</param>
/// <param name="Text">The text parts of the run's answer, one per entry.</param>
public sealed record McpToolResult(bool IsError, IReadOnlyList<string> Text);

/// <summary>A tool to run: its arguments, one value per argument name.</summary>
public sealed record McpCallRequest(Dictionary<string, JsonElement>? Arguments);
