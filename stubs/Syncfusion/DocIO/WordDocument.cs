// Stands in for Syncfusion's library (Syncfusion.DocIO.DLS): an in-memory Word document, read from
// and written to .docx by Docx.cs, to SFDT by the editor stand-in and to PDF by the renderer.
using System.Text;
using Syncfusion.Drawing;

namespace Syncfusion.DocIO.DLS;

public sealed class WordDocument : IDisposable
{
    /// <summary>A blank document: only the Normal style, no section yet.</summary>
    public WordDocument() => Styles.Add(new WParagraphStyle("Normal"));

    /// <summary>Reads a .docx; any other format, or a broken file, throws.</summary>
    public WordDocument(Stream stream, FormatType type) => Docx.Read(this, stream);

    public List<WSection> Sections { get; } = [];
    public StyleCollection Styles { get; } = new();
    public FontSettings FontSettings { get; } = new();
    public BookmarkCollection Bookmarks => new(this);

    /// <summary>List instances by id (index + 1): true for numbered, false for bullets.</summary>
    internal readonly List<bool> Lists = [];
    internal int BulletList, NumberedList;

    public IWSection AddSection()
    {
        var section = new WSection(this);
        Sections.Add(section);
        return section;
    }

    /// <summary>At least one section with one paragraph, so there is a body to read and save.</summary>
    public void EnsureMinimal()
    {
        if (Sections.Count == 0) AddSection();
        if (Sections[0].Body.ChildEntities.Count == 0) Sections[0].AddParagraph();
    }

    /// <summary>Every paragraph's text on its own line, table cells' paragraphs in reading order.</summary>
    public string GetText()
    {
        var text = new StringBuilder();
        foreach (var paragraph in All().OfType<WParagraph>()) text.Append(paragraph.Text).Append("\r\n");
        return text.ToString();
    }

    public void Save(Stream stream, FormatType type) => Docx.Write(this, stream);

    /// <summary>The items of a kind, optionally those whose Name is the given value; null for none.</summary>
    public List<Entity>? FindAllItemsByProperty(EntityType type, string? propertyName, string? propertyValue)
    {
        var found = All().OfType<WTextFormField>()
            .Where(f => propertyName is null || propertyName == "Name" && f.Name == propertyValue)
            .Cast<Entity>().ToList();
        return found.Count > 0 ? found : null;
    }

    public Entity? FindItemByProperty(EntityType type, string propertyName, string propertyValue) =>
        FindAllItemsByProperty(type, propertyName, propertyValue)?[0];

    public void Dispose() { }

    /// <summary>Every entity in document order, tables' cells and their paragraphs included.</summary>
    internal IEnumerable<Entity> All() => Sections.SelectMany(s => s.Body.All());
}

public sealed class StyleCollection : IEnumerable<WParagraphStyle>
{
    private readonly List<WParagraphStyle> styles = [];

    public Style? FindByName(string name) => styles.FirstOrDefault(s => s.Name == name);

    internal void Add(WParagraphStyle style) => styles.Add(style);

    /// <summary>The built-in style, added the first time a paragraph takes it.</summary>
    internal WParagraphStyle Builtin(BuiltinStyle builtin)
    {
        var name = builtin == BuiltinStyle.Normal ? "Normal" : "Heading " + (builtin - BuiltinStyle.Heading1 + 1);
        if (FindByName(name) is WParagraphStyle found) return found;
        var level = builtin - BuiltinStyle.Heading1;
        var style = new WParagraphStyle(name) { BasedOn = "Normal" };
        style.ParagraphFormat.OutlineLevel = (OutlineLevel)level;
        style.ParagraphFormat.BeforeSpacing = 12f;
        style.ParagraphFormat.AfterSpacing = 3f;
        style.ParagraphFormat.KeepFollow = true;
        style.CharacterFormat.Bold = true;
        style.CharacterFormat.FontSize = 16f - 2f * level;
        styles.Add(style);
        return style;
    }

    public IEnumerator<WParagraphStyle> GetEnumerator() => styles.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class Style
{
    internal string Name = "";
}

public sealed class WParagraphStyle : Style
{
    internal WParagraphStyle(string name) => Name = name;
    internal string? BasedOn;
    public WCharacterFormat CharacterFormat { get; } = new();
    public WParagraphFormat ParagraphFormat { get; } = new();
}

/// <summary>The renderer asks here for every font it lays text in; a handler may hand back its bytes.</summary>
public sealed class FontSettings
{
    public event EventHandler<SubstituteFontEventArgs>? SubstituteFont;

    internal Stream? Substitute(string name, FontStyle style)
    {
        var args = new SubstituteFontEventArgs(name, style);
        SubstituteFont?.Invoke(this, args);
        return args.AlternateFontStream;
    }
}

public sealed class SubstituteFontEventArgs(string originalFontName, FontStyle fontStyle) : EventArgs
{
    public string OriginalFontName { get; } = originalFontName;
    public FontStyle FontStyle { get; } = fontStyle;
    public Stream? AlternateFontStream { get; set; }
}

public sealed class BookmarkCollection(WordDocument document)
{
    public Bookmark? FindByName(string name) =>
        document.All().OfType<BookmarkStart>().FirstOrDefault(b => b.Name == name) is { } start
            ? new Bookmark(start, document.All().OfType<BookmarkEnd>().FirstOrDefault(b => b.Name == name))
            : null;

    /// <summary>Takes the bookmark's start and end marks out of their paragraphs; the text between stays.</summary>
    public void Remove(Bookmark bookmark)
    {
        foreach (var mark in new Entity?[] { bookmark.Start, bookmark.End }.OfType<Entity>())
            (mark.Owner as WParagraph)?.ChildEntities.Remove(mark);
    }
}

public sealed class Bookmark(BookmarkStart start, BookmarkEnd? end)
{
    internal readonly BookmarkStart Start = start;
    internal readonly BookmarkEnd? End = end;
}
