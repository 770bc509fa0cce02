using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Modules.Templates;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// Everything an assistant session needs to know about its work: what the
/// study is on, which template it follows, where it stands in the work
/// order, and the digested record of the consultant's own documents.
/// </summary>
public sealed class StudyContext {
    public required Project Project { get; init; }

    public required StudyTemplate Template { get; init; }

    public required StudyOutline Outline { get; init; }

    public required IReadOnlyList<StudyHeading> Own { get; init; }

    public required TemplateAssistant Assistant { get; init; }

    public required OutlineItem Heading { get; init; }

    public required OutlineItem Section { get; init; }

    public TemplateSection? Source { get; init; }

    public TemplateStage? Stage { get; init; }

    public TemplateStep? Step { get; init; }

    public int StepNumber { get; init; }

    public required StudyText Text { get; init; }

    public IReadOnlyList<StudyFact> Facts { get; init; } = [];

    public IReadOnlyList<StudySource> Sources { get; init; } = [];

    public IReadOnlyList<ProductProfile> Profile { get; set; } = [];

    public ProjectBriefDigest ProjectBrief { get; init; } = ProjectBriefDigest.Empty;

    /// <summary>
    /// Every product to research: the profile the consultant has kept, or,
    /// before any research is done, the one the project was named for.
    /// </summary>
    public IReadOnlyList<string> Products =>
        Profile.Count > 0 ? Profile.Select(p => p.Product).ToList()
        : ProjectBrief.Products.Count > 0 ? ProjectBrief.Products : [Project.Name];

    public IReadOnlyList<string> Locations => ProjectBrief.Cities;

    /// <summary>
    /// What the profile was made for, so a question about a different study
    /// is not answered with this one's.
    /// </summary>
    public string ProfileFor => Project.Name + "|" + ProjectBrief.ProductsMark;

    private static readonly JsonSerializerOptions ProfileJson = new(JsonSerializerDefaults.Web) {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private static IReadOnlyList<ProductProfile> ReadProfile(Project project, string madeFor) {
        // A stored profile only counts when its "for" mark equals madeFor, so a profile made
        // before the project's name or product list changed reads as empty rather than describing
        // other products. A missing or "null" Profile parses to no object and also gives an empty
        // list.
        if (JsonNode.Parse(project.Profile ?? "null") is not JsonObject root
            || (string?)root["for"] != madeFor) {
            return [];
        }

        return JsonSerializer.Deserialize<List<ProductProfile>>(
            root["products"]?.ToJsonString() ?? "[]", ProfileJson) ?? [];
    }

    /// <summary>
    /// Keeps the given product profiles for the rest of the session.
    /// Returns them together with what they were made for, in the form the
    /// project stores them.
    /// </summary>
    public string KeepProfile(string products) {
        // This replaces the whole profile for the session. A JSON "null" deserializes to null and
        // leaves an empty list.
        Profile = JsonSerializer.Deserialize<List<ProductProfile>>(products, ProfileJson)
                  ?? [];

        // The result wraps the profile with the ProfileFor mark. This is the shape ReadProfile
        // expects when it reads project.Profile back.
        return new JsonObject {
            ["for"] = ProfileFor,
            ["products"] = JsonNode.Parse(products),
        }.ToJsonString();
    }

    /// <summary>
    /// Unnumbered headings, such as front matter, show the title alone.
    /// </summary>
    public string HeadingLabel =>
        Heading.Number is { } number ? $"{number} {Heading.Title}" : Heading.Title;

    /// <summary>
    /// When the whole major heading is being written, its own first page and
    /// the sub-headings under it: what the assistant is writing in one go.
    /// Null when one item is being worked on, which is how everything else
    /// here tells the two apart.
    /// </summary>
    public IReadOnlyList<OutlineItem>? Group { get; init; }

    /// <summary>
    /// Loads the session's view of one heading: the heading, the section it
    /// sits in, the order of work, and every heading the template says.
    /// </summary>
    /// <param name="whole">
    /// Start on a major heading's first page rather than on the item: what
    /// writing a whole major heading at once begins with.
    /// </param>
    public static async Task<StudyContext?> LoadAsync(
        SollanexDbContext db, TemplateLibrary library, Guid projectId, string headingId,
        CancellationToken ct, bool whole = false) {
        var project = await db.Projects.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == projectId, ct);

        // A missing project, a project with no template, an unknown template id, or a template
        // without an assistant all end the load with null.
        StudyTemplate? template = project?.TemplateId is { } tid ? library.Find(tid) : null;
        if (template?.Assistant is not { } assistant) {
            return null;
        }

        var own = await StudyOutlines.OwnAsync(db, projectId, ct);
        StudyOutline outline = TemplateOutline.Build(template, own);

        // When the whole major heading is being written, the session is on
        // that heading itself; otherwise on the item.
        OutlineItem? group = whole ? TemplateOutline.Group(outline.Items, headingId) : null;
        // With whole set, the session sits on the major heading found by Group, not on the item. A
        // headingId that matches neither gives null below.
        OutlineItem? heading = whole ? group : TemplateOutline.WorkItem(outline.Items, headingId);

        if (heading is null) {
            return null;
        }

        // The section is the top-level item that is the heading or holds it somewhere below. A
        // top-level heading is its own section, and Brief words that case as "the front of the
        // study".
        var section = outline.Items.First(s => s == heading || Flatten(s.Children).Contains(heading));
        var versions = await db.ReportVersions.AsNoTracking()
            .Where(v => v.ProjectId == projectId)
            .Select(v => new { v.Id, v.SavedAt, v.Sfdt, v.DraftSfdt })
            .ToListAsync(ct);

        // The version the consultant has open, or else the newest save;
        // within it, the working draft when there is one.
        Guid? open = project?.OpenVersionId;
        // The open version may be unset or gone; the newest save is the fallback. With no versions
        // at all, the document is null and StudyText gets null.
        var document = versions.FirstOrDefault(v => v.Id == open)
                       ?? versions.MaxBy(v => v.SavedAt);

        var (stage, step, stepNumber) =
            WorkStart(outline.Stages, heading);

        var brief = await ProjectBriefDigest.LoadAsync(db, template, projectId, ct);

        var context = new StudyContext {
            Project = project!,
            Template = template,
            Assistant = assistant,
            Outline = outline,
            Own = own,
            Heading = heading,
            Section = section,
            Source = whole ? null : TemplateOutline.SectionOf(template, own, heading.Id),
            Group = whole ? [.. TemplateOutline.Parts(group!)] : null,
            Stage = stage,
            Step = step,
            StepNumber = stepNumber,
            Text = new StudyText(document?.DraftSfdt ?? document?.Sfdt),
            ProjectBrief = brief,

            // What has been established so far, under this template's own
            // headings.
            Facts = assistant.FactTopics.Count == 0
                ? []
                : await db.StudyFacts.AsNoTracking()
                    .Where(f => f.ProjectId == projectId)
                    .ToListAsync(ct),

            Sources = await db.StudySources.AsNoTracking()
                .Where(s => s.ProjectId == projectId)
                .ToListAsync(ct),
        };

        // This uses the same mark that ProfileFor builds, so a profile saved through KeepProfile
        // in an earlier session is read back here. Profile is settable rather than init-only,
        // which is why it is assigned after construction.
        context.Profile = ReadProfile(project!,
            project!.Name + "|" + brief.ProductsMark);

        return context;
    }

    public JsonObject Details() => new() {
        ["name"] = Project.Name,
        ["client"] = Project.Client,
        ["products"] = new JsonArray([.. Products.Select(p => (JsonNode)p)]),
        ["locations"] = new JsonArray([.. Locations.Select(l => (JsonNode)l)]),
        ["template"] = Template.Name,
        ["template_description"] = Template.Description,
        ["created"] = Project.CreatedAt.ToString("yyyy-MM-dd"),
        ["work_order"] = new JsonArray([
            .. Outline.Stages.Select(s => (JsonNode)new JsonObject {
                ["stage"] = s.Name,
                ["steps"] = new JsonArray([
                    .. s.Steps.Select(t => (JsonNode)
                        $"{t.Name} ({t.By}{(t.Review ? ", review" : "")}): {t.Description}"),
                ]),
            }),
        ]),
        ["outline"] = new JsonArray([
            .. Flatten(Outline.Items).Select(i => (JsonNode)new JsonObject {
                ["heading_id"] = i.Id,
                ["heading"] = i.Number is { } number
                    ? number + " " + i.Title
                    : i.Title,
                ["level"] = i.Level,
                ["written_in"] = WrittenIn(i) is var (s, t, n)
                    ? $"{s.Name} stage, step {n}: {t.Name}"
                    : null,
                ["when"] = When(i),
                ["written_chars"] = Text.WrittenChars(i.Id),
            }),
        ]),
    };

    /// <summary>Every step of the work, in order.</summary>
    private IReadOnlyList<(TemplateStage Stage, TemplateStep Step, int Number)> Order =>
        _order ??= Outline.Stages.SelectMany(s =>
            s.Steps.Select((t, i) => (s, t, i + 1))).ToList();

    /// <summary>
    /// This is built once on first use. Outline is init-only, so the cached order cannot fall out
    /// of step with it.
    /// </summary>
    private IReadOnlyList<(TemplateStage Stage, TemplateStep Step, int Number)>? _order;

    /// <summary>
    /// Which stage and step writes an item: its own, or, for a heading that
    /// writes none, the one its first written subheading does.
    /// </summary>
    private (TemplateStage, TemplateStep, int)? WrittenIn(OutlineItem item) {
        // An item with its own step is placed only by that step. A heading without one is placed
        // by any step among itself and its descendants, and the first of those in work order wins.
        var ids = (item.Step is { } own ? [own] : Flatten([item]).Select(i => i.Step).OfType<string>())
            .ToHashSet();

        var at = Order.ToList().FindIndex(o => ids.Contains(o.Step.Id));

        return at >= 0 ? Order[at] : null;
    }

    /// <summary>
    /// Where the step that writes an item falls in the order of work; last
    /// when no step writes it.
    /// </summary>
    private int Position(OutlineItem item) {
        var at = WrittenIn(item);

        // An item that no step writes sorts after every real step, so When calls it "later" than
        // any written heading.
        return at is { } a ? Order.ToList().IndexOf(a) : int.MaxValue;
    }

    private string When(OutlineItem item) {
        var mine = Position(item);
        var now = Position(Heading);

        return mine < now ? "earlier" : mine == now ? "this step" : "later";
    }

    /// <summary>
    /// What the session knows about the work, worded for the system prompt:
    /// the products, the study, the template, the heading, and the project's
    /// own brief.
    /// </summary>
    public string Brief() {
        List<string> under = [.. Flatten(Heading.Children).Select(c => c.Title)];
        List<string> lines = [$"Study: {Project.Name}, for {Project.Client}."];
        lines.Add($"Products: {string.Join(", ", Products)}. "
            + $"Locations: {(Locations.Count > 0 ? string.Join(", ", Locations) : "not given yet")}.");
        lines.Add($"Template: {Template.Name}. {Template.Description}");
        lines.Add($"Subheading to write: {HeadingLabel} (heading_id {Heading.Id}), in "
            + $"{(Section == Heading ? "the front of the study" : $"section {Section.Number} {Section.Title}")}.");

        foreach (var p in Profile) {
            lines.Add($"What “{p.Product}” is{(p.Confident ? "" : " (a best guess from its name alone: confirm it with the consultant first)")}: {p.Is} "
                + $"{(p.NameKind == "generic"
                    ? "The study names it by its ordinary name."
                    : $"The study's name is a brand or working name: look it up as {p.Generic}, never by that name alone.")} "
                + $"Generic name: {p.Generic} ({p.GenericAr}). "
                + $"Search terms, specific to broad: {string.Join("; ", p.Terms)}. "
                + $"Likely HS headings: {(p.Hs.Count > 0 ? string.Join("; ", p.Hs.Select(h => $"{h.Code} {h.Description}")) : "none identified")}. "
                + $"Related products: {(p.Related.Count > 0 ? string.Join(", ", p.Related) : "none")}. "
                + $"Regulators: {(p.Regulators.Count > 0 ? string.Join(", ", p.Regulators) : "none identified")}.");
        }

        if (under.Count > 0) {
            lines.Add($"Headings under it, already in the document and each written on its own: {string.Join("; ", under)}.");
        }

        if (Stage is { } stage && Step is { } step) {
            lines.Add($"Where you are in the work order: {stage.Name} stage, step {StepNumber} of "
                + $"{stage.Steps.Count}, {step.Name}, done by {step.By}. {step.Description}");
            // Take(at) lists every step before the heading's step. Skip(at + 1) leaves out that
            // step itself, so it appears in neither line.
            var at = Position(Heading);
            lines.Add($"Written before this step: {Steps(Order.Take(at))}.");
            lines.Add($"Written after it: {Steps(Order.Skip(at + 1))}.");
        }

        if (ProjectBrief.Text.Length > 0) {
            lines.Add("\r\n# The project brief\r\n"
                + "What the client and the consultant have said about the project, as it stands now. "
                + "Files are listed by a key in square brackets; read one with read_brief_file.\r\n\r\n"
                + ProjectBrief.Text);
        }

        if (Assistant.FactTopics.Count > 0) {
            lines.Add("\r\n# The study's fact file\r\n"
                + "What has been established for this study so far, under any of its headings. "
                + "Each fact is listed under its key in square brackets, with its source.\r\n\r\n"
                + StudyFacts.Read(this));
        }

        // The brief and fact-file blocks carry their own \r\n breaks, and the lines are joined
        // with \n.
        return string.Join('\n', lines);
    }

    public static IEnumerable<OutlineItem> Flatten(IEnumerable<OutlineItem> items) =>
        items.SelectMany(i => Flatten(i.Children).Prepend(i));

    /// <summary>One of the template's headings, as the consultant would say it.</summary>
    /// <remarks>
    /// Matches the number, then the title, then the last part of an own
    /// heading's usual name ("Scope of services" for "Terms / Scope of
    /// services").
    /// </remarks>
    public OutlineItem? Find(string numberOrTitle) {
        List<OutlineItem> all = [.. Flatten(Outline.Items)];

        // Number is tried before title, so a title that looks like another heading's number
        // resolves to that numbered heading.
        if (all.FirstOrDefault(i => i.Number == numberOrTitle)
            is { } byNumber) return byNumber;

        if (all.FirstOrDefault(i => i.Title == numberOrTitle)
            is { } byTitle) return byTitle;

        // Only the part after the last " / " is compared, and only for own headings that have a
        // usual name. The match is then resolved to the outline item through its HeadingId.
        var added = Own.FirstOrDefault(h => h.Usual is not null
            && h.Usual.Split(TemplateSection.UsualSeparator)[^1] == numberOrTitle);

        return added is null ? null : all.FirstOrDefault(i => i.Id == added.HeadingId);
    }

    private static string Steps(IEnumerable<(TemplateStage Stage, TemplateStep Step, int Number)> steps) {
        var by = steps.GroupBy(s => s.Stage.Name)
            .Select(g => g.Key + ": " + string.Join(", ", g.Select(s => s.Step.Name)))
            .ToList();

        // An empty list reads "nothing yet", which covers the first step of the work having
        // nothing before it.
        return by.Count > 0 ? string.Join("; ", by) : "nothing yet";
    }

    /// <summary>
    /// Where the heading stands in the work: the first step, in order of
    /// work, that writes it or any heading under it; none when no step does.
    /// </summary>
    private static (TemplateStage? Stage, TemplateStep? Step, int Number) WorkStart(
        IReadOnlyList<TemplateStage> stages, OutlineItem heading) {
        var order = stages.SelectMany(s =>
            s.Steps.Select((t, i) => (s, t, Number: i + 1))).ToList();

        // A heading with its own step is placed by that step alone, as WrittenIn places it.
        var ids = (heading.Step is { } own ? [own] : Flatten([heading]).Select(i => i.Step).OfType<string>()).ToHashSet();
        // Number is the step's 1-based number within its own stage, not across all stages. For
        // example, the third step of the second stage gives 3.
        var at = order.FindIndex(o => ids.Contains(o.t.Id));

        // Stage and Step are null and StepNumber is 0 when nothing under the heading has a step.
        // Brief skips the work-order lines in that case.
        return at >= 0 ? (order[at].s, order[at].t, order[at].Number) : (null, null, 0);
    }
}
