using Sollanex.Core;

namespace Sollanex.Api.Modules.Templates;

/// <summary>One structured row: a label and an optional value.</summary>
public sealed record TemplateRow(string Label, string? Value = null);

/// <summary>One item of the study outline: its id, number, title and level, the stage and optional step it
/// belongs to, and its children. <see cref="Kind"/> defaults to "written". <see cref="Form"/> optionally names
/// the sheet the item is filled in; <see cref="Work"/> and <see cref="Planned"/> are flags carried with the
/// item.</summary>
public sealed record OutlineItem(string Id, string Number, string Title, int Level,
    string? Stage, string? Step,
    IReadOnlyList<OutlineItem> Children, string Kind = TemplateSection.Written, OutlineForm? Form = null,
    bool Work = false, bool Planned = false);

/// <summary>The sheet an <see cref="OutlineItem.Form"/> names.
///
/// <para><see cref="Fill"/> is "rows" for a sheet laid out as a table with columns, and "fields" for a
/// label/value form. <see cref="HeaderRows"/> is how many header rows the sheet has. <see cref="Columns"/> is
/// how many columns it has.</para>
/// </summary>
public sealed record OutlineForm(string Fill, int HeaderRows, int Columns)
{
    /// <summary>Derives the form of a sheet from a template table: "rows" with one column per table column
    /// and a header row (plus one for a title) when the table has columns, "fields" with two columns when it
    /// only has rows, and no form otherwise.</summary>
    public static OutlineForm? Of(TemplateTable? table) => table is
    {
        // A table with columns wins over one with only rows; a table with both still gets "rows".
        // Example: titled table with 4 columns gives ("rows", 2, 4), untitled gives ("rows", 1,
        // 4). A titled table with rows but no columns gives ("fields", 1, 2); null or a table with
        // neither gives no form.
        Columns.Count: > 0
    } ?
        new OutlineForm("rows", (table.Title is null ? 0 : 1) + 1, table.Columns.Count) :
        table is { Rows: [_, ..] } ? new OutlineForm("fields", table.Title is null ? 0 : 1, 2) :
        null;
}

/// <summary>The study outline: stages, items. <see cref="Empty"/> when the sources hold no template.
/// <see cref="SourcesId"/> names the sources this is drawn from.</summary>
public sealed record StudyOutline(IReadOnlyList<TemplateStage> Stages,
    IReadOnlyList<OutlineItem> Items, string? SourcesId = null)
{
    /// <summary>
    /// Shared single instance with no stages, items or sources id; both lists are empty
    /// collections, never null, so callers can enumerate them without checks.
    /// </summary>
    public static readonly StudyOutline Empty = new([], []);
}
