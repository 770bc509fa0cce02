/*
 * Tests sending a project's open version for signature through the engine, with the outside
 * services from Services. Signers are added, signature fields are written into the open version by
 * saving an SFDT draft, and the request is sent. A refresh or one SigningSync pass then writes the
 * signatures into the version. Sending locks the signers until the request is voided. Each test
 * gets its own services server and engine from InitializeAsync, torn down in DisposeAsync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Sollanex.Api.Modules.Signing;

namespace Sollanex.Tests;

/// <summary>Sending the study document for signature, through the engine and the account server's stand-in.</summary>
public sealed class SigningTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync before any test runs; null until then.
    /// </summary>
    private Services _services = null!;
    private Engine _engine = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        // The services start first, because the engine's settings carry their URL.
        _services = await Services.StartAsync();
        // The background sync is run by hand (S7): left on, it could complete a request under a test.
        _engine = new Engine([.. _services.Settings, ("Engine:RunMaintenance", "false")]);
        _http = _engine.CreateClient();
    }

    public async Task DisposeAsync()
    {
        _engine.Dispose();
        await _services.DisposeAsync();
    }

    [Fact]
    public async Task Shows_the_signing_state()
    {
        var project = await ProjectAsync();

        var state = await _http.GetFromJsonAsync<JsonElement>($"/api/projects/{project}/signing");
        // A fresh project has no signers and no request, and is unlocked.
        Assert.Equal(0, state.GetProperty("signers").GetArrayLength());
        Assert.Equal(JsonValueKind.Null, state.GetProperty("request").ValueKind);
        Assert.False(state.GetProperty("locked").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync($"/api/projects/{Guid.NewGuid()}/signing")).StatusCode);
    }

    [Fact]
    public async Task Adds_changes_and_removes_signers()
    {
        var project = await ProjectAsync();
        var amal = await SignerAsync(project, "Amal Saleh", "amal@example.com");
        var omar = await SignerAsync(project, "Omar", "omar@example.com");

        // A patch with only a name changes the name.
        var changed = await _http.PatchAsJsonAsync($"/api/projects/{project}/signing/signers/{omar}", new { name = "Omar Hadi" });
        Assert.Equal("Omar Hadi", (await changed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await _http.DeleteAsync($"/api/projects/{project}/signing/signers/{amal}")).StatusCode);

        var state = await _http.GetFromJsonAsync<JsonElement>($"/api/projects/{project}/signing");
        Assert.Equal(["Omar Hadi"], state.GetProperty("signers").EnumerateArray().Select(s => s.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task Sends_the_open_version_for_signature()
    {
        var (project, signer) = await SentAsync();

        var state = await _http.GetFromJsonAsync<JsonElement>($"/api/projects/{project}/signing");
        // Sending locks the project and records a sent request holding the one signer's id.
        Assert.True(state.GetProperty("locked").GetBoolean());
        var request = state.GetProperty("request");
        Assert.Equal("sent", request.GetProperty("status").GetString());
        Assert.Equal([signer], request.GetProperty("signers").EnumerateArray().Select(s => s.GetProperty("id").GetString()));
    }

    [Fact]
    public async Task Refresh_writes_the_signatures_into_the_open_version()
    {
        var (project, _) = await SentAsync();
        var before = await VersionAsync(project);

        // The refresh completes the request and writes the signature. The version's revision rises
        // by exactly one, its SFDT gains a PNG image and a signed-by line, and no field name with
        // the signature prefix is left.
        var state = await PostAsync($"/api/projects/{project}/signing/refresh");
        Assert.Equal("completed", state.GetProperty("request").GetProperty("status").GetString());
        var after = await VersionAsync(project);
        Assert.Equal(before.GetProperty("revision").GetInt32() + 1, after.GetProperty("revision").GetInt32());
        var sfdt = after.GetProperty("sfdt").GetString()!;
        Assert.Contains("data:image/png;base64,", sfdt);
        Assert.Contains("Signed by Amal Saleh", sfdt);
        Assert.DoesNotContain(SignatureFields.Prefix, sfdt);
    }

    [Fact]
    public async Task Voids_a_sent_request()
    {
        var (project, signer) = await SentAsync();

        var state = await PostAsync($"/api/projects/{project}/signing/void");
        Assert.Equal("voided", state.GetProperty("request").GetProperty("status").GetString());
        // Voiding unlocks the project.
        Assert.False(state.GetProperty("locked").GetBoolean());
        // Unlocked again: the signer can be changed.
        var changed = await _http.PatchAsJsonAsync($"/api/projects/{project}/signing/signers/{signer}", new { name = "Amal S." });
        Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
    }

    [Fact]
    public async Task Links_the_signed_pdf()
    {
        var (project, _) = await SentAsync();
        await PostAsync($"/api/projects/{project}/signing/refresh");

        var link = await _http.GetFromJsonAsync<JsonElement>($"/api/projects/{project}/signing/signed-pdf");
        using var download = new HttpClient();
        // Fetched with a plain HttpClient, because the test client reaches only the in-memory
        // engine; the link must be reachable over the network.
        var pdf = await download.GetByteArrayAsync(link.GetProperty("url").GetString());
        // The first four bytes must be the PDF header.
        Assert.Equal("%PDF"u8.ToArray(), pdf[..4]);
    }

    [Fact]
    public async Task The_background_sync_completes_a_request_without_the_app()
    {
        var (project, _) = await SentAsync();

        // A single pass is expected to report one, for the single sent request, and leave it
        // completed with the signature in the version.
        Assert.Equal(1, await SigningSync.RunOnceAsync(_engine.Services.GetRequiredService<IServiceScopeFactory>(), default));
        var state = await _http.GetFromJsonAsync<JsonElement>($"/api/projects/{project}/signing");
        Assert.Equal("completed", state.GetProperty("request").GetProperty("status").GetString());
        Assert.Contains("Signed by Amal Saleh", (await VersionAsync(project)).GetProperty("sfdt").GetString());
    }

    [Fact]
    public async Task Refuses_to_send_what_cannot_be_signed()
    {
        var project = await ProjectAsync();
        var amal = await SignerAsync(project, "Amal Saleh", "amal@example.com");

        // A document with no field.
        Assert.Equal(HttpStatusCode.BadRequest, (await _http.PostAsync($"/api/projects/{project}/signing/send", null)).StatusCode);
        // A field for someone who is not a signer.
        await DocumentAsync(project, amal, "sgone");
        Assert.Equal(HttpStatusCode.BadRequest, (await _http.PostAsync($"/api/projects/{project}/signing/send", null)).StatusCode);
        // A signer whose field is in the document stays.
        Assert.Equal(HttpStatusCode.Conflict, (await _http.DeleteAsync($"/api/projects/{project}/signing/signers/{amal}")).StatusCode);
        // No account session: only a `jrs_` key signs in.
        await DocumentAsync(project, amal);
        // Stores an assistant key without the signing-key prefix. The send is then refused as
        // unauthorized, and no request is recorded.
        await _http.PutAsJsonAsync("/api/admin/assistant-key", new { apiKey = "sk-not-an-account" });
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.PostAsync($"/api/projects/{project}/signing/send", null)).StatusCode);

        var state = await _http.GetFromJsonAsync<JsonElement>($"/api/projects/{project}/signing");
        Assert.Equal(JsonValueKind.Null, state.GetProperty("request").ValueKind);
    }

    [Fact]
    public async Task Once_sent_the_signers_stay_and_the_signature_is_written_once()
    {
        var (project, signer) = await SentAsync();

        // Once sent, renaming or removing the signer and sending again are all conflicts.
        Assert.Equal(HttpStatusCode.Conflict, (await _http.PatchAsJsonAsync($"/api/projects/{project}/signing/signers/{signer}", new { name = "Other" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await _http.DeleteAsync($"/api/projects/{project}/signing/signers/{signer}")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await _http.PostAsync($"/api/projects/{project}/signing/send", null)).StatusCode);

        await PostAsync($"/api/projects/{project}/signing/refresh");
        var signed = await VersionAsync(project);
        // Refreshing and syncing again find the signature already in: nothing is written twice.
        await PostAsync($"/api/projects/{project}/signing/refresh");
        await SigningSync.RunOnceAsync(_engine.Services.GetRequiredService<IServiceScopeFactory>(), default);
        var again = await VersionAsync(project);
        // The revision stays the same, and the signed-by line appears exactly once.
        Assert.Equal(signed.GetProperty("revision").GetInt32(), again.GetProperty("revision").GetInt32());
        Assert.Single(Regex.Matches(again.GetProperty("sfdt").GetString()!, "Signed by Amal Saleh"));
    }

    private Task<Guid> ProjectAsync() => _http.ProjectAsync("Cement plant study");

    /// <summary>
    /// Requires 201 and returns the new signer's id as a string.
    /// </summary>
    private async Task<string> SignerAsync(Guid project, string name, string email)
    {
        var response = await _http.PostAsJsonAsync($"/api/projects/{project}/signing/signers", new { name, email });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>A project with one signer and their field in the open version, sent for signature.</summary>
    private async Task<(Guid Project, string Signer)> SentAsync()
    {
        var project = await ProjectAsync();
        var signer = await SignerAsync(project, "Amal Saleh", "amal@example.com");
        await DocumentAsync(project, signer);
        await PostAsync($"/api/projects/{project}/signing/send");
        return (project, signer);
    }

    /// <summary>
    /// Keeps, as the editor's draft of the open version, and then saves, an SFDT document with a signature
    /// field for each signer: a text form field named <c>jural_sig_{signer}_{field}</c>.
    /// </summary>
    private async Task DocumentAsync(Guid project, params string[] signers)
    {
        JsonObject Text(string text) => new() { ["text"] = text };
        var blocks = new JsonArray(new JsonObject { ["inlines"] = new JsonArray(Text("Agreed and signed:")) });
        // One paragraph per signer, after the opening line. Field names follow position, so the
        // first signer's field is f1 and the second's f2.
        foreach (var (signer, i) in signers.Select((s, i) => (s, i)))
            blocks.Add(new JsonObject
            {
                ["inlines"] = new JsonArray(
                    new JsonObject
                    {
                        ["fieldType"] = 0,
                        ["formFieldData"] = new JsonObject
                        {
                            ["name"] = SignatureFields.Name(signer, $"f{i + 1}"),
                            ["textInput"] = new JsonObject { ["type"] = "Text", ["defaultText"] = "" },
                        },
                    },
                    Text("FORMTEXT"), new JsonObject { ["fieldType"] = 2 }, Text("Sign here"), new JsonObject { ["fieldType"] = 1 }),
            });
        var sfdt = new JsonObject { ["sections"] = new JsonArray(new JsonObject { ["blocks"] = blocks }) }.ToJsonString();

        // Reads the open version for its id and current revision.
        var version = await VersionAsync(project);
        var path = $"/api/projects/{project}/versions/{version.GetProperty("id")}";
        var revision = version.GetProperty("revision").GetInt32();
        // The draft is put at the current revision. The save names the next revision, the one the
        // draft leaves the version at.
        Assert.Equal(HttpStatusCode.OK, (await _http.PutAsJsonAsync($"{path}/draft", new { sfdt, revision })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _http.PostAsJsonAsync($"{path}/save", new { sfdt, text = "Agreed and signed:", revision = revision + 1 })).StatusCode);
    }

    /// <summary>The project's open version, as the editor is offered it.</summary>
    private async Task<JsonElement> VersionAsync(Guid project) =>
        (await _http.GetFromJsonAsync<JsonElement>($"/api/projects/{project}/document")).GetProperty("version");

    private async Task<JsonElement> PostAsync(string path)
    {
        var response = await _http.PostAsync(path, null);
        // On failure the assertion message shows the path, the status code and the response body.
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
