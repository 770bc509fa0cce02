using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Modules.Brief;
using Sollanex.Api.Modules.Mcp;
using Sollanex.Api.Modules.Templates;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

public sealed partial class AssistantRunner
{
    /// <summary>
    /// Longest StopAsync waits before returning with the pass still running.
    /// </summary>
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Rounds of questions a pass asks at most, the first included; the research after the last
    /// is told to write with what it has.
    /// </summary>
    private const int MaxRounds = 3;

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

    // runs a pass on from where it stands until it waits on the writer, is
    // written or fails; a pass already running here is left to that run
    private async Task RunAsync(Guid assistId, CancellationToken stoppingToken)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var run = new Run(cancel, new(TaskCreationOptions.RunContinuationsAsynchronously));
        // WriteWholeAsync relies on this: a heading's pass running already is waited on, not run twice.
        if (!_running.TryAdd(assistId, run)) return;
        var ct = cancel.Token;
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<SollanexDbContext>();
            try
            {
                await PassAsync(db, scope.ServiceProvider, assistId, ct);
            }
            catch (Exception e)
            {
                // What the interrupted step left half done is dropped.
                db.ChangeTracker.Clear();
                // A stopped pass is stepped back by Stop, and one cut off by shutdown starts again at
                // boot; anything else fails it, with the reason shown.
                if (!ct.IsCancellationRequested
                    && await db.SectionAssists.FindAsync([assistId], CancellationToken.None) is { } failed)
                {
                    if (e is not OpenAiException)
                        log.LogError(e, "The assistant's pass on {Assist} failed", assistId);
                    failed.Status = AssistStatus.Failed;
                    failed.Error = e is OpenAiException ? e.Message
                        : "The assistant ran into a problem. Start it again.";
                }
            }
            // Found afresh: WriteWholeAsync and the failure above read the pass again.
            if (await db.SectionAssists.FindAsync([assistId], CancellationToken.None) is { } ended)
            {
                ended.Working = null;
                ended.UpdatedAt = clock.GetUtcNow();
            }
            await db.SaveChangesAsync(CancellationToken.None);
        }
        finally
        {
            _running.TryRemove(assistId, out _);
            Changed(assistId);
            run.Ended.TrySetResult();
        }
    }

    // the pass itself, one phase after another, each saved as it ends so a
    // stop or a restart finds the pass where it got to
    private async Task PassAsync(SollanexDbContext db, IServiceProvider services,
        Guid assistId, CancellationToken ct)
    {
        var assist = await db.SectionAssists
            .Include(a => a.Messages).Include(a => a.Versions)
            .FirstOrDefaultAsync(a => a.Id == assistId, ct);
        // Gone, or queued twice and already past the running states: nothing to do.
        if (assist?.Status is not (AssistStatus.Planning or AssistStatus.Thinking
                or AssistStatus.Writing or AssistStatus.Editing)) return;
        var phases = services.GetRequiredService<AssistantPhases>();
        var study = await StudyContext.LoadAsync(db, services.GetRequiredService<TemplateLibrary>(),
                assist.ProjectId, assist.HeadingId, ct, assist.Whole)
            ?? throw new OpenAiException("This subheading is no longer in the document's template.");

        // Each step finished goes into the activity, and what runs now is shown as working.
        async Task Report(string? done, string? working)
        {
            if (done is not null) assist.Activity.Add(done);
            assist.Working = working;
            assist.UpdatedAt = clock.GetUtcNow();
            await db.SaveChangesAsync(ct);
            Changed(assist.Id);
        }

        async Task MoveAsync(AssistStatus to)
        {
            assist.Status = to;
            assist.UpdatedAt = clock.GetUtcNow();
            await db.SaveChangesAsync(ct);
            Changed(assist.Id);
        }

        if (assist.Whole && assist.Status != AssistStatus.Editing)
        {
            // A group planned from usual sub-headings gets its own headings first.
            if (study.Heading is { Planned: true, Children.Count: 0 })
                study = await PlanAsync(db, services, study, Report, ct);
            // It reads the pass again and leaves it in its end state, saved by RunAsync.
            await WriteWholeAsync(db, study, assist, ct);
            return;
        }

        var tools = await AssistantTools.CreateAsync(study,
            services.GetRequiredService<McpServers>(),
            services.GetRequiredService<BriefFiles>(), scopes, clock,
            config.GetValue("Assistant:WebSearch", true), log, ct);
        if (assist.Whole)
        {
            await ReplyToGroupAsync(db, study, study.Group!, assist, tools, phases, Report, ct);
            await MoveAsync(AssistStatus.Written);
            return;
        }

        // What the project makes, read once and kept on the project; with the answers once given.
        async Task ProfileAsync(string? rounds) =>
            (await db.Projects.FirstAsync(p => p.Id == study.Project.Id, ct)).Profile =
                study.KeepProfile(await phases.ProfileAsync(study, tools, rounds, Report, ct));

        var ask = study.Source is not { Ask: false };
        while (true)
        {
            switch (assist.Status)
            {
                case AssistStatus.Planning:
                    if (study.Profile.Count == 0) await ProfileAsync(null);
                    if (!ask)
                    {
                        // Nothing is asked: the research steps run, then the research.
                        assist.StepResults = Keep("[]", await phases.EvidenceAsync(study, tools, Report, ct));
                        assist.Rounds = "[]";
                        await MoveAsync(AssistStatus.Thinking);
                        break;
                    }
                    var understood = await phases.UnderstandAsync(study, tools, Report, ct);
                    assist.StepResults = Keep("[]", understood.Steps);
                    // With no questions to ask, the research goes on at once.
                    var none = understood.Questions == "[]";
                    assist.Rounds = none ? "[]" : new JsonArray(Round(understood.Questions)).ToJsonString();
                    await MoveAsync(none ? AssistStatus.Thinking : AssistStatus.Answering);
                    break;
                case AssistStatus.Thinking:
                    // A profile that was a guess held the research steps back until the answers,
                    // which say what the products are.
                    if (assist.Research is null && ask && !study.Profile.All(p => p.Confident))
                    {
                        await ProfileAsync(assist.Rounds);
                        assist.StepResults = Keep(assist.StepResults ?? "[]",
                            await phases.EvidenceAsync(study, tools, Report, ct));
                    }
                    var rounds = JsonNode.Parse(assist.Rounds ?? "[]")!.AsArray();
                    var round = await phases.ResearchAsync(study, tools, assist.Rounds ?? "[]",
                        assist.StepResults, assist.Research, ask && rounds.Count < MaxRounds, Report, ct);
                    assist.Research = round.Research;
                    await StudyFacts.KeepAsync(db, study, round.Facts, clock.GetUtcNow(), ct);
                    // Follow-up questions go back to the writer before anything is written.
                    if (round.FollowUps is not null)
                    {
                        rounds.Add(Round(round.FollowUps));
                        assist.Rounds = rounds.ToJsonString();
                    }
                    await MoveAsync(round.FollowUps is null ? AssistStatus.Writing : AssistStatus.Answering);
                    break;
                case AssistStatus.Writing:
                    assist.Draft = await phases.DraftAsync(study, tools, assist.Rounds ?? "[]",
                        assist.Research, Report, ct);
                    await KeepFirstDraftAsync(db, study, assist, ct);
                    await MoveAsync(AssistStatus.Drafted);
                    break;
                case AssistStatus.Editing:
                    // A change is a new draft, waiting on the writer to put it into the document.
                    await MoveAsync(await ReplyToSectionAsync(db, study, assist, tools, phases, Report, ct)
                        ? AssistStatus.Drafted : AssistStatus.Written);
                    break;
                default:
                    // Waiting on the writer, or finished.
                    return;
            }
        }
    }

    // a pass in progress: how to stop it, and when it has ended
    private sealed record Run(CancellationTokenSource Cancel,
        TaskCompletionSource Ended);
}
