using Syncfusion.DocIO.DLS;
using Syncfusion.DocIORenderer;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;

namespace Sollanex.Api.Modules.Signing;

/// <summary>Where a signature field landed on a produced page.</summary>
public sealed record FieldPlacement(string Name, int Page, double X, double Y, double Width,
    double Height);

/// <summary>The produced pdf and the placement of every signature field on it.</summary>
public sealed record RenderedPdf(byte[] Bytes, IReadOnlyList<FieldPlacement> Fields);

/// <summary>
/// Produces the hand-off pdf from an already-rendered document: converted through
/// DocIORenderer with its form fields kept as native pdf fields. Each signature
/// field is then found by name, its placement read from the bounds the library
/// wrote for it rather than from a second layout the service could disagree with,
/// and the form is flattened.
/// </summary>
public static class SignaturePdf
{
    /// <summary>
    /// Converts the document, attaching the fonts the pdf needs first.
    /// </summary>
    public static RenderedPdf Render(WordDocument document)
    {
        // Fonts are attached before conversion, since the renderer lays out text with whatever
        // fonts it can reach at that point.
        PdfFonts.Attach(document);
        // Hiding happens on the word document, so the placeholder never reaches the pdf even
        // though the field is kept.
        HideFieldText(document);

        using var buffer = new MemoryStream();
        using (var renderer = new DocIORenderer())
        {
            // Without this the form fields leave as drawn content and the pdf
            // carries nothing to find by name.
            renderer.Settings.PreserveFormFields = true;
            using var pdf = renderer.ConvertToPDF(document);
            pdf.Save(buffer);
        }
        // The buffer is read back from the start; without rewinding, the loader would begin at the
        // end of what was just written.
        buffer.Position = 0;

        // The signature fields are found by name while they are still fields; once
        // their placement is read the whole form is flattened.
        using var loaded = new PdfLoadedDocument(buffer);
        var fields = new List<FieldPlacement>();
        var pdfForm = loaded.Form;
        // A pdf with no form yields no placements and is saved unflattened, as it was produced.
        if (pdfForm is not null)
        {
            foreach (PdfLoadedField field in pdfForm.Fields)
            {
                if (field is not PdfLoadedTextBoxField textBox
                    || !SignatureFields.IsSignatureField(textBox.Name))
                {
                    continue;
                }
                // Stays -1 when the field's page is not one of the document's own page objects;
                // callers should read -1 as unplaced.
                var page = -1;
                for (var p = 0; p < loaded.Pages.Count; p++)
                {
                    // Pages are matched by identity, the same object the field reports, not by
                    // comparing content.
                    if (ReferenceEquals(loaded.Pages[p], textBox.Page))
                    {
                        page = p;
                        break;
                    }
                }
                var bounds = textBox.Bounds;
                fields.Add(new FieldPlacement(textBox.Name, page, Round(bounds.X), Round(bounds.Y),
                    Round(bounds.Width), Round(bounds.Height)));
            }
            // Flattening is set only after every placement is read, since flattened fields can no
            // longer be found by name.
            pdfForm.Flatten = true;
        }

        using var final = new MemoryStream();
        loaded.Save(final);
        return new RenderedPdf(final.ToArray(), fields);
    }

    // Single precision, so the placement recorded is this value and not a longer
    // one that only looks more certain.
    private static double Round(float value) => Math.Round(value, 2);

    /// <summary>
    /// The placeholder text inside each signature field is coloured white rather
    /// than deleted, so it does not show on the pdf while the field itself stays.
    /// </summary>
    private static void HideFieldText(WordDocument document)
    {
        var fields = document.FindAllItemsByProperty(EntityType.TextFormField, null, null)
            ?? [];
        foreach (var field in fields)
        {
            if (field is not WTextFormField formField
                || !SignatureFields.IsSignatureField(formField.Name))
            {
                continue;
            }
            var paragraph = formField.OwnerParagraph;
            var items = paragraph.Items;
            // Only runs after the field start and before its end mark are recoloured, so text
            // elsewhere in the paragraph keeps its colour.
            var end = items.IndexOf(formField) + 1;
            // If no end mark follows, every later run in the paragraph is whitened.
            while (end < items.Count)
            {
                if (items[end] is WFieldMark mark && mark.Type == FieldMarkType.FieldEnd)
                {
                    break;
                }
                if (items[end] is WTextRange run)
                {
                    run.CharacterFormat.TextColor = Syncfusion.Drawing.Color.White;
                }
                end++;
            }
        }
    }
}
