using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Modules.Templates;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// The project brief as plain text, section by section, with the consultant's additional information.
/// Also reports which products were named in the brief, so the dimension analysis can notice a change.
/// </summary>
public sealed class ProjectBriefDigest
{
    private const int MaxNote = 40000;
    private const int MaxText = 160000;

    /// <summary>The brief and the additional information as text.</summary>
    public string Text { get; private init; } = "";

    /// <summary>The brand products named in the brief, for the dimension analysis.</summary>
    public IReadOnlyList<string> Products { get; private init; } = Array.Empty<string>();

    /// <summary>The cities named in the brief, each once.</summary>
    public IReadOnlyList<string> Cities { get; private init; } = Array.Empty<string>();

    /// <summary>
    /// The brief files keyed by their reference, so a document or image from the brief
    /// can be read by the model or attached to a chat message.
    /// </summary>
    public IReadOnlyList<BriefFile> Files { get; private init; } = Array.Empty<BriefFile>();

    /// <summary>A fingerprint of the brand products in the brief, to detect a change.</summary>
    public string ProductsMark { get; private init; } = "";

    /// <summary>The client's answers to the template's brief plus the consultant's additional information.</summary>
    public static async Task<ProjectBriefDigest> LoadAsync(
        SollanexDbContext db, StudyTemplate template, Guid projectId, CancellationToken ct)
    {
        var sections = template.Brief?.Sections ?? [];
        // Entries are ordered by creation time then id, so slot numbers and file keys come out the
        // same on every load.
        var entries = await db.BriefEntries.AsNoTracking()
            .Where(e => e.ProjectId == projectId)
            .Include(e => e.Answers)
            .Include(e => e.Attachments)
            .AsSplitQuery()
            .OrderBy(e => e.CreatedAt).ThenBy(e => e.Id)
            .ToListAsync(ct);

        var information = await db.BriefInformation.AsNoTracking()
            .Where(i => i.ProjectId == projectId)
            .Include(i => i.Files)
            .OrderBy(i => i.CreatedAt).ThenBy(i => i.Id)
            .ToListAsync(ct);

        // A template without a brief section still yields text when the consultant added
        // information.
        if (sections.Count == 0 && information.Count == 0)
            return Empty;

        var files = new List<BriefFile>();

        // Gives each file, whether a brief attachment or part of the additional information,
        // a reference the text can point to.
        string Keep(Guid id, string name, string contentType, long size, string where)
        {
            // Keys run F1, F2, ... in the order files are met while writing the text, so a key
            // stays tied to the same file only while the brief and its order are unchanged.
            var file = new BriefFile($"F{files.Count + 1}", id, name, contentType, size, where);
            files.Add(file);
            return $"[{file.Key}] {name} ({Size(size)})";
        }

        var sb = new StringBuilder();
        var products = new List<string>();
        var cities = new List<string>();
        var productText = new StringBuilder();
        foreach (var section in sections)
        {
            sb.Append("## ").AppendLine(section.Title);

            var rows = entries.Where(e => e.SectionId == section.Id).ToList();
            // At least one pass runs even with no entries, so an unanswered section still lists
            // every question as "Not answered yet."
            for (int slot = 0; slot < Math.Max(rows.Count, 1); slot++)
            {
                var entry = slot < rows.Count ? rows[slot] : null;
                if (section.Repeat is { } repeat)
                {
                    var title = entry?.Name.Trim() ?? "";
                    sb.AppendLine($"### {repeat.Noun} {slot + 1}: {(title.Length > 0 ? title : "not named yet")}");
                    if (title.Length > 0)
                        products.Add(title);
                    // Unnamed items still add an empty line here, so the mark changes when a slot
                    // is added even before it has a name.
                    productText.Append(title).Append('\n');
                }

                foreach (var question in section.Questions)
                {
                    var answer = entry?.Answers.FirstOrDefault(a => a.QuestionId == question.Id);
                    var text = question.Kind == "cities"
                        ? string.Join(", ", answer?.Cities ?? [])
                        : answer?.Text ?? "";

                    if (question.Kind == "cities")
                        cities.AddRange((answer?.Cities ?? []).Where(c => !cities.Contains(c)));
                    if (section.Repeat is not null)
                        productText.Append(text).Append('\n');

                    var attached = (entry?.Attachments ?? [])
                        .Where(a => a.QuestionId == question.Id)
                        .OrderBy(a => a.AddedAt).ThenBy(a => a.Id)
                        .Select(a => Keep(a.Id, a.FileName, a.ContentType, a.Size,
                            "attached to the brief question “" + question.Question + "”" +
                            (entry?.Name.Trim() is { Length: > 0 } name ? " for " + name : "")))
                        .ToList();

                    sb.Append("- ").Append(question.Question).Append(' ');
                    // Each answer is cut on its own before the whole text is cut, so one long
                    // answer cannot crowd out the rest.
                    sb.AppendLine(text.Length > 0
                        ? Cut(text, MaxNote)
                        : attached.Count > 0 ? "(answered with the attached files only)" : "Not answered yet.");
                    if (attached.Count > 0)
                        sb.Append("  Files: ").AppendLine(string.Join("; ", attached));
                }
            }

            sb.AppendLine();
        }

        if (information.Count > 0)
        {
            sb.AppendLine("## Additional information the consultant added");
            foreach (var item in information)
            {
                sb.AppendLine($"### {item.Title} ({(item.Kind == InformationKind.Note ? "note" : "documents")}, added by {item.CreatedBy} on {item.CreatedAt:yyyy-MM-dd})");
                if (item.Text.Length > 0)
                    sb.AppendLine(Cut(item.Text, MaxNote));
                var listed = item.Files.OrderBy(f => f.AddedAt).ThenBy(f => f.Id)
                    .Select(f => Keep(f.Id, f.FileName, f.ContentType, f.Size,
                        "in the additional information “" + item.Title + "”" +
                        (item.Text.Length > 0 ? ": " + Cut(item.Text, 300) : "")))
                    .ToList();
                if (listed.Count > 0)
                    sb.Append("Files: ").AppendLine(string.Join("; ", listed));
                sb.AppendLine();
            }
        }

        return new ProjectBriefDigest
        {
            Text = Cut(sb.ToString().TrimEnd(), MaxText),
            Products = products,
            Cities = cities,
            Files = files,
            ProductsMark = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(productText.ToString()))).Substring(0, 16)
        };
    }

    public static ProjectBriefDigest Empty { get; } = new();

    /// <summary>
    /// Example: 40,500 characters with max 40,000 keep the first 40,000 and add "500 more
    /// characters".
    /// </summary>
    private static string Cut(string text, int max) =>
        text.Length <= max ? text : text[..max] + $" … [cut here for length: {text.Length - max:N0} more characters]";

    private static string Size(long bytes) =>
        bytes >= 1048576 ? $"{bytes / 1048576.0:0.#} MB" : $"{Math.Max(1L, bytes / 1024)} KB";
}
