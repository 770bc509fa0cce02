namespace Sollanex.Api.Modules.Templates;

using System.Globalization;
using System.Text.RegularExpressions;

using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;

using Sollanex.Api.Modules.Documents;

/// <summary>One entry of the outline: a heading and the headings under it. Their names and numbering stay the template owner's.</summary>
public sealed record OwnHeading(string Title, IReadOnlyList<OwnHeading>? Children = null);

/// <summary>
/// A template the account holder uploads: not a built-in template, and not a draft.<br/>
/// The document is kept as it is, as SFDT, together with its outline (a plain list of headings),
/// so the template's plan stays a tree and is built from the outline.
/// </summary>
public static partial class OwnTemplateDocuments
{
    public static readonly string[] Extensions = [".docx", ".doc", ".dotx", ".dot", ".docm", ".rtf", ".odt"];

    /// <summary>The document as Word opens it, whatever its format, or null.</summary>
    public static WordDocument? Read(Stream file)
    {
        // Any read failure, whatever the format or corruption, yields null rather than an
        // exception.
        try { return new WordDocument(file, FormatType.Automatic); } catch (Exception) { return null; }
    }

    /// <summary>
    /// The document as SFDT, and its outline read from the document itself: without both it is no template.<br/>
    /// Unless the text is to be kept, the document is first cut to its headings alone: a twenty-megabyte
    /// document is no use to store, and the headings are enough.
    /// </summary>
    public static (string Sfdt, List<OwnHeading> Outline) Make(WordDocument word, bool keepText)
    {
        if (!keepText)
        {
            KeepHeadingsOnly(word);
        }

        return (WordDocuments.ToSfdt(word), OutlineOf(word));
    }

    public static List<OwnHeading> OutlineOf(WordDocument word)
    {
        var roots = new List<(string Title, List<OwnHeading> Children)>();

        foreach (WSection section in word.Sections)
        {
            foreach (IEntity entity in section.Body.ChildEntities)
            {
                if (entity is not WParagraph paragraph)
                {
                    continue;
                }

                var level = Level(paragraph);

                if (level is null)
                {
                    continue;
                }

                var title = Whitespace().Replace(paragraph.Text, " ").Trim();

                if (title.Length == 0)
                {
                    continue;
                }

                if (title.Length > 200)
                {
                    title = title[..200];
                }

                // A level-2 heading before any level-1 heading becomes a root so it is never lost;
                // levels 3 and deeper are dropped from the outline entirely.
                if (level == 1 || roots.Count == 0)
                {
                    roots.Add((title, []));
                }
                else if (level == 2)
                {
                    roots[^1].Children.Add(new OwnHeading(title, null));
                }
            }
        }

        // Roots with no children get null rather than an empty list, matching the optional
        // Children of OwnHeading.
        return roots.Select(h => new OwnHeading(h.Title, h.Children.Count > 0 ? h.Children : null)).ToList();
    }

    public static int Count(IEnumerable<OwnHeading> outline)
        => outline.Sum(heading => 1 + Count(heading.Children ?? []));

    private static void KeepHeadingsOnly(WordDocument word)
    {
        foreach (WSection section in word.Sections)
        {
            EntityCollection entities = section.Body.ChildEntities;

            // Walks backwards because entities are removed and inserted at index + 1; going
            // forward would shift later indices and revisit the inserted paragraph.
            for (var index = entities.Count - 1; index >= 0; index--)
            {
                if (entities[index] is WParagraph paragraph)
                {
                    if (IsTitle(paragraph))
                    {
                        continue;
                    }

                    if (Level(paragraph) is not null)
                    {
                        // Each kept heading gets an empty Normal paragraph after it, so headings
                        // never sit back to back and there is a place to type under each one.
                        var pause = new WParagraph(word);
                        pause.ApplyStyle(BuiltinStyle.Normal);
                        entities.Insert(index + 1, pause);
                        continue;
                    }
                }

                entities.RemoveAt(index);
            }

            // A section stripped of every entity still gets one Normal paragraph, so the section
            // is never left with an empty body.
            if (entities.Count == 0)
            {
                section.AddParagraph().ApplyStyle(BuiltinStyle.Normal);
            }
        }
    }

    /// <summary>The heading level: from its style, then from its outline level. Title and Subtitle count as none, since a cover page is a heading too.</summary>
    private static int? Level(WParagraph paragraph)
    {
        // Title and Subtitle count as no level even when their style carries an outline level, so
        // a cover page never becomes a section.
        if (IsTitle(paragraph))
        {
            return null;
        }

        Match byStyle = HeadingStyle().Match(paragraph.StyleName ?? "");

        if (byStyle.Success)
        {
            return int.Parse(byStyle.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        if (paragraph.ParagraphFormat.OutlineLevel != OutlineLevel.BodyText)
        {
            // OutlineLevel is zero-based with BodyText outside the heading range, so Level1 maps
            // to 1; an outline set on the paragraph itself wins over its style's.
            return (int)paragraph.ParagraphFormat.OutlineLevel + 1;
        }

        return paragraph.GetStyle() is { } style && style.ParagraphFormat.OutlineLevel != OutlineLevel.BodyText
            ? (int)style.ParagraphFormat.OutlineLevel + 1
            : null;
    }

    private static bool IsTitle(WParagraph paragraph) => paragraph.StyleName is "Title" or "Subtitle";

    [GeneratedRegex(@"^heading\s*([1-9])$", RegexOptions.IgnoreCase)]
    private static partial Regex HeadingStyle();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
