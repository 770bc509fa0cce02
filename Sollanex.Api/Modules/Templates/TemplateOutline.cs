using System.Text.Json;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Templates;

public static partial class TemplateOutline {

    // The outline of a study: the front headings, then the numbered sections, with the study's own headings under the subsections planned from usual ones.
    public static StudyOutline Build(StudyTemplate template, IReadOnlyCollection<StudyHeading>? own = null) {
        var items = new List<OutlineItem>();
        var front = template.Front ?? [];
        var owned = (own ?? []).ToLookup(h => h.ParentId);
        for (var i = 0; i < front.Count; i++)
            items.Add(new OutlineItem(FrontBookmark(i), null, front[i].Title, 1, front[i].Stage, front[i].Step, [], front[i].Kind, OutlineForm.Of(front[i].Table), Work: true, Planned: false));
        for (var i = 0; i < template.Sections.Count; i++) items.Add(Item(template, template.Sections[i], [i + 1], null, null, owned));
        // The sources heading is found by title among the front headings only, and only the first
        // match is used. It is null when Sources is unset or names no front heading.
        var sourcesId = front.Select((f, i) => (f, i)).Where(x => x.f.Title == template.Sources)
            .Select(x => FrontBookmark(x.i)).FirstOrDefault();
        return new(template.Stages, items, sourcesId);
    }

    // Numbered level one: "SECTION 3: RESEARCH", in the document and everywhere it is counted.
    public static string SectionHeading(int number, string title) => $"SECTION {number}: {title.ToUpperInvariant()}";

    // The bookmark names a place in the outline by its number ("_Tz3_2"), so that the same title twice — 6.2 standards, 10.2 standards — stays two places.
    public static string Bookmark(IReadOnlyList<int> path) => "_Tz" + string.Join('_', path);

    // A front heading, which has no number: its place is "_TzF" and its position.
    public static string FrontBookmark(int index) => "_TzF" + (index + 1);

    // What a bookmark points at, or nothing if it is no heading of this template: "_TzF2" is the second front heading, "_Tz3_2_1" is the first subsection under the second subsection of section three.
    public static TemplateSection? SectionAt(StudyTemplate template, string bookmark) {
        var front = template.Front ?? [];
        if (bookmark.StartsWith("_TzF", StringComparison.Ordinal)) {
            // Front bookmarks are 1-based and are checked against the front count, so "_TzF0" or
            // one past the end gives null rather than throwing.
            return int.TryParse(bookmark.AsSpan(4), out var number) && number >= 1 && number <= front.Count ? front[number - 1] : null;
        }
        if (!bookmark.StartsWith("_Tz", StringComparison.Ordinal)) return null;
        IReadOnlyList<TemplateSection> level = template.Sections;
        TemplateSection? found = null;
        // Each number steps one level down through the children. Any part that is not a number in
        // range, including an empty part from "_Tz" alone or a doubled "_", makes the whole
        // bookmark unknown.
        foreach (var part in bookmark[3..].Split('_')) {
            if (!int.TryParse(part, out var number) || number < 1 || number > level.Count) return null;
            found = level[number - 1];
            level = found.Children ?? [];
        }
        return found;
    }

    static OutlineItem Item(StudyTemplate template, TemplateSection section, int[] path, string? parentStage, string? parentStep, ILookup<string?, StudyHeading> own) {
        var children = section.Children ?? [];
        // A heading with usual sub-headings carries the study's own headings planned from them; any other heading carries its template children.
        var planned = section.Usual is { Count: > 0 };
        var writable = section.Instructions is not null || section.Table is not null;
        // A planned heading has text only if it says how to write it. Any other heading has text
        // when it is a leaf, or when it sits below a section and still has instructions or a
        // table; a top-level section with children never has its own text.
        var work = planned ? writable : children.Count == 0 || (path.Length > 1 && writable);
        // The stage comes from the topmost section and passes down unchanged, while the step goes
        // the other way: a child's own step overrides the one it inherits.
        var stage = parentStage ?? section.Stage;
        // The step is the reverse of the stage: the nearest heading that names one wins.
        var step = section.Step ?? parentStep;
        var id = Bookmark(path);
        return new(id, string.Join('.', path), section.Title, path.Length, stage, step,
            planned ? Own(template, id, path, stage, step, own) : children.Select((child, i) => Item(template, child, [.. path, i + 1], stage, step, own)).ToList(),
            section.Kind, OutlineForm.Of(section.Table), Work: work, Planned: planned);
    }

    // The study's own headings under a planned heading, in their order, each with its own headings under it.
    static List<OutlineItem> Own(StudyTemplate template, string parent, int[] path, string? stage, string? step, ILookup<string?, StudyHeading> own) =>
        own[parent].OrderBy(h => h.Position).Select((heading, i) => {
            // Own headings number on from the planned heading's path by their position order, so
            // 3.2 with two own headings gives 3.2.1 and 3.2.2, whatever gaps the Position values
            // leave.
            var number = (int[])[.. path, i + 1];
            var custom = OwnSection(template, heading);
            var headingStep = custom?.Step ?? step;
            // Own headings nest by ParentId, so a study heading's children are looked up under its
            // HeadingId. A heading listed as its own parent would recurse without end.
            var below = Own(template, heading.HeadingId, number, stage, headingStep, own);
            // An own heading has text when nothing sits under it, or when its usual sub-heading
            // gives instructions; a grouping own heading without instructions is left to its
            // children.
            return new OutlineItem(heading.HeadingId, string.Join('.', number), heading.Title, number.Length, stage, headingStep,
                below, TemplateSection.Written, null, Work: below.Count == 0 || custom?.Instructions is not null, Planned: false);
        }).ToList();

    // The usual sub-headings under a subsection, in their order, each followed by its own usual sub-headings, named "parent / child".
    public static IEnumerable<(string Title, TemplateSection Section, bool Deeper)> Usual(TemplateSection subsection) => (subsection.Usual ?? []).SelectMany(usual => new[] { (usual.Title, usual, false) }.Concat((usual.Usual ?? []).Select(deeper => (usual.Title + TemplateSection.UsualSeparator + deeper.Title, deeper, true))));

    // The subsection a study's heading was planned under, when its id says so ("_Tz3_2_1" lies under 3.2) and the template names it.
    static TemplateSection? SubsectionOf(StudyTemplate template, string bookmark) {
        // The pattern needs at least three parts, so a two-part id like "_Tz3_2" names the
        // subsection itself and yields null; "_Tz3_2_1_4" still resolves to 3.2, since only the
        // first two numbers are used.
        if (!bookmark.StartsWith("_Tz", StringComparison.Ordinal) || bookmark[3..].Split('_') is not [var sectionNumber, var subNumber, _, ..])
            return null;
        return SectionAt(template, "_Tz" + sectionNumber + "_" + subNumber);
    }

    // What this study's own heading is written from: the usual sub-heading it names, under the study's title and with the study's brief added to its instructions. The study's own idea is written from its brief alone, with the subsection's step, servers and tools.
    public static TemplateSection? OwnSection(StudyTemplate template, StudyHeading heading) {
        var subsection = SubsectionOf(template, heading.HeadingId);
        if (subsection is null) return null;
        // Only the first usual sub-heading with that title is used, and deeper ones are matched by
        // their "parent / child" name. If the name matches none, the heading falls through to a
        // blank written section built from the brief.
        if (heading.Usual is { } name && Usual(subsection).FirstOrDefault(u => u.Title == name).Section is { } usual)
            return usual with {
                Title = heading.Title, Usual = null,
                Step = usual.Step ?? subsection.Step,
                Instructions = heading.Brief is null ? usual.Instructions : (usual.Instructions + "\nIn this study: " + heading.Brief).Trim(),
            };
        return new(heading.Title, null, null, null, null, subsection.Step, null, TemplateSection.Written, heading.Brief,
            subsection.Mcp, subsection.Tools, Ask: subsection.Ask, Words: subsection.Words);
    }

    // What a heading is written from: the study's own words when it owns this heading, else its template entry.
    public static TemplateSection? SectionOf(StudyTemplate template, IReadOnlyCollection<StudyHeading> own, string bookmark) =>
        own.FirstOrDefault(h => h.HeadingId == bookmark) is { } heading ? OwnSection(template, heading) : SectionAt(template, bookmark);

    // The cards under a card that have text to write, the card's own first, in outline order.
    public static IEnumerable<OutlineItem> Parts(OutlineItem item) => (item.Work ? new[] { item } : []).Concat(item.Children.SelectMany(Parts));

    // A card below the sections that groups others: one with headings under it, or one planned from usual sub-headings.
    public static OutlineItem? Group(IEnumerable<OutlineItem> items, string id) =>
        Flatten(items).FirstOrDefault(item => item.Id == id && item.Level > 1 && (item.Children.Count > 0 || item.Planned));

    // At the given level: the card with this id if nothing is under it, or the child card that is it or holds it.
    public static OutlineItem? Subsection(IEnumerable<OutlineItem> items, string id) {
        foreach (var item in items) {
            // A matching top-level card counts only if nothing is under it; a top-level card with
            // children gives null, never itself.
            if (item.Id == id) return item.Children.Count == 0 ? item : null;
            // Any card below the top level yields the direct child that is it or contains it, so a
            // deep id resolves to its level-two ancestor.
            var sub = item.Children.FirstOrDefault(child => child.Id == id || Flatten(child.Children).Any(d => d.Id == id));
            if (sub is not null) return sub;
        }
        return null;
    }

    // The card with this id, wherever it sits in the outline, if it has text to write.
    public static OutlineItem? WorkItem(IEnumerable<OutlineItem> items, string id) => Flatten(items).FirstOrDefault(item => item.Id == id && item.Work);

    // Problems with the stages and steps: ids unique, every section in a defined stage, every heading filled by a step of its section's stage, and every step but a review filling a heading.
    public static IEnumerable<string> WorkOrderProblems(StudyTemplate template) {
        var stageOfStep = new Dictionary<string, string>(StringComparer.Ordinal);
        var stageIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var stage in template.Stages) {
            if (!stageIds.Add(stage.Id)) yield return $"two stages share the id “{stage.Id}”";
            foreach (var step in stage.Steps)
                if (!stageOfStep.TryAdd(step.Id, stage.Id)) yield return $"two steps share the id “{step.Id}”";
        }
        var filled = new HashSet<string>(StringComparer.Ordinal);
        foreach (var section in (template.Front ?? []).Concat(template.Sections)) {
            if (section.Stage is null) { yield return $"“{section.Title}” has no stage"; continue; }
            if (!stageIds.Contains(section.Stage)) { yield return $"“{section.Title}” names stage “{section.Stage}”, which isn't defined"; continue; }
            // A section with subsections may not name a step itself; the check below then reads
            // steps from its subsections.
            if (section.Children is { Count: > 0 } && section.Step is not null) yield return $"“{section.Title}” has subsections, so its step goes on them";
            foreach (var (heading, _) in (section.Children ?? []).SelectMany(c => Filled(c, null)).Where(f => f.Heading.Stage is not null)) yield return $"“{heading.Title}” has its own stage; subsections follow their section";
            // A section without children is checked as a single heading with its own step;
            // otherwise every descendant, usual sub-headings included, is checked with the step it
            // inherits.
            foreach (var (heading, step) in section.Children is { Count: > 0 } ? section.Children.SelectMany(c => Filled(c, null)) : [(Section: section, Step: section.Step)]) {
                // Only headings with nothing under them must end up with a step; a grouping
                // heading may leave it to its children.
                if (step is null) { if (heading.Children is not { Count: > 0 }) yield return $"“{heading.Title}” has no step"; continue; }
                if (!stageOfStep.TryGetValue(step, out var stageOfHeading)) { yield return $"“{heading.Title}” names step “{step}”, which isn't defined"; continue; }
                if (stageOfHeading != section.Stage) { yield return $"“{heading.Title}” is in the {section.Stage} stage but its step “{step}” is in {stageOfHeading}"; continue; }
                // Only steps that pass every check count as filling a heading, so a step whose
                // stage does not match is also reported below as filling none.
                filled.Add(step);
            }
        }
        foreach (var step in template.Stages.SelectMany(s => s.Steps)) {
            // A review step must fill no heading, and every other step must fill at least one.
            if (step.Review && filled.Contains(step.Id)) yield return $"review step “{step.Id}” fills headings";
            if (!step.Review && !filled.Contains(step.Id)) yield return $"step “{step.Id}” fills no headings";
        }
    }

    // Problems with research: the sources table's columns, research only on headings with text of their own, each step's placeholders, the heading a step reads, a web search's query, and any other tool named as server-id/tool.
    public static IEnumerable<string> ResearchProblems(StudyTemplate template) {
        var sourcesTitle = template.Sources;
        if (sourcesTitle is not null) {
            var columns = (template.Front ?? []).FirstOrDefault(f => f.Title == sourcesTitle)?.Table?.Columns;
            // The first three columns must be exactly Name, Link and Description, in that order
            // and case; more columns after them are allowed.
            if (columns is not { Count: >= 3 } || columns[0] != "Name" || columns[1] != "Link" || columns[2] != "Description")
                yield return $"the sources table “{sourcesTitle}” isn't a front heading with Name, Link and Description columns";
        }
        var usual = template.Sections.SelectMany(s => s.Children ?? []).SelectMany(Usual).Select(u => u.Section).ToList();
        // A read_section step may name a heading by its number ("3.2") or its title, or by the
        // title of any usual sub-heading.
        var headings = Flatten(Build(template).Items).SelectMany(i => (string[])[i.Number, i.Title]).OfType<string>().Concat(usual.Select(u => u.Title)).ToHashSet(StringComparer.Ordinal);
        // Outline items come from Build with no study headings, so every id is a template bookmark
        // and SectionAt finds it. A usual sub-heading counts as having text when nothing usual is
        // under it or it has instructions.
        foreach (var (section, work) in Flatten(Build(template).Items).Select(item => (SectionAt(template, item.Id)!, item.Work)).Concat(usual.Select(u => (u, u.Usual is null or { Count: 0 } || u.Instructions is not null)))) {
            if (section.Research is null) continue;
            if (!work) { yield return $"“{section.Title}” has research steps, but no text of its own: say what its own text is with instructions, or put the research on the headings under it"; continue; }
            foreach (var step in section.Research.Steps ?? []) {
                var where = $"“{section.Title}”, step “{step.Title}”";
                // Placeholders are collected from every string input value and from the step's
                // title; other value kinds are not searched.
                foreach (var placeholder in ((IEnumerable<string?>)(step.Input ?? []).Values.Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()).Append(step.Title)).SelectMany(t => PlaceholderPattern().Matches(t!).Select(m => m.Groups[1].Value)).Distinct()) {
                    if (!Placeholders.Contains(placeholder)) yield return $"{where} uses {{{placeholder}}}, which isn't a study detail";
                }
                if (step.Tool == "read_section") {
                    if (step.Input?.GetValueOrDefault("heading") is not { ValueKind: JsonValueKind.String } heading || !headings.Contains(heading.GetString()!))
                        yield return $"{where} reads a heading that isn't in the template";
                    continue;
                }
                if (step.Tool == "web_search") {
                    if (step.Input?.GetValueOrDefault("query") is not { ValueKind: JsonValueKind.String })
                        yield return $"{where} searches the web without a query";
                    continue;
                }
                if (step.Tool == "past_studies") continue;
                if (!McpToolPattern().IsMatch(step.Tool)) yield return $"{where} uses “{step.Tool}”, which is neither a built-in tool nor server-id/tool";
            }
        }
    }

    // The study details a research step may name in braces.
    public static readonly string[] Placeholders = ["name", "client", "products", "locations", "year", "product", "generic", "regulators", "term", "hs", "location", "region"];

    // Problems with where usual sub-headings and plans sit: only on subsections, at most two levels deep, each well formed and uniquely named.
    public static IEnumerable<string> OutlineProblems(StudyTemplate template) {
        foreach (var section in template.Sections) {
            // Usual sub-headings and plans belong one level down, on subsections, not on main
            // sections.
            if (section.Usual is { Count: > 0 } || section.Plan is not null)
                yield return $"“{section.Title}” is a main section: usual sub-headings and their plan go on its subsections";
            foreach (var sub in section.Children ?? []) {
                if (sub.Children is { Count: > 0 }) yield return $"“{sub.Title}” has headings under it: below a subsection a study has its own, so list the usual ones under “usual”";
                if (sub.Plan is not null && sub.Usual is not { Count: > 0 }) yield return $"“{sub.Title}” has a plan but no usual sub-headings to plan from";
                foreach (var usual in sub.Usual ?? []) {
                    foreach (var r in UsualProblems(usual)) yield return r;
                    foreach (var deeper in usual.Usual ?? []) {
                        foreach (var r in UsualProblems(deeper)) yield return r;
                        // Usual sub-headings may go two levels deep under a subsection, and no
                        // further.
                        if (deeper.Usual is { Count: > 0 }) yield return $"“{deeper.Title}” is two levels under a subsection, and has usual sub-headings of its own: a study goes no deeper";
                    }
                }
                // Titles are compared in their joined "parent / child" form, so the same deeper
                // title under two different parents does not clash.
                foreach (var clash in Usual(sub).GroupBy(u => u.Title).Where(g => g.Count() > 1)) yield return $"“{sub.Title}” has two usual sub-headings named “{clash.Key}”";
            }
        }

    }

    // The MCP servers a template's headings name, each once, in order: those listed on a heading and those its research steps call.
    public static IReadOnlyList<string> McpServersNamed(StudyTemplate template) => (template.Front ?? []).Concat(template.Sections).SelectMany(s => Filled(s, null)).Select(f => f.Heading)
        .SelectMany(h => (h.Mcp ?? []).Concat((h.Research?.Steps ?? []).Where(step => step.Tool.Contains('/')).Select(step => step.Tool[..step.Tool.IndexOf('/')]))).Distinct(StringComparer.Ordinal).ToList();

    // Problems with the headings' kinds, lengths and tools.
    public static IEnumerable<string> KindProblems(StudyTemplate template) {
        foreach (var heading in (template.Front ?? []).Concat(template.Sections).SelectMany(s => Filled(s, null)).Select(f => f.Heading)) {
            if (heading.Kind is not (TemplateSection.Written or TemplateSection.Form or TemplateSection.Compiled)) yield return $"“{heading.Title}” has the unknown kind “{heading.Kind}”";
            else if (heading.Kind == TemplateSection.Form && OutlineForm.Of(heading.Table) is null) yield return $"“{heading.Title}” is a form without a table to fill";
            if (heading.Words is { } w && w <= 0) yield return $"“{heading.Title}” has a length of {heading.Words} words";
            foreach (var t in (heading.Tools ?? []).Where(t => !TemplateSection.BuiltInTools.Contains(t))) yield return $"“{heading.Title}” is given “{t}”, which isn't one of the engine's tools ({string.Join(", ", TemplateSection.BuiltInTools)})";
        }
    }

    // Problems with the assistant folder: a prompt for each kind a heading uses other than written text, and one for each shape.
    public static IEnumerable<string> AssistantProblems(StudyTemplate template) {
        var headings = (template.Front ?? []).Concat(template.Sections).SelectMany(s => Filled(s, null)).Select(f => f.Heading).ToList();
        var assistant = template.Assistant;
        if (assistant is null) {
            // No folder is only right for a template writing its headings itself: one with research or an instruction on a heading needs the assistant, and one wanting anything else needs one to say it.
            if (headings.Any(h => h.Research is not null || h.Instructions is not null || h.Kind != TemplateSection.Written))
                yield return $"its headings are written by the assistant, but it has no assistant folder saying how";
            yield break;
        }
        // Written headings need no kind prompt, but every other kind in use does; the shape
        // prompts are all required, whatever kinds are used.
        foreach (var kind in headings.Select(h => h.Kind).Where(k => k != TemplateSection.Written).Distinct().Where(k => !assistant.Kinds.ContainsKey(k)))
            yield return $"its assistant has no kinds/{kind}.md, which its {kind} headings need";
        foreach (var shape in TemplateAssistant.ShapeNames.Where(s => !assistant.Shapes.ContainsKey(s)))
            yield return $"its assistant has no shapes/{shape}.md";
    }

    // Problems with a template's brief: its sections need an id, what they repeat something about, and questions an id and one of the answer kinds; and the ids stay unique, since the answers are of them.
    public static IEnumerable<string> BriefProblems(StudyTemplate template) {
        if (template.Brief is not { } brief) yield break;
        var sections = new HashSet<string>(StringComparer.Ordinal);
        foreach (var section in brief.Sections) {
            if (!IdPattern().IsMatch(section.Id)) yield return $"brief section id “{section.Id}” must be lower-case words joined by hyphens";
            if (!sections.Add(section.Id)) yield return $"two brief sections share the id “{section.Id}”";
            if (section.Questions.Count == 0) yield return $"brief section “{section.Title}” has no questions";
            // A repeat with an empty Noun is reported; a section with no repeat at all is fine.
            if (section.Repeat is { Noun.Length: 0 }) yield return $"brief section “{section.Title}” repeats without saying what";
            var questions = new HashSet<string>(StringComparer.Ordinal);
            foreach (var question in section.Questions) {
                if (!IdPattern().IsMatch(question.Id)) yield return $"brief question id “{question.Id}” must be lower-case words joined by hyphens";
                if (!questions.Add(question.Id)) yield return $"two questions in “{section.Title}” share the id “{question.Id}”";
                if (question.Kind is not (BriefQuestion.Text or BriefQuestion.Cities)) yield return $"brief question “{question.Id}” has the unknown kind “{question.Kind}”";
            }
        }
    }

    /// <summary>
    /// Lower-case words of letters and digits joined by single hyphens, e.g. "market-size".
    /// Leading, trailing or doubled hyphens do not match.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$")]
    private static partial System.Text.RegularExpressions.Regex IdPattern();

    /// <summary>
    /// Gives each card before its children, depth first, so searches find cards in outline order.
    /// </summary>
    static IEnumerable<OutlineItem> Flatten(IEnumerable<OutlineItem> items) => items.SelectMany(i => Flatten(i.Children).Prepend(i));

    [System.Text.RegularExpressions.GeneratedRegex("\\{([a-z_]+)\\}")]
    private static partial System.Text.RegularExpressions.Regex PlaceholderPattern();

    /// <summary>
    /// A server id in the same form as brief ids, then "/", then a tool name of lower-case letters,
    /// digits and underscores.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*/[a-z0-9_]+$")]
    private static partial System.Text.RegularExpressions.Regex McpToolPattern();

    // The problems with one usual sub-heading: written text with instructions, nothing under it but usual ones, no separator in its title, no plan or stage of its own.
    internal static IEnumerable<string> UsualProblems(TemplateSection usual) {
        if (usual.Children is { Count: > 0 }) yield return $"“{usual.Title}” is a usual sub-heading with headings under it: list them under “usual”";
        // The " / " separator is how Usual joins parent and child titles, so a title containing it
        // could not be told apart from a nested name.
        if (usual.Title.Contains(TemplateSection.UsualSeparator, StringComparison.Ordinal)) yield return $"“{usual.Title}” has “{TemplateSection.UsualSeparator.Trim()}” in its title, which parts the names of usual sub-headings";
        if (usual.Kind != TemplateSection.Written || usual.Table is not null || usual.Items is not null) yield return $"“{usual.Title}” is a usual sub-heading: it is written text, without a table, a list or a kind of its own";
        if (usual.Plan is not null || usual.Stage is not null) yield return $"“{usual.Title}” is a usual sub-heading: it has no plan or stage of its own";
        if (usual.Instructions is null) yield return $"“{usual.Title}” is a usual sub-heading that doesn't say how it is written: give it instructions";
    }

    // The headings a step covers, each with the step that covers it after its own: a child's step is its parent's unless its own says otherwise.
    static IEnumerable<(TemplateSection Heading, string? Step)> Filled(TemplateSection heading, string? parentStep) {
        var step = heading.Step ?? parentStep;
        // Usual sub-headings are walked like children, so they inherit the step and are checked in
        // stage, kind and server scans too.
        return new[] { (heading, step) }.Concat((heading.Children ?? []).Concat(heading.Usual ?? []).SelectMany(c => Filled(c, step)));
    }
}
