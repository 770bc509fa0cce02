/*
 * Builds a minimal .docx in memory. Each paragraph becomes a w:p with an optional pStyle and its
 * text XML-escaped. Five package parts are then written into a zip: content types, the package
 * relationship to word/document.xml, the document relationship to styles.xml, a styles part
 * defining Normal, Heading1 and Heading2 (outline levels 0 and 1), and the body itself.
 */
using System.IO.Compression;
using System.Security;
using System.Text;

namespace Sollanex.Tests;

/// <summary>The smallest Word document that holds the paragraphs given, each with its style (Heading1, Heading2 or none).</summary>
public static class Docx
{
    public static byte[] Make(params (string? Style, string Text)[] paragraphs)
    {
        // A null style leaves out pPr, so the paragraph falls to the default Normal style;
        // SecurityElement.Escape turns &, <, >, quotes and apostrophes into XML entities.
        var body = string.Concat(paragraphs.Select(p =>
            $"<w:p>{(p.Style is null ? "" : $"<w:pPr><w:pStyle w:val=\"{p.Style}\"/></w:pPr>")}<w:r><w:t>{SecurityElement.Escape(p.Text)}</w:t></w:r></w:p>"));
        // The WordprocessingML namespace declaration, shared by the styles and document roots.
        const string w = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
        using var file = new MemoryStream();
        // The zip is disposed before ToArray so that its central directory is written into the
        // stream; ToArray still works on the disposed MemoryStream.
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
        {
            void Part(string name, string xml)
            {
                // UTF8Encoding(false) writes no byte-order mark, so each part starts with its XML
                // declaration.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
            }
            // Defaults cover .rels and plain .xml; overrides give the document and styles parts
            // their WordprocessingML content types.
            Part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                + "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/></Types>");
            Part("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            Part("word/_rels/document.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
            Part("word/styles.xml", $"<w:styles {w}>"
                + "<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/></w:style>"
                + "<w:style w:type=\"paragraph\" w:styleId=\"Heading1\"><w:name w:val=\"heading 1\"/><w:basedOn w:val=\"Normal\"/><w:pPr><w:outlineLvl w:val=\"0\"/></w:pPr></w:style>"
                + "<w:style w:type=\"paragraph\" w:styleId=\"Heading2\"><w:name w:val=\"heading 2\"/><w:basedOn w:val=\"Normal\"/><w:pPr><w:outlineLvl w:val=\"1\"/></w:pPr></w:style></w:styles>");
            // The empty sectPr closes the body after the paragraphs, as a section's properties
            // come last in it.
            Part("word/document.xml", $"<w:document {w}><w:body>{body}<w:sectPr/></w:body></w:document>");
        }
        return file.ToArray();
    }
}
