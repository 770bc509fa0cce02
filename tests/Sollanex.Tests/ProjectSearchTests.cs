/*
 * Tests ProjectSearch directly against a SQLite file that the migrations build from empty, without
 * the web host. AddAsync and ChangeAsync each write through a fresh scope and DbContext, so every
 * search reads saved rows rather than tracked entities. A test clock moves forward one minute per
 * added project, and this fixes the newest-first order that an empty query returns.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sollanex.Core;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;
using Sollanex.Core.Search;

namespace Sollanex.Tests;

/// <summary>Project search over a database that the migrations created from an empty file.</summary>
public sealed class ProjectSearchTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so each test gets its own folder and
    /// database.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("sollanex-search-").FullName;
    private ServiceProvider _services = null!;
    /// <summary>
    /// AddAsync steps this before each use, so the first project is stamped 9:01, the second 9:02,
    /// and so on.
    /// </summary>
    private DateTimeOffset _clock = new(2026, 10, 1, 9, 0, 0, TimeSpan.Zero);

    public async Task InitializeAsync()
    {
        _services = new ServiceCollection()
            .AddSollanexData($"Data Source={Path.Combine(_folder, "sollanex.db")}")
            .BuildServiceProvider();
        await using var scope = _services.CreateAsyncScope();
        // Applies every migration to the empty file, including whatever the search relies on.
        await scope.ServiceProvider.GetRequiredService<SollanexDbContext>().Database.MigrateAsync();
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        // Releases pooled connections so the database file can be deleted with its folder.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Finds_projects_by_name_client_and_document_text_ranked_with_snippets()
    {
        var byName = await AddAsync("Riyadh cement plant", "Yamama Holding", "Kiln capacity and clinker output.");
        var byBody = await AddAsync("Dates packing line", "Qassim Farms", "A survey of cement demand in the region.");
        await AddAsync("Water desalination", "Coastal Utilities", "Membranes and intake.");

        // The name match ranks above the match found only in the document text, and both count in
        // Total. The second hit's snippet wraps the matched word in the highlight markers.
        var cement = await SearchAsync("cement");
        Assert.Equal([byName, byBody], cement.Items.Select(h => h.Id));
        Assert.Equal(2, cement.Total);
        Assert.Contains($"{ProjectSearch.HighlightStart}cement{ProjectSearch.HighlightEnd}", cement.Items[1].Snippet);
        Assert.NotNull(cement.Items[0].Rank);

        // A lower-case query finds a project through its client alone.
        Assert.Equal([byBody], (await SearchAsync("qassim")).Items.Select(h => h.Id));
        // A misspelt name is found through name similarity, not the full-text index.
        Assert.Equal([byName], (await SearchAsync("riyad cemant plant")).Items.Select(h => h.Id));
    }

    [Fact]
    public async Task Search_rules()
    {
        var older = await AddAsync("Feasibility of a bakery", "Client A", "");
        var newer = await AddAsync("Hotel study", "Client B", "");

        // No words: the newest first, every project counted, no scores.
        var recent = await SearchAsync("  ");
        Assert.Equal([newer, older], recent.Items.Select(h => h.Id));
        Assert.Equal(2, recent.Total);
        Assert.All(recent.Items, h => Assert.Null(h.Rank));

        // Alef forms, taa marbuta and harakat fold on both sides.
        var arabic = await AddAsync("دراسة أسواق", "شركة", "تحليل الأسواق المحليّة");
        // The stored name has a hamza on its alef and the stored text a shadda, while the queries
        // have neither. The search must fold both sides to match.
        Assert.Equal([arabic], (await SearchAsync("اسواق")).Items.Select(h => h.Id));
        Assert.Equal([arabic], (await SearchAsync("المحلية")).Items.Select(h => h.Id));

        // A soft-deleted project is left out.
        await ChangeAsync(arabic, p => p.DeletedAt = _clock);
        Assert.Empty((await SearchAsync("اسواق")).Items);

        // A rename is re-indexed: found under the new name, not the old.
        await ChangeAsync(older, p => p.Name = "Pastry kitchen");
        Assert.Equal([older], (await SearchAsync("pastry")).Items.Select(h => h.Id));
        Assert.Empty((await SearchAsync("bakery")).Items);
    }

    private async Task<Guid> AddAsync(string name, string client, string text)
    {
        _clock = _clock.AddMinutes(1);
        var project = new Project { Name = name, Client = client, SearchText = text, CreatedAt = _clock, UpdatedAt = _clock };
        await using var scope = _services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<SollanexDbContext>();
        db.Projects.Add(project);
        await db.SaveChangesAsync();
        return project.Id;
    }

    private async Task ChangeAsync(Guid id, Action<Project> change)
    {
        await using var scope = _services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<SollanexDbContext>();
        change(await db.Projects.SingleAsync(p => p.Id == id));
        await db.SaveChangesAsync();
    }

    private async Task<ProjectSearchResult> SearchAsync(string query)
    {
        await using var scope = _services.CreateAsyncScope();
        // A limit of 20 is above every project count in these tests, so Items holds every hit
        // Total counts.
        return await scope.ServiceProvider.GetRequiredService<ProjectSearch>().SearchAsync(query, 20, CancellationToken.None);
    }
}
