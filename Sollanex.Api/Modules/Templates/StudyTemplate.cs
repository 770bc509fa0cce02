using System.Text.Json.Serialization;

namespace Sollanex.Api.Modules.Templates;

/// <summary>
/// A phase of a template's sign-off tree, with the steps it holds.
/// </summary>
public sealed record TemplateStage(
    string Id,
    string Name,
    string Description,
    IReadOnlyList<TemplateStep> Steps);

/// <summary>
/// One question of a Brief section, with an optional hint and a kind
/// (<see cref="Text"/> by default).
/// </summary>
public sealed record BriefQuestion(string Id, string Question, string? Hint = null,
    string Kind = BriefQuestion.Text)
{
    /// <summary>The default question kind: free text.</summary>
    public const string Text = "text";

    /// <summary>The question kind of the cities section.</summary>
    public const string Cities = "cities";
}

/// <summary>
/// A section of a template's Brief: its questions, and an optional
/// repeat that names each repetition of the section.
/// </summary>
public sealed record BriefSection(string Id, string Title, string? Description,
    IReadOnlyList<BriefQuestion> Questions,
    BriefRepeat? Repeat = null);

/// <summary>
/// What a repeated Brief section calls each of its repetitions.
/// </summary>
public sealed record BriefRepeat(string Noun);

/// <summary>
/// A template's Brief: its sections, with the questions each carries.
/// </summary>
public sealed record TemplateBrief(IReadOnlyList<BriefSection> Sections)
{
    /// <summary>
    /// The empty brief — one instance shared by every caller.
    /// </summary>
    public static TemplateBrief None { get; } = new([]);
}

/// <summary>
/// A study template: its sign-off stages, its front and body sections,
/// its sources and Brief, and the template's assistant.
/// </summary>
public sealed record StudyTemplate(
    string Id,
    string Name,
    string NameAr,
    string Group,
    int Order,
    string Description,
    string Basis,
    IReadOnlyList<TemplateStage> Stages,
    IReadOnlyList<TemplateSection> Front,
    IReadOnlyList<TemplateSection> Sections,
    string? Sources = null,
    TemplateBrief? Brief = null)
{
    /// <summary>
    /// The template's assistant; never written to JSON.
    /// </summary>
    [JsonIgnore]
    public TemplateAssistant? Assistant { get; init; }
}
