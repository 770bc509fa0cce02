// Stands in for Syncfusion's library (Syncfusion.Pdf.Parsing): a PDF opened to read its pages'
// text (PdfPig) and its text-box form fields, then saved, its form flattened when asked
// (iTextSharp).
using iTextSharp.text.pdf;
using Syncfusion.Drawing;

namespace Syncfusion.Pdf.Parsing;

public sealed class PdfLoadedDocument : IDisposable
{
    private readonly byte[] file;
    private UglyToad.PdfPig.PdfDocument? text;

    public PdfLoadedDocument(Stream file) : this(ReadAll(file)) { }

    /// <summary>Opens the PDF; one that can't be read throws.</summary>
    public PdfLoadedDocument(byte[] file)
    {
        this.file = file;
        var reader = new PdfReader(file);
        try
        {
            Pages = Enumerable.Range(1, reader.NumberOfPages)
                .Select(n => new PdfPageBase(() => text ??= UglyToad.PdfPig.PdfDocument.Open(file), n)).ToList();
            Form = ReadForm(reader);
        }
        finally
        {
            reader.Close();
        }
    }

    public IReadOnlyList<PdfPageBase> Pages { get; }
    public PdfLoadedForm? Form { get; }

    /// <summary>The PDF as it was opened, or with its form flattened into the pages.</summary>
    public void Save(Stream stream)
    {
        if (Form is not { Flatten: true })
        {
            stream.Write(file);
            return;
        }
        var reader = new PdfReader(file);
        var stamper = new PdfStamper(reader, stream) { FormFlattening = true };
        stamper.Writer.CloseStream = false;
        stamper.Close();
        reader.Close();
    }

    public void Dispose() => text?.Dispose();

    /// <summary>Every field by name; a text field with its page and its bounds, in points from the
    /// page's top-left corner (x right, y down), as a layout places it.</summary>
    private PdfLoadedForm? ReadForm(PdfReader reader)
    {
        var acro = reader.AcroFields;
        if (acro.Fields.Count == 0) return null;
        var form = new PdfLoadedForm();
        foreach (var name in acro.Fields.Keys)
        {
            // Positions come five to a widget: page, left, bottom, right, top.
            if (acro.GetFieldType(name) == AcroFields.FIELD_TYPE_TEXT && acro.GetFieldPositions(name) is { Length: >= 5 } at)
            {
                var height = reader.GetPageSize((int)at[0]).Height;
                form.Fields.Add(new PdfLoadedTextBoxField
                {
                    Name = name, Page = Pages[(int)at[0] - 1],
                    Bounds = new RectangleF(at[1], height - at[4], at[3] - at[1], at[4] - at[2]),
                });
            }
            else form.Fields.Add(new PdfLoadedField { Name = name });
        }
        return form;
    }

    private static byte[] ReadAll(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}

public sealed class PdfLoadedForm
{
    public List<PdfLoadedField> Fields { get; } = [];
    public bool Flatten { get; set; }
}

public class PdfLoadedField
{
    public string Name { get; internal set; } = "";
}

public sealed class PdfLoadedTextBoxField : PdfLoadedField
{
    public PdfPageBase? Page { get; internal set; }
    public RectangleF Bounds { get; internal set; }
}
