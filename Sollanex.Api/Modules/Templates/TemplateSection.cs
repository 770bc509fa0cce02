using System.Collections.Generic;
using System.Text.Json;

namespace Sollanex.Api.Modules.Templates;

/// <summary>The workflow step a section runs in.</summary>
public sealed record TemplateStep(string Id, string Name, string By, string Description, bool Review = false);

/// <summary>
/// One section of a study's report — a heading with either more sections under it, or the structured
/// content it stands for.
/// </summary>
public sealed record TemplateSection(
    string Title, IReadOnlyList<TemplateSection>? Children = null, TemplateTable? Table = null,
    IReadOnlyList<string>? Items = null,
    string? Stage = null, string? Step = null, SectionResearch? Research = null,
    string Kind = TemplateSection.Written, string? Instructions = null,
    IReadOnlyList<string>? Mcp = null, IReadOnlyList<string>? Tools = null,
    bool Ask = true, int? Words = null, IReadOnlyList<TemplateSection>? Usual = null, string? Plan = null)
{
    /// <summary>
    /// The spaces on both sides are part of the separator, so any text joined or split with it has
    /// to use this exact constant, not a bare slash.
    /// </summary>
    public const string UsualSeparator = " / ";
    /// <summary>A section's kind is one of these, named by what it turns out.</summary>
    public const string Written = "written";
    /// <summary>
    /// Kind is a plain string, and the record itself doesn't check that it holds one of these
    /// values. Compare against these constants, not literals.
    /// </summary>
    public const string Form = "form";
    /// <summary>
    /// Changing any of these values changes the string that Kind holds for that kind, so text
    /// already using the old value will no longer match it.
    /// </summary>
    public const string Compiled = "compiled";

    /// <summary>The built-in tools the research step can run.</summary>
    public static readonly string[] BuiltInTools =
        ["get_study", "read_section", "past_studies", "read_brief_file", "calculate", "web_search"];
}

/// <summary>What the section's research step does, in what order — before its draft.</summary>
public sealed record SectionResearch(IReadOnlyList<ResearchStep>? Steps = null);

/// <summary>
/// One call of a research step — a tool, and what it's asked for.
/// </summary>
public sealed record ResearchStep(string Title, string Tool, Dictionary<string, JsonElement>? Input = null, bool Required = false);

/// <summary>
/// A table in a section: a title, its rows and column heads, and the number of empty rows it shows.
/// </summary>
public sealed record TemplateTable(string? Title = null, IReadOnlyList<TemplateRow>? Rows = null, IReadOnlyList<string>? Columns = null, int EmptyRows = 2);
