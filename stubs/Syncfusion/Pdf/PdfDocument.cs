// Stands in for Syncfusion's library (Syncfusion.Pdf): a produced PDF, and a loaded PDF's page,
// whose text PdfPig reads.
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Syncfusion.Pdf;

public sealed class PdfDocument : IDisposable
{
    private readonly byte[] bytes;
    internal PdfDocument(byte[] bytes) => this.bytes = bytes;
    public void Save(Stream stream) => stream.Write(bytes);
    public void Dispose() { }
}

public class PdfPageBase
{
    private readonly Func<UglyToad.PdfPig.PdfDocument> document;
    private readonly int number;
    internal PdfPageBase(Func<UglyToad.PdfPig.PdfDocument> document, int number) => (this.document, this.number) = (document, number);

    /// <summary>The page's words in reading order, a line to a line.</summary>
    public string ExtractText(bool layout) => ContentOrderTextExtractor.GetText(document().GetPage(number));
}
