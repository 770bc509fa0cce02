using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.Internal;
using Sollanex.Api.Modules.Assistant;
using Sollanex.Api.Modules.Documents;
using Sollanex.Api.Modules.Signing;
using Sollanex.Api.Modules.Templates;

namespace Sollanex.Tests;

/// <summary>The Syncfusion replacement, through the engine's own callers.</summary>
public sealed class SyncfusionReplacementTests
{
    private static readonly StudyTemplate Template = new TemplateLibrary(TemplatesSetup.From(
        new ConfigurationBuilder().AddInMemoryCollection([new("Templates:Path", "templates")]).Build(),
        new HostingEnvironment { ContentRootPath = Path.Combine(Engine.Repository, "002_SollanexApiModules") }))
        .Find("market-study")!;

    [Fact]
    public void A_study_built_from_the_template_is_read_back_by_heading_and_as_a_Word_outline()
    {
        var (sfdt, text) = StudyDocument.Build(Template, new StudyInfo("Dates plant", "Qassim Farms", new DateOnly(2026, 10, 1)));

        var study = new StudyText(sfdt);
        for (var i = 0; i < Template.Sections.Count; i++)
        {
            Assert.NotNull(study.Section(TemplateOutline.Bookmark([i + 1])));
            for (var j = 0; j < (Template.Sections[i].Children?.Count ?? 0); j++)
                Assert.NotNull(study.Section(TemplateOutline.Bookmark([i + 1, j + 1])));
        }
        Assert.Contains("Qassim Farms", text);
        Assert.Contains("Qassim Farms", WordDocuments.GetText(sfdt));

        // Saved as .docx and opened as an upload, its headings are the template's sections.
        using var docx = new MemoryStream();
        using (var word = WordDocuments.ToWord(sfdt)) word.Save(docx, Syncfusion.DocIO.FormatType.Docx);
        docx.Position = 0;
        using var upload = OwnTemplateDocuments.Read(docx);
        var outline = OwnTemplateDocuments.OutlineOf(upload!);
        Assert.Equal(Template.Sections.Select((s, i) => TemplateOutline.SectionHeading(i + 1, s.Title)),
            outline.Select(h => h.Title).Where(t => t.StartsWith("SECTION")));
        Assert.Null(OwnTemplateDocuments.Read(new MemoryStream("{\\rtf1 not a docx}"u8.ToArray())));
    }

    [Fact]
    public void A_signature_field_is_placed_on_its_page_and_signed_once()
    {
        const string field = "jural_sig_s-1_f-1";
        var sfdt = """
            {"sections":[{"blocks":[
              {"inlines":[{"text":"Agreement between the parties."}]},
              {"paragraphFormat":{"pageBreakBefore":true},"inlines":[{"text":"Signed for the client"}]},
              {"inlines":[{"name":"FIELD","bookmarkType":0},
                {"fieldType":0,"formFieldData":{"name":"FIELD","enabled":true,"textInput":{"type":"Text","defaultText":""}}},
                {"text":" FORMTEXT "},{"fieldType":2},{"text":"[Sign here]"},{"fieldType":1},
                {"name":"FIELD","bookmarkType":1}]}]}]}
            """.Replace("FIELD", field);
        using var word = WordDocuments.ToWord(sfdt);

        Assert.Equal(new SignatureField(field, "s-1", "f-1"), Assert.Single(SignatureFields.In(word)));
        var placed = Assert.Single(SignaturePdf.Render(word).Fields);
        Assert.Equal((field, 1), (placed.Name, placed.Page));
        Assert.True(placed.Width > 0 && placed.Height > 0);

        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
        Assert.Equal(1, SignatureFields.Apply(word, [new AppliedSignature(field, png, "Dana", DateTimeOffset.UnixEpoch)], TimeZoneInfo.Utc));
        Assert.Empty(SignatureFields.In(word));
        Assert.Contains("Dana", WordDocuments.GetText(WordDocuments.ToSfdt(word)));
    }
}
