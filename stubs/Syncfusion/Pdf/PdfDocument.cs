// Stands in for Syncfusion's library (Syncfusion.Pdf): a produced PDF and a loaded PDF's page.
namespace Syncfusion.Pdf;

public sealed class PdfDocument : IDisposable
{
    public void Save(Stream stream) => throw new NotImplementedException();
    public void Dispose() { }
}

public class PdfPageBase
{
    public string ExtractText(bool layout) => throw new NotImplementedException();
}
