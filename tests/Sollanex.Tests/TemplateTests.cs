/*
 * Drives the template, outline, city and document endpoints through a client from a new Engine in
 * each test, disposed by using. Own templates are made either from Word bytes built by Docx.Make
 * or from the SFDT that the document endpoint returns for a project made from "market-study". The
 * template list, GET by id and DELETE then show what was stored. One test copies the template
 * folder to a temporary directory, edits its outline.json and points a second Engine at the copy
 * through Templates:Path, so the shipped files stay as they are. Each response is read as a
 * JsonElement and checked by property name.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sollanex.Tests;

/// <summary>Templates, the study outline, the cities and the document: T1–T5, R1 and D1.</summary>
public sealed class TemplateTests
{
    [Fact]
    public async Task Lists_and_gets_the_built_in_template()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();

        // Assert.Single requires that a new Engine lists exactly one template. The ?? [] turns a
        // null body into an empty array, so the test fails on the count and not on a null.
        var listed = Assert.Single(await http.GetFromJsonAsync<JsonElement[]>("/api/templates") ?? []);
        // Id and the own flag are compared as one tuple, so a failure shows both values at once.
        Assert.Equal(("market-study", false), (listed.Text("id"), listed.GetProperty("own").GetBoolean()));
        var template = await http.GetAsync("/api/templates/market-study").Json();
        Assert.Equal("Market study", template.Text("name"));
        // Only at least one stage is required, so the template's stage count can change without
        // breaking this test.
        Assert.NotEmpty(template.GetProperty("stages").EnumerateArray());
        Assert.Equal(HttpStatusCode.NotFound, await http.GetAsync("/api/templates/no-such").Status());
    }

    [Fact]
    public async Task Uploads_a_word_document_as_an_own_template_with_its_headings_as_outline()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        // The expected sectionCount of 3 counts Scope, Market and Costs, so neither the Title
        // paragraph nor the unstyled body text becomes a section.
        var word = Docx.Make(("Title", "House style"), ("Heading1", "Scope"), (null, "Body text."),
            ("Heading2", "Market"), ("Heading1", "Costs"));

        // The name carries a folder and a .docx extension. The expected template name "House"
        // drops both, while source keeps the file name House.docx.
        var made = await http.Upload("/api/templates/own/upload?name=folder/House.docx&description=Ours", word).Json(HttpStatusCode.Created);
        Assert.Equal(("House", "Uploaded from House.docx", 3), (made.Text("name"), made.Text("source"), made.GetProperty("sectionCount").GetInt32()));
        // Only the Heading1 titles sit at the top level. The Heading2 "Market" is nested as the
        // first child of "Scope", the Heading1 above it.
        Assert.Equal(["Scope", "Costs"], made.GetProperty("sections").EnumerateArray().Select(h => h.Text("title")));
        Assert.Equal("Market", made.GetProperty("sections")[0].GetProperty("children")[0].Text("title"));

        // The new own template is expected last in the list, after the built-in one, under the
        // group "My Templates".
        var listed = (await http.GetFromJsonAsync<JsonElement[]>("/api/templates"))!.Last();
        Assert.Equal((made.Text("id"), "My Templates", true), (listed.Text("id"), listed.Text("group"), listed.GetProperty("own").GetBoolean()));
        Assert.Equal("House", (await http.GetAsync($"/api/templates/{made.Text("id")}").Json()).Text("name"));
    }

    [Fact]
    public async Task An_upload_that_is_no_word_document_is_refused()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();

        // Uploads the bytes under the given name, requires a 400 and returns the first message
        // listed under errors.file.
        async Task<string> Refusal(string name, byte[] content) =>
            (await http.Upload($"/api/templates/own/upload?name={name}", content).Json(HttpStatusCode.BadRequest))
            .GetProperty("errors").GetProperty("file")[0].GetString()!;

        // Each refusal expects its own message: a .pdf name, a .txt name, an empty .docx and a
        // .docx whose bytes are not a zip.
        Assert.StartsWith("A PDF can't become a template", await Refusal("study.pdf", "%PDF-1.7"u8.ToArray()));
        Assert.StartsWith("Upload a Word document", await Refusal("study.txt", "text"u8.ToArray()));
        Assert.Equal("The file is empty.", await Refusal("study.docx", []));
        Assert.StartsWith("This file couldn't be read", await Refusal("study.docx", "not a zip"u8.ToArray()));
        // The list still holds only the built-in template, so none of the refused uploads was
        // stored.
        Assert.Single(await http.GetFromJsonAsync<JsonElement[]>("/api/templates") ?? []);
    }

    [Fact]
    public async Task Makes_an_own_template_from_the_editors_document_keeping_only_its_headings()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        var project = await http.ProjectAsync("Dates market", "market-study");
        // Reads the SFDT of the project's current version, which the project got from the
        // market-study template.
        var sfdt = (await http.GetAsync($"/api/projects/{project}/document").Json()).GetProperty("version").Text("sfdt");

        // With keepText false only the headings are kept. documentName is used in the "Made from"
        // source text checked next.
        var made = await http.Post("/api/templates/own/from-document",
            new { name = "From our study", sfdt, keepText = false, documentName = "Dates market" }).Json(HttpStatusCode.Created);
        Assert.Equal("Made from Dates market", made.Text("source"));
        // Only titles that start with SECTION are compared, so other top-level headings can change
        // without breaking the test.
        Assert.Equal(["SECTION 1: PROJECT", "SECTION 2: MARKET", "SECTION 3: FINANCE"],
            made.GetProperty("sections").EnumerateArray().Select(h => h.Text("title")).Where(t => t.StartsWith("SECTION")));

        // A body that is not valid JSON is refused with an error keyed sfdt. keepText and
        // documentName are left out of this request.
        var refused = await http.Post("/api/templates/own/from-document", new { name = "Broken", sfdt = "{not sfdt" }).Json(HttpStatusCode.BadRequest);
        Assert.True(refused.GetProperty("errors").TryGetProperty("sfdt", out _));
    }

    [Fact]
    public async Task Deletes_an_own_template_but_never_a_built_in_one()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        // A template with a single heading is enough to get an own id to delete.
        var own = (await http.Upload("/api/templates/own/upload?name=Ours.docx", Docx.Make(("Heading1", "Scope"))).Json(HttpStatusCode.Created)).Text("id");

        Assert.Equal(HttpStatusCode.NoContent, await http.DeleteAsync($"/api/templates/{own}").Status());
        Assert.Equal(HttpStatusCode.NotFound, await http.GetAsync($"/api/templates/{own}").Status());
        // After a 204 the id is gone, so a second DELETE gives 404 rather than 204.
        Assert.Equal(HttpStatusCode.NotFound, await http.DeleteAsync($"/api/templates/{own}").Status());
        // A built-in template is refused with 409, not 404, because it exists but can't be
        // removed.
        Assert.Equal(HttpStatusCode.Conflict, await http.DeleteAsync("/api/templates/market-study").Status());
    }

    [Fact]
    public async Task The_study_outline_follows_the_projects_template()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        var study = await http.ProjectAsync("Dates market", "market-study");

        var outline = await http.GetAsync($"/api/projects/{study}/outline").Json();
        // Titles are compared in order, so Executive summary must come before the three sections.
        Assert.Equal(["Executive summary", "Project", "Market", "Finance"], outline.GetProperty("items").EnumerateArray().Select(i => i.Text("title")));
        Assert.Equal("Project details", outline.GetProperty("items")[1].GetProperty("children")[0].Text("title"));
        // A project made without a template gets an outline with no items.
        Assert.Empty((await http.GetAsync($"/api/projects/{await http.ProjectAsync("Blank")}/outline").Json()).GetProperty("items").EnumerateArray());
        Assert.Equal(HttpStatusCode.NotFound, await http.GetAsync($"/api/projects/{Guid.NewGuid()}/outline").Status());
    }

    [Fact]
    public async Task A_front_parts_sub_headings_are_bookmarked_under_it_one_level_below_it()
    {
        // The built-in template, with a front part that has sub-headings.
        var source = Path.Combine(Engine.Repository, "Sollanex.Api", "templates");
        // The work is done on a copy so that the added front part never reaches the shipped
        // template files that other tests read.
        var templates = Directory.CreateTempSubdirectory("sollanex-templates-").FullName;
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path relative to the source, so the copy has the same folder
            // layout.
            var copy = Path.Combine(templates, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        var outlineFile = Path.Combine(templates, "market-study", "outline.json");
        var outline = JsonNode.Parse(File.ReadAllText(outlineFile))!;
        // Appends a front part, Abbreviations, with one child, Terms, so that the front part has a
        // sub-heading.
        outline["front"]!.AsArray().Add(JsonNode.Parse("""{ "title": "Abbreviations", "stage": "report", "children": [{ "title": "Terms", "step": "summary", "kind": "written" }] }"""));
        File.WriteAllText(outlineFile, outline.ToJsonString());

        // Templates:Path points this Engine at the edited copy.
        using var engine = new Engine(("Templates:Path", templates));
        var http = engine.CreateClient();
        // The dictionary built below is keyed by the joined inline text of each paragraph that has
        // a bookmark. Each value pairs the paragraph's style with the name of its first inline.
        // ToDictionary throws if two bookmarked paragraphs have the same text.
        var sfdt = (await http.GetAsync($"/api/projects/{await http.ProjectAsync("Dates market", "market-study")}/document").Json()).GetProperty("version").Text("sfdt");
        // Each bookmarked heading's text, with its style and bookmark.
        var headings = JsonNode.Parse(sfdt)!["sections"]!.AsArray().SelectMany(s => s!["blocks"]!.AsArray())
            .Select(b => (Style: b!["paragraphFormat"]?["styleName"]?.ToString(), Inlines: b["inlines"]?.AsArray() ?? []))
            .Where(p => p.Inlines.Any(i => i!["bookmarkType"] is not null))
            .ToDictionary(p => string.Concat(p.Inlines.Select(i => i!["text"]?.ToString())), p => (p.Style, p.Inlines[0]!["name"]!.ToString()));
        // Terms, the front part's sub-heading, is expected as Heading 2 with the exact bookmark
        // name given, while the first section heading stays Heading 1.
        Assert.Equal(("Heading 2", "_TzF2_1"), headings["Terms"]);
        Assert.Equal(("Heading 1", "_Tz1"), headings["SECTION 1: PROJECT"]);
        Directory.Delete(templates, recursive: true);
    }

    [Fact]
    public async Task Lists_the_saudi_cities_by_region_in_both_languages()
    {
        using var engine = new Engine();
        var regions = await engine.CreateClient().GetFromJsonAsync<JsonElement[]>("/api/reference/cities");
        // Single also requires that the English region name appear exactly once.
        var riyadh = regions!.Single(r => r.Text("region") == "Riyadh Region");
        Assert.Equal("منطقة الرياض", riyadh.Text("regionAr"));
        // Each city carries both an English and an Arabic name, matched here as a pair.
        Assert.Contains(riyadh.GetProperty("cities").EnumerateArray(), c => c.Text("name") == "Riyadh" && c.Text("nameAr") == "الرياض");
    }

    [Fact]
    public async Task The_document_is_the_version_last_opened()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        var id = await http.ProjectAsync("Hotel study", client: "Coast Co");
        var document = await http.GetAsync($"/api/projects/{id}/document").Json();
        // A new project's document echoes the project's name and client and starts at version 1.0.
        Assert.Equal(("Hotel study", "Coast Co", "1.0"), (document.Text("name"), document.Text("client"), document.GetProperty("version").Text("number")));

        var first = document.GetProperty("version").Id();
        // A Milestone fork of 1.0 is numbered 2.0, and the document then returns that new version.
        await http.Post($"/api/projects/{id}/versions", new { fromVersionId = first, kind = "Milestone" }).Json(HttpStatusCode.Created);
        Assert.Equal("2.0", (await http.GetAsync($"/api/projects/{id}/document").Json()).GetProperty("version").Text("number"));
        // Opening the first version again makes the document return it, so the document follows
        // the version opened last, not the highest number.
        await http.PostAsync($"/api/projects/{id}/versions/{first}/open", null).Json();
        Assert.Equal(first, (await http.GetAsync($"/api/projects/{id}/document").Json()).GetProperty("version").Id());
        // An unknown project id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, await http.GetAsync($"/api/projects/{Guid.NewGuid()}/document").Status());
    }
}
