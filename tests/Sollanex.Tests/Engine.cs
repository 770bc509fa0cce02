/*
 * Builds an in-process test host of the engine. Each instance gets its own temporary data folder
 * and points the template and MCP paths into the repository. The caller's settings are applied
 * last, so they can override any of those. Disposing it stops the host, releases SQLite's pooled
 * connections and deletes the folder.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;

namespace Sollanex.Tests;

/// <summary>
/// The engine as Program.cs joins it, on a fresh data folder, with the built-in template and the
/// MCP stand-in; <paramref name="settings"/> add to or override that.
/// </summary>
public sealed class Engine(params (string Key, string? Value)[] settings) : WebApplicationFactory<EngineEntryPoint>
{
    public static readonly string Repository = FindRepository();

    public string DataPath { get; } = Directory.CreateTempSubdirectory("sollanex-engine-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Sollanex:DataPath", DataPath);
        builder.UseSetting("Templates:Path", Path.Combine(Repository, "Sollanex.Api", "templates"));
        builder.UseSetting("Mcp:Path", Path.Combine(Repository, "stubs", "mcp"));
        // These are applied after the defaults, so a key given twice ends with the caller's value.
        foreach (var (key, value) in settings)
            builder.UseSetting(key, value);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Pooled connections keep the database file open, so they are cleared before the delete.
        // An IOException from a file still held is swallowed, so disposal never fails a test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(DataPath, recursive: true); } catch (IOException) { }
    }

    private static string FindRepository()
    {
        // Walks up from the test binaries' folder until it reaches one that holds the solution
        // file. It throws once it passes the root without finding it.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "Sollanex.slnx")))
            folder = folder.Parent ?? throw new InvalidOperationException("Sollanex.slnx not found above the test binaries.");
        return folder.FullName;
    }
}
