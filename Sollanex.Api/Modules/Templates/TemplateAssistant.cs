using System.Text.Json;

namespace Sollanex.Api.Modules.Templates;

/// <summary>
/// A template's AI assistant: the prompts it loads from the template's <c>assistant/</c> folder.
/// </summary>
public sealed record TemplateAssistant(
    string Role, string Profile, string Understand,
    string Research, string ResearchLastRound, string Draft, string Reply, string ReplyEdits,
    string ReplyRewrite, string ReplyGroup, string ReplyScope, string Plan, string Writing,
    string Length, string Tighten, string Facts, string WebSearch,
    IReadOnlyDictionary<string, string> Kinds,
    IReadOnlyDictionary<string, string> Shapes,
    IReadOnlyDictionary<string, string> Placeholders,
    IReadOnlyList<string> FactTopics,
    int LookupDays)
{
    public const string Folder = "assistant";

    /// <summary>
    /// The response shapes the assistant has a prompt for in its <c>shapes/</c> folder.
    /// </summary>
    public static readonly string[] ShapeNames = ["blocks", "fields", "rows"];

    /// <summary>
    /// Reads a template's assistant prompts from its <c>assistant/</c> folder, or <c>null</c> when
    /// the template has no such folder. Every prompt must be present and non-empty;
    /// <c>kinds/</c> and <c>shapes/</c> hold one <c>*.md</c> prompt per topic.
    /// <c>assistant.json</c> holds the placeholders, the facts the assistant keeps and
    /// how many days lookups are kept.
    /// </summary>
    public static TemplateAssistant? Load(TemplateFiles files, string id)
    {
        // Without the folder the template has no assistant. That is not an error.
        if (!files.HasFolder(id, Folder))
            return null;
        // The settings file is optional. When it is absent, or its JSON is the literal null, there
        // are no placeholders, no fact topics and zero lookup days. Web defaults make property
        // names case-insensitive and camelCase.
        var settings = files.Has(id, [Folder, "assistant.json"])
            ? JsonSerializer.Deserialize<Settings>(files.Read(id, [Folder, "assistant.json"]), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            : null;
        // Paths are relative to the assistant folder. The error messages omit the template id, so
        // callers are expected to add it.
        string Required(params string[] path)
        {
            if (!files.Has(id, [Folder, .. path]))
                throw new InvalidDataException($"its assistant has no {string.Join('/', path)}");
            // Surrounding whitespace is trimmed before the empty check, so a file holding only
            // blank lines counts as empty.
            var text = files.Read(id, [Folder, .. path]).Trim();
            if (text.Length == 0)
                throw new InvalidDataException($"its assistant's {string.Join('/', path)} is empty");
            return text;
        }
        // The file name without ".md" is the key, so "kinds/pdf.md" becomes "pdf". Keys compare
        // case-sensitively, and an empty topic file throws just like a missing required prompt.
        Dictionary<string, string> Topics(string sub) => files
            .Names(id, ".md", [Folder, sub])
            .ToDictionary(Path.GetFileNameWithoutExtension,
                          name => Required([sub, name]),
                          StringComparer.Ordinal);
        // Fields are positional, so each prompt must stay in the same order as the record's
        // parameters. Prompts are read in that order, so the first one missing or empty is the one
        // reported.
        return new(
            Required("role.md"),
            Required("profile.md"),
            Required("understand.md"),
            Required("research.md"),
            Required("research-last-round.md"),
            Required("draft.md"),
            Required("reply.md"),
            Required("reply-edits.md"),
            Required("reply-rewrite.md"),
            Required("reply-group.md"),
            Required("reply-scope.md"),
            Required("plan.md"),
            Required("writing.md"),
            Required("length.md"),
            Required("tighten.md"),
            Required("facts.md"),
            Required("web-search.md"),
            Topics("kinds"),
            Topics("shapes"),
            settings?.Placeholders ?? new(),
            settings?.Facts?.Topics ?? [],
            Math.Max(0, settings?.Lookups?.KeepDays ?? 0));
    }

    private sealed record Settings(
        Dictionary<string, string>? Placeholders,
        FactSettings? Facts,
        LookupSettings? Lookups);

    private sealed record FactSettings(List<string>? Topics);

    /// <summary>
    /// A missing keepDays binds to 0, and a negative value is clamped to 0 on load.
    /// </summary>
    private sealed record LookupSettings(int KeepDays);
}
