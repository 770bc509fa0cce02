using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Sollanex.Api.Modules.Brief;
using Sollanex.Api.Modules.Mcp;
using Sollanex.Api.Modules.Templates;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

// The assistant's passes run in the background and go on while the writer
// is away or gone. Started again at boot for passes that ended with the
// process.
public sealed partial class AssistantRunner : BackgroundService
{
    /// <summary>
    /// Name recorded as author on the assistant's own messages and versions.
    /// </summary>
    public const string AssistantAuthor = "Sollanex Assistant";
    /// <summary>
    /// Longest version note kept; a longer one is cut here and ends in an ellipsis.
    /// </summary>
    private const int MaxNote = 160;

    private readonly IServiceScopeFactory scopes;
    private readonly IConfiguration config;
    private readonly TimeProvider clock;
    private readonly ILogger<AssistantRunner> log;

    /// <summary>
    /// Unbounded, so Enqueue's TryWrite never fails for lack of room.
    /// </summary>
    private readonly Channel<Guid> _queue =
        Channel.CreateUnbounded<Guid>();

    /// <summary>
    /// Passes now running, by id; StopAsync only acts on ids found here.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Run> _running = new();

    // broadcasts that a pass's activity grew
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource> _changes = new();

    // a heading's pass, mapped to the whole-section pass writing through it,
    // so a change to the one shows on the other too
    private readonly ConcurrentDictionary<Guid, Guid> _followers = new();

    public AssistantRunner(IServiceScopeFactory scopes,
        IConfiguration config, TimeProvider clock,
        ILogger<AssistantRunner> log)
    { this.scopes = scopes; this.config = config; this.clock = clock; this.log = log; }

    // complete when this pass's activity changes next, for any reason
    public Task NextChange(Guid assistId) =>
        _changes.GetOrAdd(assistId, static _ =>
            new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;

    private void Changed(Guid assistId)
    {
        // Removed before being completed, so the next NextChange call gets a fresh source and
        // waits for the change after this one.
        if (_changes.TryRemove(assistId, out var waiting)) waiting.TrySetResult();
        // Carries the change up to the whole-section pass following this heading, so its watchers
        // wake too.
        if (_followers.TryGetValue(assistId, out var whole)) Changed(whole);
    }

    private static bool Working(AssistStatus status) =>
        status is AssistStatus.Planning or AssistStatus.Thinking
            or AssistStatus.Writing;

    // reads the project's profile first when it has none yet, then plans the
    // headings under this subsection and returns the study re-read with them
    private async Task<StudyContext> PlanAsync(
        SollanexDbContext db, IServiceProvider services,
        StudyContext study, AssistantPhases.Progress progress,
        CancellationToken ct)
    {
        var library = services.GetRequiredService<TemplateLibrary>();
        var phases = services.GetRequiredService<AssistantPhases>();
        var subsection = study.Heading;

        // Each call builds its own tools; only limits them to one template section, null means no
        // limit.
        Task<AssistantTools> CreateToolsAsync(TemplateSection? only) =>
            AssistantTools.CreateAsync(study,
                services.GetRequiredService<McpServers>(),
                services.GetRequiredService<BriefFiles>(), scopes, clock,
                config.GetValue("Assistant:WebSearch", true), log, ct, only);

        async Task<StudyContext> ReloadAsync() =>
            await StudyContext.LoadAsync(db, library, study.Project.Id,
                subsection.Id, ct, true)
            ?? throw new OpenAiException("This subheading is no longer in the document's template.");

        // An empty profile means the project has none yet; it is read once and saved before
        // planning relies on it.
        if (study.Profile.Count == 0)
        {
            var profile = await phases.ProfileAsync(study,
                await CreateToolsAsync(null), null, progress, ct);
            (await db.Projects.FirstAsync(p => p.Id == study.Project.Id, ct))
                .Profile = study.KeepProfile(profile);
            await db.SaveChangesAsync(ct);
            // Re-read so planning sees the saved profile.
            study = await ReloadAsync();
        }
        var plan = await phases.PlanAsync(study,
            TemplateOutline.SectionAt(study.Template, subsection.Id),
            await CreateToolsAsync(AssistantPhases.PlanTools),
            progress, ct);
        var now = clock.GetUtcNow();
        // Ids nest under their parent with a 1-based position, e.g. the second heading under "3_1"
        // becomes "3_1_2" and its first child "3_1_2_1".
        void Insert(IReadOnlyList<PlannedHeading> headings, string parent)
        {
            for (var i = 0; i < headings.Count; i++)
            {
                var id = $"{parent}_{i + 1}";
                db.StudyHeadings.Add(new()
                {
                    ProjectId = study.Project.Id, HeadingId = id, ParentId = parent,
                    Position = i + 1, Title = headings[i].Title,
                    Usual = headings[i].Usual, Brief = headings[i].Brief,
                    At = now,
                });
                Insert(headings[i].Under, id);
            }
        }
        // All planned headings are added before a single save, so either the whole plan is kept or
        // none of it.
        Insert(plan, subsection.Id);
        await db.SaveChangesAsync(ct);
        // Re-read so the returned study carries the new headings.
        return await ReloadAsync();
    }

    // writes a whole section heading by heading: each heading's own pass runs
    // here in turn, followed until it stops working; a heading that is waiting
    // on the writer, revised or failed ends this pass in the matching state
    private async Task WriteWholeAsync(SollanexDbContext db, StudyContext study,
        SectionAssist assist, CancellationToken ct)
    {
        // The newest single-heading pass for a heading; whole-section passes are left out.
        Task<SectionAssist?> LatestAsync(string heading) =>
            db.SectionAssists
                .Where(a => a.ProjectId == assist.ProjectId
                         && a.HeadingId == heading && !a.Whole)
                .OrderByDescending(a => a.StartedAt)
                .FirstOrDefaultAsync(ct);

        foreach (var heading in study.Group)
        {
            var line = await LatestAsync(heading.Id);
            // Finished or already being revised headings are skipped, so restarting a whole pass
            // resumes where it stopped.
            if (line?.Status is AssistStatus.Written or AssistStatus.Editing) continue;
            // A failed heading is written again from a new pass rather than retried in place.
            if (line?.Status == AssistStatus.Failed)
            {
                db.SectionAssists.Remove(line);
                line = null;
            }
            var now = clock.GetUtcNow();
            if (line == null)
            {
                line = new SectionAssist
                {
                    ProjectId = assist.ProjectId, HeadingId = heading.Id,
                    Status = AssistStatus.Planning, StartedBy = assist.StartedBy,
                    StartedAt = now, UpdatedAt = now,
                };
                db.SectionAssists.Add(line);
            }
            assist.Part = heading.Id;
            assist.UpdatedAt = now;
            await db.SaveChangesAsync(ct);
            // Part changed, so watchers of the whole pass learn which heading it is on.
            Changed(assist.Id);
            // Set after the save so the heading's changes reach the whole pass only while it is
            // followed; the id is kept, since line is read again below.
            var followed = line.Id;
            _followers[followed] = assist.Id;
            try
            {
                while (line != null && Working(line.Status))
                {
                    // Taken before RunAsync so a change made during the run is not missed.
                    var change = NextChange(line.Id);
                    await RunAsync(line.Id, ct);
                    ct.ThrowIfCancellationRequested();
                    // Cleared so the re-read below sees the state the heading's pass saved, not
                    // tracked copies.
                    db.ChangeTracker.Clear();
                    line = await LatestAsync(heading.Id);
                    // Still working means another runner has it; wait for a change, or at most 5
                    // seconds, then look again.
                    if (line != null && Working(line.Status))
                        await Task.WhenAny(change,
                            Task.Delay(TimeSpan.FromSeconds(5), ct));
                }
            }
            finally
            {
                _followers.TryRemove(followed, out _);
            }
            // Re-read because the tracker was cleared; the messages are loaded with it.
            assist = await db.SectionAssists
                .Include(a => a.Messages)
                .FirstAsync(a => a.Id == assist.Id, ct);
            switch (line?.Status)
            {
                // The heading's pass is gone, so this whole pass ends as done.
                case null:
                    assist.Status = AssistStatus.Written;
                    assist.Part = null;
                    return;
                case AssistStatus.Answering:
                    assist.Status = AssistStatus.Answering;
                    return;
                // A drafted heading waits on the writer, so the whole pass stays in Writing and
                // stops here.
                case AssistStatus.Drafted:
                    assist.Status = AssistStatus.Writing;
                    return;
                case AssistStatus.Failed:
                    assist.Status = AssistStatus.Failed;
                    assist.Error = line!.Error;
                    return;
            }
        }
        // Reached only when every heading ended written or being edited.
        assist.Part = null;
        assist.Status = AssistStatus.Written;
        db.AssistMessages.Add(new()
        {
            AssistId = assist.Id, Role = AssistRole.Assistant,
            Text = $"I’ve written {study.HeadingLabel} into the document, heading by heading.\n\n" +
                $"Ask me here for changes anywhere in {study.Heading.Number ?? study.Heading.Title}; " +
                "to change one heading only, ask from that heading.",
            Author = AssistantAuthor, At = clock.GetUtcNow(),
        });
    }

    public void Enqueue(Guid assistId) => _queue.Writer.TryWrite(assistId);

    // the steps a research pass took, added to the ones already kept
    private static string Keep(string kept, IReadOnlyList<StepResult> added)
    {
        if (added.Count == 0) return kept;
        // A null kept list is treated as empty.
        var steps = JsonNode.Parse(kept ?? "[]")!.AsArray();
        foreach (var step in added)
            steps.Add(new JsonObject
            {
                ["title"] = step.Title, ["tool"] = step.Tool,
                ["output"] = step.Output, ["failed"] = step.Failed,
            });
        return steps.ToJsonString();
    }

    // what was found in the conversation, appended to the research notes
    private static string WithFindings(string research, string findings, DateTimeOffset at)
    {
        // Anything but a JSON object, null included, starts fresh notes with no sources.
        var notes = JsonNode.Parse(research ?? "null") as JsonObject
            ?? new JsonObject { ["notes"] = "", ["sources"] = new JsonArray() };
        // Trimmed so the first findings on empty notes don't start with blank lines.
        notes["notes"] = ($"{notes["notes"]?.GetValue<string>()}" +
            $"\n\nFound in the conversation on {at:d MMMM yyyy}:\n{findings}").Trim();
        return notes.ToJsonString();
    }

    public static void KeepVersion(SollanexDbContext db, SectionAssist assist,
        JsonArray blocks, string note, string by, DateTimeOffset at) =>
        db.AssistVersions.Add(new()
        {
            AssistId = assist.Id,
            Number = assist.Versions.Count == 0 ? 1 : assist.Versions.Max(v => v.Number) + 1,
            Blocks = blocks.ToJsonString(),
            Note = note.Length <= MaxNote ? note
                : note[..MaxNote].TrimEnd() + "…",
            By = by, At = at,
        });

    // keeps what the pass wrote as the section's first version, its sources
    // cited first
    private async Task KeepFirstDraftAsync(SollanexDbContext db, StudyContext study,
        SectionAssist assist, CancellationToken ct)
    {
        // Only a section made from instructions keeps a first draft here.
        if (SectionDraft.ShapeOf(study.Source) !=
                DraftShape.Blocks) return;
        var kept = SectionDraft.Parse(assist.Draft);
        var blocks = kept["blocks"]?.AsArray() ?? [];
        await new StudySources(db, study, clock.GetUtcNow())
            .CiteAsync(blocks, kept["sources"]?.AsArray(), ct);
        assist.Draft = kept.ToJsonString();
        // A copy is kept, since blocks stays inside the draft just saved.
        KeepVersion(db, assist, blocks.DeepClone().AsArray(),
            "First draft", AssistantAuthor, clock.GetUtcNow());
    }

}
