/*
 * Exercises a project's version endpoints: listing, forking, opening, drafts, saving and renaming.
 * Each test starts from StartAsync, which makes a blank project and reads the id of its one
 * version. Every draft write and save sends the revision the caller last saw, and a mismatch is
 * answered with 409. In these tests a draft write, a discard that removes a draft, a save and a
 * fork that takes the draft each raise the revision by one. Body is the small SFDT used as draft
 * and saved content.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Sollanex.Tests;

/// <summary>The versions of a project's document: V1–V6, and the revision every change is checked against.</summary>
public sealed class VersionTests
{
    /// <summary>
    /// An SFDT document with no sections, short enough to compare as text after a round trip.
    /// </summary>
    private const string Body = """{"sections":[]}""";

    [Fact]
    public async Task Lists_the_versions_newest_first()
    {
        using var engine = new Engine();
        var (http, project, first) = await StartAsync(engine);
        // A Revision fork of 1.0 is numbered 1.1, and the list then puts 1.1 before 1.0.
        await http.Post($"/api/projects/{project}/versions", new { fromVersionId = first, kind = "Revision" }).Json(HttpStatusCode.Created);

        var versions = await http.GetFromJsonAsync<JsonElement[]>($"/api/projects/{project}/versions");
        Assert.Equal(["1.1", "1.0"], versions!.Select(v => v.Text("number")));
        // List entries carry no sfdt body.
        Assert.False(versions![0].TryGetProperty("sfdt", out _));
        Assert.Equal(HttpStatusCode.NotFound, await http.GetAsync($"/api/projects/{Guid.NewGuid()}/versions").Status());
    }

    [Fact]
    public async Task Forks_a_revision_or_a_milestone_taking_the_sources_draft_along()
    {
        using var engine = new Engine();
        var (http, project, first) = await StartAsync(engine);
        var versions = $"/api/projects/{project}/versions";
        // Puts a draft on the first version at revision 0, so that the fork has a draft to take
        // along.
        await http.Put($"{versions}/{first}/draft", new { sfdt = Body, revision = 0 }).Json();

        var revision = await http.Post(versions, new { fromVersionId = first, kind = "Revision" }).Json(HttpStatusCode.Created);
        // The fork's body is the source's draft. A Revision fork given no name is named "v"
        // followed by its number.
        Assert.Equal(("v1.1", Body), (revision.Text("name"), revision.Text("sfdt")));
        // The draft went into the fork: the source has none left, and its revision moved on.
        var source = await http.PostAsync($"{versions}/{first}/open", null).Json();
        // Revision 2 comes from the draft write, which took it from 0 to 1, and then the fork
        // taking the draft, which took it from 1 to 2.
        Assert.Equal((false, 2), (source.GetProperty("hasDraft").GetBoolean(), source.GetProperty("revision").GetInt32()));

        // The name is sent with spaces around it and comes back trimmed. A Milestone fork of 1.1
        // is numbered 2.0.
        var milestone = await http.Post(versions, new { fromVersionId = revision.Id(), kind = "Milestone", name = " For the client ", notes = "Sent" })
            .Json(HttpStatusCode.Created);
        Assert.Equal(("2.0", "For the client", "Sent"), (milestone.Text("number"), milestone.Text("name"), milestone.Text("notes")));
        // A numeric kind is refused with 400, and a source version id that doesn't exist gives
        // 404.
        Assert.Equal(HttpStatusCode.BadRequest, await http.Post(versions, new { fromVersionId = first, kind = 7 }).Status());
        Assert.Equal(HttpStatusCode.NotFound, await http.Post(versions, new { fromVersionId = Guid.NewGuid(), kind = "Revision" }).Status());
    }

    [Fact]
    public async Task Opens_a_version_with_its_draft_before_its_saved_body()
    {
        using var engine = new Engine();
        var (http, project, first) = await StartAsync(engine);
        await http.Put($"/api/projects/{project}/versions/{first}/draft", new { sfdt = Body, revision = 0 }).Json();

        var opened = await http.PostAsync($"/api/projects/{project}/versions/{first}/open", null).Json();
        // Revision 1 is the value left by the single draft write.
        Assert.Equal((Body, true, 1), (opened.Text("sfdt"), opened.GetProperty("hasDraft").GetBoolean(), opened.GetProperty("revision").GetInt32()));
        Assert.Equal(HttpStatusCode.NotFound, await http.PostAsync($"/api/projects/{project}/versions/{Guid.NewGuid()}/open", null).Status());
    }

    [Fact]
    public async Task Keeps_and_discards_a_draft_refusing_a_stale_revision()
    {
        using var engine = new Engine();
        var (http, project, first) = await StartAsync(engine);
        var draft = $"/api/projects/{project}/versions/{first}/draft";

        // The first write, at revision 0, is accepted and returns revision 1.
        Assert.Equal(1, (await http.Put(draft, new { sfdt = Body, revision = 0 }).Json()).GetProperty("revision").GetInt32());
        // A second tab still at revision 0 is told who got there first, and writes nothing.
        var stale = await http.Put(draft, new { sfdt = """{"other":1}""", revision = 0 }).Json(HttpStatusCode.Conflict);
        // The 409 body carries currentRevision 1, the value the stale write should have sent.
        Assert.Equal(1, stale.GetProperty("currentRevision").GetInt32());

        var discarded = await http.DeleteAsync(draft).Json();
        // Discarding clears the draft and raises the revision from 1 to 2.
        Assert.Equal((false, 2), (discarded.GetProperty("hasDraft").GetBoolean(), discarded.GetProperty("revision").GetInt32()));
        Assert.Equal(JsonValueKind.Null, discarded.GetProperty("sfdt").ValueKind);
        // Discarding nothing changes nothing.
        Assert.Equal(2, (await http.DeleteAsync(draft).Json()).GetProperty("revision").GetInt32());
        // Revision 1 went stale with the discard, so this write is refused.
        Assert.Equal(HttpStatusCode.Conflict, await http.Put(draft, new { sfdt = Body, revision = 1 }).Status());
    }

    [Fact]
    public async Task Saves_a_version_replacing_its_body_and_indexing_its_text()
    {
        using var engine = new Engine();
        var (http, project, first) = await StartAsync(engine);
        var version = $"/api/projects/{project}/versions/{first}";
        await http.Put($"{version}/draft", new { sfdt = """{"draft":1}""", revision = 0 }).Json();

        // A save at revision 0 is refused because the draft write has already moved the revision
        // to 1.
        Assert.Equal(HttpStatusCode.Conflict, await http.Post($"{version}/save", new { sfdt = Body, text = "x", revision = 0 }).Status());
        // A save at the current revision replaces the body, drops the draft and raises the
        // revision to 2. Its text is what the project search matches.
        var saved = await http.Post($"{version}/save", new { sfdt = Body, text = "Cold chain for dates", revision = 1 }).Json();
        Assert.Equal((Body, false, 2), (saved.Text("sfdt"), saved.GetProperty("hasDraft").GetBoolean(), saved.GetProperty("revision").GetInt32()));
        // Searching for "chain" finds only this project, through a word of the saved text.
        Assert.Equal([project], (await http.GetFromJsonAsync<JsonElement>("/api/projects?q=chain")).GetProperty("items").EnumerateArray().Select(p => p.Id()));
    }

    [Fact]
    public async Task Renames_a_version_and_changes_its_notes()
    {
        using var engine = new Engine();
        var (http, project, first) = await StartAsync(engine);
        var version = $"/api/projects/{project}/versions/{first}";

        var renamed = await http.Patch(version, new { name = " First draft ", notes = "For review" }).Json();
        // The name comes back trimmed, without the spaces it was sent with.
        Assert.Equal(("First draft", "For review"), (renamed.Text("name"), renamed.Text("notes")));
        // Left out, the name stays; blank notes clear them; a blank name is refused.
        Assert.Equal(JsonValueKind.Null, (await http.Patch(version, new { notes = " " }).Json()).GetProperty("notes").ValueKind);
        Assert.Equal(HttpStatusCode.BadRequest, await http.Patch(version, new { name = " " }).Status());
        // After the refused blank name, the stored name is still "First draft".
        Assert.Equal("First draft", (await http.GetFromJsonAsync<JsonElement[]>($"/api/projects/{project}/versions"))![0].Text("name"));
    }

    /// <summary>A blank project and its first version.</summary>
    private static async Task<(HttpClient, Guid, Guid)> StartAsync(Engine engine)
    {
        // The project is made without a template. A new project has a single version, so the first
        // entry of the list is that version.
        var http = engine.CreateClient();
        var project = await http.ProjectAsync("Dates market");
        var first = (await http.GetFromJsonAsync<JsonElement[]>($"/api/projects/{project}/versions"))![0].Id();
        return (http, project, first);
    }
}
