/*
 * Starts the engine through Engine and checks its host-level behaviour. The tests cover migration
 * on a fresh folder, the engine key header, the OpenAPI document, stopping when a watched parent
 * process ends, and how a production start treats the data folder's generation marker before
 * migrating. Each test creates, and disposes, its own engine and data folder.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Sollanex.Core;
using Sollanex.Core.Data;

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

        // Opens the engine's database file directly, beside the running host, to read the
        // migration history. The newest applied migration id must end with the name asserted
        // below, so adding a migration means updating that assertion.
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

        // Even the liveness check needs the key: without the header it is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/health/live")).StatusCode);
        http.DefaultRequestHeaders.Add("X-Sollanex-Engine-Key", "wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/projects")).StatusCode);
        // The wrong value is removed first, because Add appends a second value to the header
        // rather than replacing the first.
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

    [Fact]
    public async Task Stops_when_the_parent_process_ends()
    {
        // The parent is a real "sleep" process, so this test needs that command on the path. Its
        // id is handed to the engine as the process to watch.
        using var parent = Process.Start("sleep", "60");
        using var engine = new Engine(("Engine:ParentPid", parent.Id.ToString()));
        engine.CreateClient();
        var stopping = engine.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
        Assert.False(stopping.IsCancellationRequested);

        parent.Kill();
        // Waits up to ten seconds and ends early once stopping fires. The ContinueWith swallows
        // the cancellation, so only the assertion below decides the outcome.
        await Task.Delay(TimeSpan.FromSeconds(10), stopping).ContinueWith(_ => { });
        Assert.True(stopping.IsCancellationRequested);
    }

    [Fact]
    public async Task In_production_an_older_data_generation_is_cleared_and_a_database_is_backed_up_before_migrating()
    {
        // A database of a newer generation with one migration still to run is copied aside first,
        // and its marker is kept.
        using (var current = new Engine(("environment", "Production")))
        {
            // Migrates the database in the engine's folder up to one named migration, leaving the
            // later ones pending. This runs before CreateClient starts the host, so the engine
            // finds a partly migrated database on its first start.
            await using (var services = new ServiceCollection()
                .AddSollanexData($"Data Source={Path.Combine(current.DataPath, "sollanex.db")}").BuildServiceProvider())
            {
                await services.CreateScope().ServiceProvider.GetRequiredService<SollanexDbContext>()
                    .GetService<IMigrator>().MigrateAsync("20261004192656_WholeHeadings");
            }
            // Releases the file from this provider's pooled connections, so the engine can copy
            // and migrate it.
            SqliteConnection.ClearAllPools();
            // With a marker present the data is kept. The start is expected to copy the database
            // into backups before migrating and to leave the marker as written.
            File.WriteAllText(Path.Combine(current.DataPath, "data-generation"), "3");

            Assert.Equal("Healthy", await current.CreateClient().GetStringAsync("/health/ready"));
            Assert.Single(Directory.GetFiles(Path.Combine(current.DataPath, "backups"), "sollanex-*.db"));
            Assert.Equal("3", File.ReadAllText(Path.Combine(current.DataPath, "data-generation")));
        }

        // Without the marker the folder is of the first generation: its data goes before the start.
        using var older = new Engine(("environment", "Production"));
        // A storage folder and a file that is not a real database, with no marker beside them.
        // Both must be gone after the start, and the marker must then read "2".
        Directory.CreateDirectory(Path.Combine(older.DataPath, "storage", "briefs"));
        File.WriteAllText(Path.Combine(older.DataPath, "sollanex.db"), "an old database");

        Assert.Equal("Healthy", await older.CreateClient().GetStringAsync("/health/ready"));
        Assert.False(Directory.Exists(Path.Combine(older.DataPath, "storage")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(older.DataPath, "data-generation")));
    }
}
