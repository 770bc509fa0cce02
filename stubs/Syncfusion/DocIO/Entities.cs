// Stands in for Syncfusion's library (Syncfusion.DocIO.DLS): the sections, bodies, paragraphs,
// tables and paragraph items a document is made of, as the callers build and walk them.
using Syncfusion.OfficeChart;

namespace Syncfusion.DocIO.DLS;

public interface IEntity;

public abstract class Entity : IEntity
{
    public Entity? Owner { get; internal set; }
    internal WordDocument Document = null!;
}

/// <summary>A body's blocks or a paragraph's items; what goes in takes this collection's owner.</summary>
public sealed class EntityCollection(Entity owner) : IEnumerable<Entity>
{
    private readonly List<Entity> items = [];

    public int Count => items.Count;
    public Entity this[int index] => items[index];
    public int IndexOf(Entity entity) => items.IndexOf(entity);
    public void RemoveAt(int index) => items.RemoveAt(index);

    public void Insert(int index, Entity entity)
    {
        entity.Owner = owner;
        items.Insert(index, entity);
    }

    internal T Add<T>(T entity) where T : Entity
    {
        Insert(items.Count, entity);
        return entity;
    }

    internal void Remove(Entity entity) => items.Remove(entity);

    public IEnumerator<Entity> GetEnumerator() => items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public interface IWSection
{
    IWParagraph AddParagraph();
    IWTable AddTable();
    WPageSetup PageSetup { get; }
}

public sealed class WSection : Entity, IWSection
{
    internal WSection(WordDocument document)
    {
        Document = document;
        Body = new WTextBody(document) { Owner = this };
    }

    public WTextBody Body { get; }
    public WPageSetup PageSetup { get; } = new();
    public IWParagraph AddParagraph() => Body.AddParagraph();
    public IWTable AddTable() => Body.ChildEntities.Add(new WTable(Document));
}

public class WTextBody : Entity
{
    internal WTextBody(WordDocument document)
    {
        Document = document;
        ChildEntities = new(this);
    }

    public EntityCollection ChildEntities { get; }
    public IEnumerable<WParagraph> Paragraphs => ChildEntities.OfType<WParagraph>();
    public IWParagraph AddParagraph() => ChildEntities.Add(new WParagraph(Document));

    /// <summary>The blocks that are written out: a table with no rows is none (Word won't open one).</summary>
    internal IEnumerable<Entity> Blocks => ChildEntities.Where(e => e is not WTable { Rows.Count: 0 });

    internal IEnumerable<Entity> All() => ChildEntities.SelectMany(e => e switch
    {
        WParagraph p => p.ChildEntities.Prepend(p),
        WTable t => t.Rows.SelectMany(r => r.Cells).SelectMany(c => c.All()).Prepend(t),
        _ => [e],
    });
}

public interface IWParagraph
{
    WParagraphFormat ParagraphFormat { get; }
    WListFormat ListFormat { get; }
    IWTextRange AppendText(string text);
    void ApplyStyle(BuiltinStyle style);
    BookmarkStart AppendBookmarkStart(string name);
    BookmarkEnd AppendBookmarkEnd(string name);
    WChart AppendChart(float width, float height);
}

public sealed class WParagraph : Entity, IWParagraph
{
    public WParagraph(WordDocument document)
    {
        Document = document;
        ChildEntities = new(this);
        ListFormat = new(this);
    }

    public EntityCollection ChildEntities { get; }
    public EntityCollection Items => ChildEntities;
    public WParagraphFormat ParagraphFormat { get; } = new();
    public WListFormat ListFormat { get; }
    public string StyleName { get; internal set; } = "Normal";

    /// <summary>The runs' text, a line break as "\n"; field results count, field codes don't.</summary>
    public string Text => string.Concat(ChildEntities.Select(e => e switch { WTextRange r => r.Text, Break => "\n", _ => "" }));

    public WParagraphStyle? GetStyle() => Document.Styles.FindByName(StyleName) as WParagraphStyle;
    public void ApplyStyle(BuiltinStyle style) => StyleName = Document.Styles.Builtin(style).Name;
    public IWTextRange AppendText(string text) => ChildEntities.Add(new WTextRange(Document) { Text = text });
    public BookmarkStart AppendBookmarkStart(string name) => ChildEntities.Add(new BookmarkStart(Document, name));
    public BookmarkEnd AppendBookmarkEnd(string name) => ChildEntities.Add(new BookmarkEnd(Document, name));
    public WChart AppendChart(float width, float height) => ChildEntities.Add(new WChart(Document, width, height));
}

public interface IWTextRange
{
    WCharacterFormat CharacterFormat { get; }
}

public sealed class WTextRange : Entity, IWTextRange
{
    public WTextRange(WordDocument document) => Document = document;
    public string Text { get; set; } = "";
    public WCharacterFormat CharacterFormat { get; } = new();
}

public sealed class BookmarkStart : Entity
{
    internal BookmarkStart(WordDocument document, string name) => (Document, Name) = (document, name);
    public string Name { get; }
}

public sealed class BookmarkEnd : Entity
{
    internal BookmarkEnd(WordDocument document, string name) => (Document, Name) = (document, name);
    internal string Name { get; }
}

/// <summary>A field's start; its code runs to the separator mark, its result to the end mark.</summary>
public class WField : Entity
{
    internal WField(WordDocument document, string code) => (Document, Code) = (document, code);
    internal string Code;
}

public sealed class WTextFormField : WField
{
    internal WTextFormField(WordDocument document, string name) : base(document, " FORMTEXT ") => Name = name;
    public string Name { get; }
    public WCharacterFormat CharacterFormat { get; } = new();
    public WParagraph OwnerParagraph => (WParagraph)Owner!;
}

public sealed class WFieldMark : Entity
{
    internal WFieldMark(WordDocument document, FieldMarkType type) => (Document, Type) = (document, type);
    public FieldMarkType Type { get; }
}

public sealed class Break : Entity
{
    public Break(WordDocument document, BreakType type) => Document = document;
}

public sealed class WPicture : Entity
{
    public WPicture(WordDocument document) => Document = document;

    public float Width { get; set; }
    public float Height { get; set; }
    public bool LockAspectRatio { get; set; }
    public string? AlternativeText { get; set; }
    internal byte[] Image = [];

    /// <summary>Takes the image; a PNG's pixel size sets the natural size at 96 dpi (0 × 0 for others).</summary>
    public void LoadImage(byte[] image)
    {
        Image = image;
        var png = image.Length >= 24 && image[1] == 'P' && image[2] == 'N' && image[3] == 'G';
        Width = png ? System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(16)) * 0.75f : 0;
        Height = png ? System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(20)) * 0.75f : 0;
    }
}

public interface IWTable
{
    List<WTableRow> Rows { get; }
    WTableFormat TableFormat { get; }
    WTableCell this[int row, int column] { get; }
    void ResetCells(int rows, int columns);
    void ApplyStyle(BuiltinTableStyle style);
    void ApplyHorizontalMerge(int row, int startCell, int endCell);
}

public sealed class WTable : Entity, IWTable
{
    internal WTable(WordDocument document) => Document = document;

    public List<WTableRow> Rows { get; } = [];
    public WTableFormat TableFormat { get; } = new();
    public WTableCell this[int row, int column] => Rows[row].Cells[column];

    public void ResetCells(int rows, int columns)
    {
        Rows.Clear();
        for (var r = 0; r < rows; r++)
        {
            var row = AddRow();
            for (var c = 0; c < columns; c++) row.AddCell();
        }
    }

    /// <summary>Table Grid: a single thin line round every cell.</summary>
    public void ApplyStyle(BuiltinTableStyle style)
    {
        TableFormat.Borders.BorderType = BorderStyle.Single;
        TableFormat.Borders.LineWidth = 0.5f;
    }

    /// <summary>The first cell spans the others, which are kept but no longer written.</summary>
    public void ApplyHorizontalMerge(int row, int startCell, int endCell)
    {
        Rows[row].Cells[startCell].Span = endCell - startCell + 1;
        for (var c = startCell + 1; c <= endCell; c++) Rows[row].Cells[c].Continued = true;
    }

    /// <summary>Widths read from a file's grid; otherwise worked out from the cells.</summary>
    internal float[]? Grid;

    /// <summary>Column widths in points: a column takes the first width set on a cell of its own, and
    /// the columns without one share what is left of the available width.</summary>
    internal float[] ColumnWidths(float available)
    {
        var count = Rows.Count == 0 ? 0 : Rows.Max(r => r.Placed().Sum(p => p.Cell.Span));
        if (Grid?.Length == count) return Grid;
        var widths = new float[count];
        foreach (var (cell, column) in Rows.SelectMany(r => r.Placed()))
            if (cell.Span == 1 && widths[column] == 0) widths[column] = cell.Width;
        var unset = widths.Count(w => w == 0);
        var share = unset == 0 ? 0 : Math.Max(available - widths.Sum(), 24f * unset) / unset;
        return widths.Select(w => w > 0 ? w : share).ToArray();
    }

    internal WTableRow AddRow()
    {
        var row = new WTableRow(Document) { Owner = this };
        Rows.Add(row);
        return row;
    }
}

public sealed class WTableRow : Entity
{
    internal WTableRow(WordDocument document) => Document = document;

    public bool IsHeader { get; set; }
    public List<WTableCell> Cells { get; } = [];

    /// <summary>The cells that are written, each with the grid column it starts at.</summary>
    internal IEnumerable<(WTableCell Cell, int Column)> Placed()
    {
        var column = 0;
        foreach (var cell in Cells.Where(c => !c.Continued))
        {
            yield return (cell, column);
            column += cell.Span;
        }
    }

    internal WTableCell AddCell()
    {
        var cell = new WTableCell(Document) { Owner = this };
        Cells.Add(cell);
        return cell;
    }
}

public sealed class WTableCell : WTextBody
{
    internal WTableCell(WordDocument document) : base(document) { }

    /// <summary>In points; 0 leaves it to the table's width shared among its columns.</summary>
    public float Width { get; set; }
    public CellFormat CellFormat { get; } = new();
    internal int Span = 1;
    internal bool Continued;
}

public sealed class WChart : Entity
{
    internal WChart(WordDocument document, float width, float height) => (Document, Width, Height) = (document, width, height);

    internal float Width, Height;
    /// <summary>The chart part of a chart read from a file, written back as it was.</summary>
    internal string? Xml;

    public OfficeChartType ChartType { get; set; }
    public ChartData ChartData { get; } = new();
    public ChartDataRange? DataRange { get; set; }
    public bool IsSeriesInRows { get; set; } = true;
    public ChartSeries Series { get; } = new();
    public string ChartTitle { get; set; } = "";
    public WChart OfficeChart => this;
    public bool HasTitle { get; set; }
    public ChartArea ChartArea { get; } = new();
    public bool HasLegend { get; set; }
    public ChartLegend Legend { get; } = new();
    public ChartAxis PrimaryCategoryAxis { get; } = new();
    public ChartAxis PrimaryValueAxis { get; } = new();
}
