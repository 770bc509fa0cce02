using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;

namespace Sollanex.Api.Modules.Documents;

/// <summary>
/// Word document conversions between the editor's Sfdt serialization and the Word document the
/// assistant reads.
/// </summary>
public static class WordDocuments
{
    /// <summary>Plain text for the assistant and its re-reads — it reads and edits words, not formatting.</summary>
    public static string GetText(string sfdt)
    {
        using var word = ToWord(sfdt);
        return word.GetText();
    }

    /// <summary>
    /// The caller owns the returned document and must dispose it.
    /// </summary>
    public static WordDocument ToWord(string sfdt)
    {
        // An empty Sfdt string gives a minimal document with one section and one paragraph.
        if (string.IsNullOrEmpty(sfdt))
        {
            var minimal = new WordDocument();
            // EnsureMinimal gives the blank document a section and paragraph so later reads and
            // saves have a body to work on.
            minimal.EnsureMinimal();
            return minimal;
        }

        return Syncfusion.EJ2.DocumentEditor.WordDocument.Save(sfdt);
    }

    public static string ToSfdt(WordDocument word)
    {
        // Same Docx round trip as the figure renderer: save through DocIO, then load with the
        // editor's loader and serialize it.
        using var buffer = new MemoryStream();
        word.Save(buffer, FormatType.Docx);
        buffer.Position = 0;
        using var loaded = Syncfusion.EJ2.DocumentEditor.WordDocument.Load(buffer, Syncfusion.EJ2.DocumentEditor.FormatType.Docx);
        return Newtonsoft.Json.JsonConvert.SerializeObject(loaded);
    }
}
