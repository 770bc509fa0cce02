// Stands in for Syncfusion's library (Syncfusion.EJ2.DocumentEditor). A plain stand-in: the
// editor's document, which Newtonsoft serialises to SFDT JSON, and SFDT read back into DocIO.
namespace Syncfusion.EJ2.DocumentEditor;

public enum FormatType { Docx }

public sealed class WordDocument : IDisposable
{
    public static WordDocument Load(Stream stream, FormatType type) => throw new NotImplementedException();
    public static WordDocument Load(Syncfusion.DocIO.DLS.WordDocument document) => throw new NotImplementedException();
    public static Syncfusion.DocIO.DLS.WordDocument Save(string sfdt) => throw new NotImplementedException();
    public void Dispose() { }
}
