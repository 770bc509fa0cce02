using System.Net;
using Microsoft.Data.Sqlite;

namespace Sollanex.Tests;

public sealed class EngineTests
{
    [Fact]
    public async Task Starts_on_a_fresh_data_folder_migrated_and_healthy()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/health/live")).StatusCode);
        Assert.Equal("Healthy", await http.GetStringAsync("/health/ready"));

        await using var db = new SqliteConnection($"Data Source={Path.Combine(engine.DataPath, "sollanex.db")}");
        await db.OpenAsync();
        var command = db.CreateCommand();
        command.CommandText = "SELECT migration_id FROM __EFMigrationsHistory ORDER BY migration_id DESC LIMIT 1";
        Assert.EndsWith("_DocumentChat", (string)(await command.ExecuteScalarAsync())!);
    }

    [Fact]
    public async Task The_engine_key_refuses_a_wrong_or_missing_key()
    {
        using var engine = new Engine(("Engine:Key", "s3cret"));
        var http = engine.CreateClient();

        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/health/live")).StatusCode);
        http.DefaultRequestHeaders.Add("X-Sollanex-Engine-Key", "wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/projects")).StatusCode);
        http.DefaultRequestHeaders.Remove("X-Sollanex-Engine-Key");
        http.DefaultRequestHeaders.Add("X-Sollanex-Engine-Key", "s3cret");
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/projects")).StatusCode);
    }

    [Fact]
    public async Task Serves_its_openapi_document_in_development()
    {
        using var engine = new Engine();
        var document = await engine.CreateClient().GetStringAsync("/openapi/v1.json");
        Assert.Contains("/api/projects/{projectId}/versions", document);
    }
}
