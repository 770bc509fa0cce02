// Stands in for Syncfusion's library (Syncfusion.Pdf.Parsing): a PDF opened to read its pages'
// text and its text-box form fields, flatten the form and save.
using Syncfusion.Drawing;

namespace Syncfusion.Pdf.Parsing;

public sealed class PdfLoadedDocument : IDisposable
{
    public PdfLoadedDocument(byte[] file) => throw new NotImplementedException();
    public PdfLoadedDocument(Stream file) => throw new NotImplementedException();
    public IReadOnlyList<PdfPageBase> Pages => throw new NotImplementedException();
    public PdfLoadedForm? Form => throw new NotImplementedException();
    public void Save(Stream stream) => throw new NotImplementedException();
    public void Dispose() { }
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
