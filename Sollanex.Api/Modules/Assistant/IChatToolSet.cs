using System.Text.Json.Nodes;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// A set of tools a chat can be offered besides its own, so a module can extend a
/// chat without editing it. Its names must not clash with `read_section` or
/// `calculate`, or with another set's: the chat offers them all to the model as
/// one list, and `CallAsync` looks across it by name.
/// </summary>
public interface IChatToolSet
{
    /// <summary>The tools of this set, in the shape the Responses API expects.</summary>
    IEnumerable<JsonObject> Definitions();

    /// <summary>Whether a tool of this name belongs to this set.</summary>
    bool Has(string name);

    /// <summary>
    /// The title of a step in a chat for one of this set's tools — said to the person
    /// the way the chat's own tools are, never failing.
    /// </summary>
    string Title(string name, JsonObject? args);

    /// <summary>
    /// One of the tools this set contributed, answered as a result — never thrown,
    /// and worded even when it went wrong.
    /// </summary>
    Task<string> CallAsync(string name, JsonObject args, CancellationToken ct);
}
