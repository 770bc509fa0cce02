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
