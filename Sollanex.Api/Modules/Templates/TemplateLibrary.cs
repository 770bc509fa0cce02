using System.Text.Json;

namespace Sollanex.Api.Modules.Templates;

public sealed record TemplateSummary(string Id, string Name, string NameAr, string Group, string Description,
    int SectionCount, bool Own = false);

/// <summary>
/// Every template the server can offer, read off disk once at start-up. A
/// template whose files do not read is a server bug, so one that fails raises
/// — the host never comes up rather than serving a broken catalogue.
/// </summary>
public sealed class TemplateLibrary
{
    /// <summary>
    /// The web defaults give camelCase, case-insensitive names, and the template files may contain
    /// comments.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>Grant templates are the product's first focus; they lead the picker and the edit-time search.</summary>
    private static readonly string[] GroupOrder = ["Funding"];

    private readonly Dictionary<string, StudyTemplate> _byId;
    private readonly TemplatesSetup _setup;
    private readonly TemplateFiles _files;

    public TemplateLibrary(TemplatesSetup setup)
    {
        _setup = setup;
        _files = TemplateFiles.Open(setup);
        // Templates in a group listed in GroupOrder come first, in that list's order; every other
        // group sorts after them at int.MaxValue. Within a rank, the template's own Order decides.
        All = _files.Ids.Select(Load)
            .OrderBy(t => Array.IndexOf(GroupOrder, t.Group) is var i and >= 0 ? i : int.MaxValue)
            .ThenBy(t => t.Order)
            .ToList();
        // Ordinal and case-sensitive, so ids must match exactly. A duplicate id makes ToDictionary
        // throw, and start-up fails.
        _byId = All.ToDictionary(t => t.Id, StringComparer.Ordinal);
    }

    public IReadOnlyList<StudyTemplate> All { get; }

    public StudyTemplate? Find(string id) => _byId.GetValueOrDefault(id);

    /// <summary>The folder on disk, given to agents so they can read the instructions directly.</summary>
    public string Folder(string id) =>
        _byId.ContainsKey(id) ? Path.Combine(_setup.Path, id) : throw new KeyNotFoundException(id);

    private StudyTemplate Load(string id)
    {
        if (!_files.Has(id, "template.json"))
            throw new InvalidDataException($"Template {id} has no template.json.");
        if (!_files.Has(id, "outline.json"))
            throw new InvalidDataException($"Template {id} has no outline.json.");

        // The outline is read before template.json because its Front and Sections replace whatever
        // template.json carries for those fields.
        var outline = Read<OutlineFile>("outline.json");
        var template = Read<StudyTemplate>("template.json") with
        {
            Front = outline.Front,
            Sections = outline.Sections,
            Brief = _files.Has(id, "brief.json") ? Read<TemplateBrief>("brief.json") : null,
            Assistant = LoadAssistant(id),
        };
        // The folder name is the lookup key and the path Folder returns, so an id that differs
        // would break both.
        if (template.Id != id)
            throw new InvalidDataException($"Template folder “{id}” holds a template with the id “{template.Id}”; they must match.");
        // Only the first problem is reported. The checks are lazy, so later ones are not run once
        // one fails.
        if (TemplateOutline.OutlineProblems(template)
                                .Concat(TemplateOutline.WorkOrderProblems(template))
                                .Concat(TemplateOutline.ResearchProblems(template))
                                .Concat(TemplateOutline.KindProblems(template))
                                .Concat(TemplateOutline.BriefProblems(template))
                                .Concat(TemplateOutline.AssistantProblems(template)).FirstOrDefault() is { } problem)
            throw new InvalidDataException($"Template {id}: {problem}.");
        return template;

        T Read<T>(string file)
        {
            var value = JsonSerializer.Deserialize<T>(_files.Read(id, file), Json);
            // A file holding just the JSON literal null deserializes to null; it fails here
            // instead of loading a half-empty template.
            return value ?? throw new InvalidDataException($"Template {id}: {file} is empty.");
        }
    }

    /// <summary>
    /// The agent setup folder, or none of it. A template without one is a
    /// manual-only template and loads by design; only a folder that is there
    /// and malformed raises — the host never serves a half-described agent.
    /// </summary>
    private TemplateAssistant? LoadAssistant(string id)
    {
        // The message is rewrapped so the failing template's id appears in the start-up error.
        try { return TemplateAssistant.Load(_files, id); }
        catch (InvalidDataException ex) { throw new InvalidDataException($"Template {id}: {ex.Message}."); }
    }

    /// <summary>
    /// Counts every section at every depth, with a null Children treated as none. For example, two
    /// top sections, one with three children, give 5.
    /// </summary>
    public static int CountSections(IEnumerable<TemplateSection> sections) =>
        sections.Sum(s => 1 + CountSections(s.Children ?? []));

    private sealed record OutlineFile(
        IReadOnlyList<TemplateSection> Front,
        IReadOnlyList<TemplateSection> Sections);
}
