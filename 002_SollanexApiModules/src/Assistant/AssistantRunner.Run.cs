using Microsoft.EntityFrameworkCore;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

public sealed partial class AssistantRunner
{
    /// <summary>
    /// Longest StopAsync waits before returning with the pass still running.
    /// </summary>
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(10);

    // cancels a running pass and waits a while for it to end
    public async Task StopAsync(Guid assistId)
    {
        // A pass not running in this process is left alone.
        if (!_running.TryGetValue(assistId, out var run)) return;
        await run.Cancel.CancelAsync();
        try
        {
            // Only a warning on timeout; the pass may still end later.
            await run.Ended.Task.WaitAsync(StopWait);
        }
        catch (TimeoutException)
        {
            log.LogWarning("The assistant's pass on {Assist} didn't end within {Wait} of being stopped",
                assistId, StopWait);
        }
    }

    // the state a pass in this state started from
    public static AssistStatus? Before(AssistStatus pass) => pass switch
    {
        AssistStatus.Thinking or AssistStatus.Writing => AssistStatus.Answering,
        AssistStatus.Editing => AssistStatus.Written,
        _ => null,
    };

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With maintenance off, neither restarts nor the queue run in this process.
        if (!config.GetValue("Engine:RunMaintenance", true)) return;
        // passes that ended with the process are started again
        await using (var scope = scopes.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SollanexDbContext>();
            // Answering, Written, Drafted and Failed wait on the writer or are finished, so
            // they are not restarted.
            foreach (var id in await db.SectionAssists
                .Where(a => a.Status == AssistStatus.Planning
                         || a.Status == AssistStatus.Thinking
                         || a.Status == AssistStatus.Writing
                         || a.Status == AssistStatus.Editing)
                .Select(a => a.Id)
                .ToListAsync(stoppingToken))
                Enqueue(id);
        }
        // Each pass runs on its own task, so a long pass never holds up the queue.
        await foreach (var id in _queue.Reader.ReadAllAsync(stoppingToken))
            _ = Task.Run(() => RunAsync(id, stoppingToken), stoppingToken);
    }

    // a pass in progress: how to stop it, and when it has ended
    private sealed record Run(CancellationTokenSource Cancel,
        TaskCompletionSource Ended);
}
