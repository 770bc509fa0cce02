// Stands in for Syncfusion's library (Syncfusion.DocIO and Syncfusion.DocIO.DLS): the formats, list
// formats and enumerations the callers set and read. A value left unset (null inside) is not
// written, so the paragraph's style shows through.
using Syncfusion.Drawing;

namespace Syncfusion.DocIO.DLS;

public enum BuiltinStyle { Normal, Heading1, Heading2, Heading3, Heading4 }
public enum BuiltinTableStyle { TableGrid }
public enum HorizontalAlignment { Left, Center, Right, Justify }
public enum VerticalAlignment { Top, Middle, Bottom }
public enum BorderStyle { None, Single }
public enum OutlineLevel { Level1, Level2, Level3, Level4, Level5, Level6, Level7, Level8, Level9, BodyText }
public enum FieldMarkType { FieldSeparator, FieldEnd }
public enum BreakType { LineBreak }
public enum EntityType { TextFormField }

/// <summary>A page size in points.</summary>
public readonly record struct PageSize(float Width, float Height)
{
    public static PageSize A4 => new(595.3f, 841.9f);
}

public sealed class WPageSetup
{
    public PageSize PageSize { get; set; } = PageSize.A4;
    public Margins Margins { get; } = new();
}

public sealed class Margins
{
    internal float Left = 72, Right = 72, Top = 72, Bottom = 72;
    public float All { set => Left = Right = Top = Bottom = value; }
}

public sealed class WCharacterFormat
{
    internal float? Size, Spacing;
    internal bool? IsBold, IsItalic;

    public string? FontName { get; set; }
    public float FontSize { get => Size ?? 11; set => Size = value; }
    public bool Bold { get => IsBold ?? false; set => IsBold = value; }
    public bool Italic { get => IsItalic ?? false; set => IsItalic = value; }
    public float CharacterSpacing { get => Spacing ?? 0; set => Spacing = value; }
    public Color TextColor { get; set; }
    public Color HighlightColor { get; set; }
}

public sealed class WParagraphFormat
{
    internal float? Before, After;
    internal HorizontalAlignment? Alignment;
    internal OutlineLevel? Outline;

    public HorizontalAlignment HorizontalAlignment { get => Alignment ?? HorizontalAlignment.Left; set => Alignment = value; }
    public float BeforeSpacing { get => Before ?? 0; set => Before = value; }
    public float AfterSpacing { get => After ?? 0; set => After = value; }
    public OutlineLevel OutlineLevel { get => Outline ?? OutlineLevel.BodyText; set => Outline = value; }
    public bool KeepFollow { get; set; }
    public bool PageBreakBefore { get; set; }
    public float RightIndent { get; set; }
    public Borders Borders { get; } = new();
}

/// <summary>A line; BorderType left unset inherits, None takes the line away.</summary>
public class Border
{
    internal BorderStyle? Style;
    public BorderStyle BorderType { get => Style ?? BorderStyle.None; set => Style = value; }
    public float LineWidth { get; set; } = 0.5f;
    public Color Color { get; set; }
}

/// <summary>Its own line is a table's, all round and inside; Top and Bottom are a cell's or a paragraph's.</summary>
public sealed class Borders : Border
{
    public Border Top { get; } = new();
    public Border Bottom { get; } = new();
}

public sealed class Paddings
{
    internal float? L, T, R, B;
    public float Left { get => L ?? 0; set => L = value; }
    public float Top { get => T ?? 0; set => T = value; }
    public float Bottom { get => B ?? 0; set => B = value; }
    public float All { set => L = T = R = B = value; }
}

public sealed class WTableFormat
{
    public Borders Borders { get; } = new();
    public Paddings Paddings { get; } = new();
    public float CellSpacing { get; set; }
    public float LeftIndent { get; set; }
}

public sealed class CellFormat
{
    public Color BackColor { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public Borders Borders { get; } = new();
    public Paddings Paddings { get; } = new();
}

/// <summary>Which list a paragraph is an item of: the id of a list instance of the document.</summary>
public sealed class WListFormat(WParagraph paragraph)
{
    internal int ListId;

    /// <summary>Bullets are all items of the document's one bullet list.</summary>
    public void ApplyDefBulletStyle()
    {
        var doc = paragraph.Document;
        if (doc.BulletList == 0) doc.BulletList = NewList(doc, false);
        ListId = doc.BulletList;
    }

    /// <summary>A new numbered list, counting from 1.</summary>
    public void ApplyDefNumberedStyle() => ListId = paragraph.Document.NumberedList = NewList(paragraph.Document, true);

    /// <summary>The next item of the last numbered list.</summary>
    public void ContinueListNumbering()
    {
        if (paragraph.Document.NumberedList == 0) ApplyDefNumberedStyle();
        else ListId = paragraph.Document.NumberedList;
    }

    private static int NewList(WordDocument doc, bool numbered)
    {
        doc.Lists.Add(numbered);
        return doc.Lists.Count;
    }
}
