/*
 * Drives projects and folders through the HTTP API of a fresh engine per test, using the Http
 * extensions for status and JSON checks. The tests cover search and listing, creating blank or
 * from the built-in or an uploaded template, validation that reports every fault together, edits,
 * soft delete and restore, permanent delete, and the purge pass of RecentlyDeletedCleanup. The
 * purge is run with a fixed TimeProvider set to a later time. Files stored through a brief item
 * show that a project's storage folder goes with it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sollanex.Api.Modules.Projects;

namespace Sollanex.Tests;

/// <summary>Projects and folders through the engine: P1–P6 and F1.</summary>
public sealed class ProjectTests
{
    [Fact]
    public async Task Search_finds_a_project_by_its_client()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        var dates = await http.ProjectAsync("Dates packing", client: "Qassim Farms");
        await http.ProjectAsync("Hotel study");

        // The query matches the client, and the list with no query reports both projects in its
        // total.
        var found = await http.GetFromJsonAsync<JsonElement>("/api/projects?q=qassim&limit=5");
        Assert.Equal([dates], found.GetProperty("items").EnumerateArray().Select(p => p.Id()));
        Assert.Equal(2, (await http.GetFromJsonAsync<JsonElement>("/api/projects")).GetProperty("total").GetInt32());
        // A limit of zero is refused as a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, await http.GetAsync("/api/projects?limit=0").Status());
    }

    [Fact]
    public async Task Gets_a_project_with_its_current_version()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        var id = await http.ProjectAsync("Hotel study", client: "Coast Co");

        var project = await http.GetAsync($"/api/projects/{id}").Json();
        // A new project reports its name, its client and a first version of v1.0.
        Assert.Equal(("Hotel study", "Coast Co", "v1.0"), (project.Text("name"), project.Text("client"), project.Text("currentVersion")));
        Assert.Equal(HttpStatusCode.NotFound, await http.GetAsync($"/api/projects/{Guid.NewGuid()}").Status());
    }

    [Fact]
    public async Task Creates_a_project_blank_from_the_built_in_template_or_from_an_own_template()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();

        var blank = await http.ProjectAsync("Blank one");
        var blankDocument = await http.GetAsync($"/api/projects/{blank}/document").Json();
        // The version's notes record how the project was created.
        Assert.Equal("Created as a blank document", blankDocument.GetProperty("version").Text("notes"));

        var study = await http.ProjectAsync("Dates market", "market-study", "Palm Co");
        var studyDocument = await http.GetAsync($"/api/projects/{study}/document").Json();
        Assert.Equal("Created from the Market study template", studyDocument.GetProperty("version").Text("notes"));
        // A project built from a template starts with SFDT content.
        Assert.False(string.IsNullOrEmpty(studyDocument.GetProperty("version").Text("sfdt")));
        // The built document's words are indexed from the start: its cover carries the client.
        Assert.Equal([study], (await http.GetFromJsonAsync<JsonElement>("/api/projects?q=palm")).GetProperty("items").EnumerateArray().Select(p => p.Id()));

        // Uploads a generated .docx holding a heading and a paragraph. The answer's id is then
        // used as a templateId like any built-in one.
        var own = await http.Upload("/api/templates/own/upload?name=House.docx", Docx.Make(("Heading1", "Scope"), (null, "Set out the scope here.")))
            .Json(HttpStatusCode.Created);
        var copied = await http.ProjectAsync("From our house template", own.Text("id"));
        var copiedDocument = await http.GetAsync($"/api/projects/{copied}/document").Json();
        // The template is named after the uploaded file, without its extension.
        Assert.Equal("Created from the House template", copiedDocument.GetProperty("version").Text("notes"));
        Assert.Equal(own.Text("id"), (await http.GetAsync($"/api/projects/{copied}").Json()).Text("templateId"));
    }

    [Fact]
    public async Task A_new_project_is_refused_for_every_fault_at_once()
    {
        using var engine = new Engine();
        var problems = await engine.CreateClient()
            .Post("/api/projects", new { name = "Fine", templateId = "no-such", folderId = Guid.NewGuid() })
            .Json(HttpStatusCode.BadRequest);
        // Only the two unknown references are reported, keyed by field in this order, and nothing
        // is created.
        Assert.Equal(["templateId", "folderId"], problems.GetProperty("errors").EnumerateObject().Select(e => e.Name));
        Assert.Empty((await engine.CreateClient().GetFromJsonAsync<JsonElement>("/api/projects")).GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task Changes_a_projects_name_client_and_folder()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        var id = await http.ProjectAsync("Draft name");
        var folder = (await http.Post("/api/folders", new { name = "Clients" }).Json(HttpStatusCode.Created)).Id();

        // The name is trimmed, and the folder's document count then reaches one.
        var changed = await http.Patch($"/api/projects/{id}", new { name = " Final name ", client = "Acme", folderId = folder }).Json();
        Assert.Equal(("Final name", "Acme", folder), (changed.Text("name"), changed.Text("client"), changed.GetProperty("folderId").GetGuid()));
        Assert.Equal(1, (await http.GetFromJsonAsync<JsonElement>("/api/folders"))[0].GetProperty("documentCount").GetInt32());
        // An unknown folder is refused even when the name is fine.
        Assert.Equal(HttpStatusCode.BadRequest, await http.Patch($"/api/projects/{id}", new { name = "x", folderId = Guid.NewGuid() }).Status());
    }

    [Fact]
    public async Task Deletes_lists_and_restores_a_project()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        var id = await http.ProjectAsync("Short lived");

        // A soft delete answers 204. The project then gives 404 and appears under the deleted
        // projects.
        Assert.Equal(HttpStatusCode.NoContent, await http.DeleteAsync($"/api/projects/{id}").Status());
        Assert.Equal(HttpStatusCode.NotFound, await http.GetAsync($"/api/projects/{id}").Status());
        var deleted = (await http.GetFromJsonAsync<JsonElement>("/api/projects/deleted"))[0];
        Assert.Equal(id, deleted.Id());
        // The purge date is the deletion time plus thirty days.
        Assert.Equal(deleted.GetProperty("deletedAt").GetDateTimeOffset().AddDays(30), deleted.GetProperty("purgeAt").GetDateTimeOffset());

        Assert.Equal(id, (await http.PostAsync($"/api/projects/{id}/restore", null).Json()).Id());
        Assert.Empty(await http.GetFromJsonAsync<JsonElement[]>("/api/projects/deleted") ?? []);
        // Restoring what is not deleted finds nothing to restore.
        Assert.Equal(HttpStatusCode.NotFound, await http.PostAsync($"/api/projects/{id}/restore", null).Status());
    }

    [Fact]
    public async Task Deletes_a_project_for_good_only_from_recently_deleted_with_its_files()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        var id = await http.ProjectAsync("Going");
        var files = await AddFileAsync(http, id, engine);

        // A live project cannot be deleted for good (409). Only after a soft delete does the
        // permanent delete succeed, remove the storage folder and then give 404 on a second
        // attempt.
        Assert.Equal(HttpStatusCode.Conflict, await http.DeleteAsync($"/api/projects/{id}/permanent").Status());
        await http.DeleteAsync($"/api/projects/{id}");
        Assert.Equal(HttpStatusCode.NoContent, await http.DeleteAsync($"/api/projects/{id}/permanent").Status());
        Assert.Empty(await http.GetFromJsonAsync<JsonElement[]>("/api/projects/deleted") ?? []);
        Assert.False(Directory.Exists(files));
        Assert.Equal(HttpStatusCode.NotFound, await http.DeleteAsync($"/api/projects/{id}/permanent").Status());
    }

    [Fact]
    public async Task The_hourly_purge_takes_only_what_was_deleted_thirty_days_ago()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();
        var kept = await http.ProjectAsync("Kept");
        var gone = await http.ProjectAsync("Gone");
        var files = await AddFileAsync(http, gone, engine);
        await http.DeleteAsync($"/api/projects/{gone}");
        // The scope factory lets the test run one cleanup pass itself, with a chosen clock.
        var scopes = engine.Services.GetRequiredService<IServiceScopeFactory>();

        // A day on, the deleted project is still restorable; the live one is never a candidate.
        Assert.Equal(0, await RecentlyDeletedCleanup.RunOnceAsync(scopes, new At(DateTimeOffset.UtcNow.AddDays(1)), default));
        Assert.Single(await http.GetFromJsonAsync<JsonElement[]>("/api/projects/deleted") ?? []);

        // Thirty-one days after deletion is past the purge date (deletion plus 30), so the pass
        // reports one removal. It takes the storage folder with it and leaves the live project.
        Assert.Equal(1, await RecentlyDeletedCleanup.RunOnceAsync(scopes, new At(DateTimeOffset.UtcNow.AddDays(31)), default));
        Assert.Empty(await http.GetFromJsonAsync<JsonElement[]>("/api/projects/deleted") ?? []);
        Assert.False(Directory.Exists(files));
        Assert.Equal(kept, (await http.GetAsync($"/api/projects/{kept}").Json()).Id());
    }

    [Fact]
    public async Task Folders_are_listed_and_a_name_is_taken_once()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();

        // The folder name is trimmed before it is stored.
        var made = await http.Post("/api/folders", new { name = " Riyadh clients " }).Json(HttpStatusCode.Created);
        Assert.Equal("Riyadh clients", made.Text("name"));
        await http.Post("/api/folders", new { name = "Archive" }).Json(HttpStatusCode.Created);
        // Another casing is the same name.
        Assert.Equal(HttpStatusCode.BadRequest, await http.Post("/api/folders", new { name = "riyadh CLIENTS" }).Status());
        // A name of spaces alone is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await http.Post("/api/folders", new { name = "  " }).Status());

        var folders = await http.GetFromJsonAsync<JsonElement[]>("/api/folders");
        // Listed in name order rather than creation order: Archive was made second but comes
        // first.
        Assert.Equal(["Archive", "Riyadh clients"], folders!.Select(f => f.Text("name")));
        Assert.All(folders!, f => Assert.Equal(0, f.GetProperty("documentCount").GetInt32()));
    }

    /// <summary>Gives the project a stored file, through its brief's information; answers where its files are kept.</summary>
    private static async Task<string> AddFileAsync(HttpClient http, Guid project, Engine engine)
    {
        // Adds a Documents item to the project's brief and uploads a small file to it. The engine
        // keeps that file under storage/briefs/{project id as 32 hex digits with no hyphens}.
        var item = await http.Post($"/api/projects/{project}/brief/information", new { kind = "Documents", title = "Papers", text = "" }).Json();
        await http.Upload($"/api/projects/{project}/brief/information/{item.Id()}/files?name=a.txt", "paper"u8.ToArray()).Json();
        var folder = Path.Combine(engine.DataPath, "storage", "briefs", project.ToString("N"));
        Assert.True(Directory.Exists(folder));
        return folder;
    }

    /// <summary>A clock stopped at one instant.</summary>
    private sealed class At(DateTimeOffset now) : TimeProvider
    {
        /// <summary>
        /// Every call answers the same instant, so the cleanup judges purge dates against that
        /// time.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => now;
    }
}
