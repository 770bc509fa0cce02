namespace Sollanex.Api.Modules.Templates;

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
