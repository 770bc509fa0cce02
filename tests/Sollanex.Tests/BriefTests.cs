/*
 * Drives a project's brief end to end over HTTP. Each test starts a fresh Engine and creates a
 * project with ProjectAsync, either on the "market-study" template or with no template. It then
 * calls the brief routes and checks both the JSON that comes back and the files left under the
 * data folder's storage/briefs. Entries are added per template section, renamed, answered with
 * text or cities, and deleted together with their attachments. A separate information list holds
 * notes and document items with their own files. StudyAsync supplies the client and the brief base
 * path that most tests build their routes on.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Sollanex.Tests;

/// <summary>A project's brief: B1–B6, on the built-in template's brief (products, repeated; locations, once).</summary>
public sealed class BriefTests
{
    [Fact]
    public async Task Reads_the_brief_of_the_projects_template()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        var study = await http.ProjectAsync("Dates market", "market-study");

        var brief = await http.GetAsync($"/api/projects/{study}/brief").Json();
        // The template supplies two sections in this order, products then locations, and a new
        // project has no entries yet.
        Assert.Equal(["products", "locations"], brief.GetProperty("sections").EnumerateArray().Select(s => s.Text("id")));
        Assert.Empty(brief.GetProperty("entries").EnumerateArray());
        // A project made with only a name gets a brief with no sections. An unknown project id
        // gives 404 rather than an empty brief.
        var blank = await http.GetAsync($"/api/projects/{await http.ProjectAsync("Blank")}/brief").Json();
        Assert.Empty(blank.GetProperty("sections").EnumerateArray());
        Assert.Equal(HttpStatusCode.NotFound, await http.GetAsync($"/api/projects/{Guid.NewGuid()}/brief").Status());
    }

    [Fact]
    public async Task Adds_renames_and_removes_entries_with_their_files()
    {
        using var engine = new Engine();
        var (http, brief) = await StudyAsync(engine);

        // Only the first entry's id is kept. The second products post shows the repeated section
        // takes more than one entry. The locations post fills that section's single slot, which is
        // why the next locations post is 400.
        var product = (await http.PostAsync($"{brief}/sections/products/entries", null).Json()).Id();
        await http.PostAsync($"{brief}/sections/products/entries", null).Json();
        await http.PostAsync($"{brief}/sections/locations/entries", null).Json();
        // A section with no repeat holds one entry; a section the template lacks holds none.
        Assert.Equal(HttpStatusCode.BadRequest, await http.PostAsync($"{brief}/sections/locations/entries", null).Status());
        Assert.Equal(HttpStatusCode.NotFound, await http.PostAsync($"{brief}/sections/staff/entries", null).Status());

        // The name comes back with its surrounding spaces trimmed.
        Assert.Equal("Dates", (await http.Patch($"{brief}/entries/{product}", new { name = " Dates " }).Json()).Text("name"));
        // This puts a real file on disk under the entry's description answer, so the entry delete
        // below can be checked for removing it.
        var file = (await http.Upload($"{brief}/entries/{product}/answers/description/attachments?name=spec.pdf", "%PDF"u8.ToArray()).Json()).Id();
        Assert.Equal(HttpStatusCode.NoContent, await http.DeleteAsync($"{brief}/entries/{product}").Status());
        // Deleting the entry took its attachment with it. The attachment route is now 404, and no
        // file is left anywhere under storage/briefs.
        Assert.Equal(HttpStatusCode.NotFound, await http.GetAsync($"{brief}/attachments/{file}").Status());
        Assert.Empty(Directory.GetFiles(Path.Combine(engine.DataPath, "storage", "briefs"), "*", SearchOption.AllDirectories));
        // Three entries were added and one removed, so 3 - 1 = 2 remain.
        Assert.Equal(2, (await http.GetAsync(brief).Json()).GetProperty("entries").GetArrayLength());
        // Deleting the same entry a second time is 404, not another 204.
        Assert.Equal(HttpStatusCode.NotFound, await http.DeleteAsync($"{brief}/entries/{product}").Status());
    }

    [Fact]
    public async Task Answers_a_text_question_and_a_cities_question_by_the_cities_list()
    {
        using var engine = new Engine();
        var (http, brief) = await StudyAsync(engine);
        var product = (await http.PostAsync($"{brief}/sections/products/entries", null).Json()).Id();
        var locations = (await http.PostAsync($"{brief}/sections/locations/entries", null).Json()).Id();

        await http.Put($"{brief}/entries/{product}/answers/description", new { text = "Fresh dates" }).Json();
        // The second put replaces the first answer rather than adding another, and its text is
        // trimmed from " Dried dates " to "Dried dates".
        Assert.Equal("Dried dates", (await http.Put($"{brief}/entries/{product}/answers/description", new { text = " Dried dates " }).Json()).Text("text"));
        // Either language, any case, once each, under the list's English name.
        var cities = await http.Put($"{brief}/entries/{locations}/answers/cities", new { cities = new[] { "riyadh", "جدة", "Riyadh" } }).Json();
        // The three inputs give two cities: both spellings of Riyadh fold into one, and the order
        // follows first appearance.
        Assert.Equal(["Riyadh", "Jeddah"], cities.GetProperty("cities").EnumerateArray().Select(c => c.GetString()));
        // A name not on the cities list is refused with 400 rather than being stored as typed.
        Assert.Equal(HttpStatusCode.BadRequest, await http.Put($"{brief}/entries/{locations}/answers/cities", new { cities = new[] { "Atlantis" } }).Status());
        // The products entry has no cities question, so this route is 404 whatever the body holds.
        Assert.Equal(HttpStatusCode.NotFound, await http.Put($"{brief}/entries/{product}/answers/cities", new { text = "x" }).Status());

        var entries = (await http.GetAsync(brief).Json()).GetProperty("entries");
        // Entries read back in the order they were added: [0] is the products entry and [1] the
        // locations entry, each holding the last answer it was given.
        Assert.Equal("Dried dates", entries[0].GetProperty("answers")[0].Text("text"));
        Assert.Equal(2, entries[1].GetProperty("answers")[0].GetProperty("cities").GetArrayLength());
    }

    [Fact]
    public async Task Attaches_opens_and_removes_a_file_of_a_type_the_brief_takes()
    {
        using var engine = new Engine();
        var (http, brief) = await StudyAsync(engine);
        var product = (await http.PostAsync($"{brief}/sections/products/entries", null).Json()).Id();
        var attachments = $"{brief}/entries/{product}/answers/capacity/attachments";

        // The reported size is the byte count of the body: "year,tons" is 9, the newline is 1 and
        // "2027,500" is 8, which gives 18.
        var file = await http.Upload($"{attachments}?name=capacity.csv", "year,tons\n2027,500"u8.ToArray()).Json();
        Assert.Equal(("capacity.csv", "text/csv", 18), (file.Text("name"), file.Text("contentType"), file.GetProperty("size").GetInt32()));
        // Opening the attachment returns its bytes unchanged, with the content type recorded at
        // upload.
        var opened = await http.GetAsync($"{brief}/attachments/{file.Id()}");
        Assert.Equal("text/csv", opened.Content.Headers.ContentType!.MediaType);
        Assert.Equal("year,tons\n2027,500", await opened.Content.ReadAsStringAsync());

        // The refusal is a 400 whose problem title starts with the refused extension.
        var refused = await http.Upload($"{attachments}?name=setup.exe", [1, 2]).Json(HttpStatusCode.BadRequest);
        Assert.StartsWith(".exe files can't be added", refused.Text("title"));
        // Removing an attachment is 204 the first time and 404 the second, and the file is gone
        // from storage/briefs.
        Assert.Equal(HttpStatusCode.NoContent, await http.DeleteAsync($"{brief}/attachments/{file.Id()}").Status());
        Assert.Equal(HttpStatusCode.NotFound, await http.DeleteAsync($"{brief}/attachments/{file.Id()}").Status());
        Assert.Empty(Directory.GetFiles(Path.Combine(engine.DataPath, "storage", "briefs"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Adds_changes_and_removes_information()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        var information = $"/api/projects/{await http.ProjectAsync("Blank")}/brief/information";

        // The title " Plan " is stored trimmed, as "Plan".
        var note = await http.Post(information, new { kind = "Note", title = " Plan ", text = "Riyadh first" }).Json();
        Assert.Equal(("Note", "Plan"), (note.Text("kind"), note.Text("title")));
        var changed = await http.Patch($"{information}/{note.Id()}", new { title = "Plan B", text = "Jeddah first" }).Json();
        Assert.Equal(("Plan B", "Jeddah first"), (changed.Text("title"), changed.Text("text")));
        // A part left out stays as it is.
        var retitled = await http.Patch($"{information}/{note.Id()}", new { title = "Plan C" }).Json();
        Assert.Equal(("Plan C", "Jeddah first"), (retitled.Text("title"), retitled.Text("text")));
        // A patch carrying only text leaves the title from the previous patch, "Plan C", in place.
        Assert.Equal("Plan C", (await http.Patch($"{information}/{note.Id()}", new { text = "Dammam first" }).Json()).Text("title"));
        // A note needs its text; a title is never blank.
        Assert.Equal(HttpStatusCode.BadRequest, await http.Patch($"{information}/{note.Id()}", new { title = "Plan", text = " " }).Status());
        // A Documents item may have empty text (see the customs papers below), but an empty title
        // is still 400.
        Assert.Equal(HttpStatusCode.BadRequest, await http.Post(information, new { kind = "Documents", title = "", text = "" }).Status());

        Assert.Equal(HttpStatusCode.NoContent, await http.DeleteAsync($"{information}/{note.Id()}").Status());
        Assert.Equal(HttpStatusCode.NotFound, await http.DeleteAsync($"{information}/{note.Id()}").Status());
    }

    [Fact]
    public async Task Information_files_are_added_opened_and_removed_but_never_the_last()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        var information = $"/api/projects/{await http.ProjectAsync("Blank")}/brief/information";
        // The Documents item receives files; the note beside it is used to show that other kinds
        // refuse files.
        var papers = (await http.Post(information, new { kind = "Documents", title = "Customs papers", text = "" }).Json()).Id();
        var note = (await http.Post(information, new { kind = "Note", title = "Plan", text = "Riyadh" }).Json()).Id();

        var first = (await http.Upload($"{information}/{papers}/files?name=tariff.txt", "8804"u8.ToArray()).Json()).Id();
        var second = await http.Upload($"{information}/{papers}/files?name=photo.png", [137, 80]).Json();
        // The reported content type is image/png for photo.png.
        Assert.Equal("image/png", second.Text("contentType"));
        Assert.Equal("8804", await http.GetStringAsync($"{information}/files/{first}"));
        // Uploading to a Note item is 400, because only Documents items take files here.
        Assert.Equal(HttpStatusCode.BadRequest, await http.Upload($"{information}/{note}/files?name=a.txt", [1]).Status());

        Assert.Equal(HttpStatusCode.NoContent, await http.DeleteAsync($"{information}/files/{first}").Status());
        // The removed file can no longer be opened.
        Assert.Equal(HttpStatusCode.NotFound, await http.GetAsync($"{information}/files/{first}").Status());
        // With the first file gone, the second is the item's only file, so deleting it is refused
        // with 400.
        var last = await http.DeleteAsync($"{information}/files/{second.Id()}").Json(HttpStatusCode.BadRequest);
        Assert.StartsWith("Documents keep at least one file", last.Text("title"));

        // Removing the item takes its last file with it.
        Assert.Equal(HttpStatusCode.NoContent, await http.DeleteAsync($"{information}/{papers}").Status());
        // Deleting the whole item removed its remaining file from disk too.
        Assert.Empty(Directory.GetFiles(Path.Combine(engine.DataPath, "storage", "briefs"), "*", SearchOption.AllDirectories));
    }

    /// <summary>A project on the built-in template, and where its brief is served.</summary>
    private static async Task<(HttpClient, string)> StudyAsync(Engine engine)
    {
        var http = engine.CreateClient();
        // The returned path is relative, so callers append /sections/..., /entries/... and
        // /attachments/... to it.
        return (http, $"/api/projects/{await http.ProjectAsync("Dates market", "market-study")}/brief");
    }
}
