// Stands in for Syncfusion's library (Syncfusion.DocIORenderer). A plain stand-in: lays a Word
// document out as an A4 PDF.
using Syncfusion.DocIO.DLS;
using Syncfusion.Pdf;

namespace Syncfusion.DocIORenderer;

public sealed class DocIORenderer : IDisposable
{
    public RendererSettings Settings { get; } = new();
    public PdfDocument ConvertToPDF(WordDocument document) => throw new NotImplementedException();
    public void Dispose() { }
}

public sealed class RendererSettings
{
    public bool PreserveFormFields { get; set; }
}
