// Stands in for Syncfusion's library (Syncfusion.DocIO): reads and writes the document model as .docx.
namespace Syncfusion.DocIO.DLS;

internal static class Docx
{
    public static void Read(WordDocument document, Stream stream) => throw new NotImplementedException();
    public static void Write(WordDocument document, Stream stream) => throw new NotImplementedException();
}
