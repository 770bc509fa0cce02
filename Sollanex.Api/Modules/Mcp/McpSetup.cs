using System.IO;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Sollanex.Api.Modules.Mcp;

/// <summary>
/// How the Node-hosted MCP servers are found and launched - from <c>Mcp:*</c> configuration falling
/// back to defaults. The servers' folder (the one holding servers.json) is resolved against the
/// content root and can be overridden for deployments where the MCP layout differs.
/// </summary>
public sealed record McpSetup(string ListPath, string Node, bool NodeIsElectron, string DataPath)
{
    /// <summary>
    /// Path.GetFullPath with a base resolves a relative Mcp:Path against the content root, while an
    /// absolute one is kept as given. The default climbs three levels up to a sibling "mcp" folder.
    /// DataPath always nests under dataPath.
    /// </summary>
    public static McpSetup From(IConfiguration config, IHostEnvironment env, string dataPath) =>
        new(
            ListPath: Path.GetFullPath(config["Mcp:Path"] ?? Path.Combine("..", "..", "..", "mcp"), env.ContentRootPath),
            Node: config["Mcp:Node"] ?? "node",
            NodeIsElectron: config.GetValue("Mcp:NodeIsElectron", false),
            DataPath: Path.Combine(dataPath, "mcp"));
}
