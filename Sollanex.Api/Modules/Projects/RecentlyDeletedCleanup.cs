/*
 * A background loop that removes soft-deleted projects once they pass the retention period, unless
 * Engine:RunMaintenance is false. Each pass opens its own DI scope for the context and StudyPurge,
 * and the loop then waits an hour. A failed pass is logged and the next one still runs.
 * RunOnceAsync is public and static, so a single pass can also be run outside the loop, and it
 * returns how many projects were purged.
 */
using Microsoft.EntityFrameworkCore;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Projects;

/// <summary>
/// Every hour, permanently removes the studies that have been in Recently Deleted for longer
/// than the retention period, through <see cref="StudyPurge"/>.
/// </summary>
public sealed class RecentlyDeletedCleanup(
    IServiceScopeFactory scopes,
    IConfiguration config,
    TimeProvider clock,
    ILogger<RecentlyDeletedCleanup> log) : BackgroundService
{
    /// <summary>
    /// The hour is counted from the end of each pass.
    /// </summary>
    private static readonly TimeSpan Every = TimeSpan.FromHours(1);

    // Maintenance can be switched off in configuration.
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A missing key reads as true.
        if (!config.GetValue("Engine:RunMaintenance", true))
        {
            return;
        }

        // The first pass runs at startup, before any wait.
        while (!stoppingToken.IsCancellationRequested)
        {
            // Cancellation is not caught, so shutdown ends the loop.
            try
            {
                await RunOnceAsync(scopes, clock, stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogError(ex, "Cleaning up Recently Deleted failed; it will run again in an hour");
            }

            // Passing the TimeProvider lets a test clock drive the wait.
            await Task.Delay(Every, clock, stoppingToken);
        }
    }

    public static async Task<int> RunOnceAsync(IServiceScopeFactory scopes, TimeProvider clock, CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<SollanexDbContext>();

        // The comparison is strict, so a project deleted exactly at the cutoff waits for the next
        // pass.
        var cutoff = clock.GetUtcNow() - StudyRetention.RecentlyDeletedFor;
        // IgnoreQueryFilters lifts the context's global filters so that deleted rows can match.
        var ids = await db.Projects
            .IgnoreQueryFilters()
            .Where(p => p.DeletedAt != null && p.DeletedAt < cutoff)
            .Select(p => p.Id)
            .ToListAsync(ct);

        // PurgeAsync checks DeletedAt again and returns 0 for an empty list.
        return await scope.ServiceProvider.GetRequiredService<StudyPurge>()
            .PurgeAsync(ids, "Sollanex (30-day clean-up)", ct);
    }
}
