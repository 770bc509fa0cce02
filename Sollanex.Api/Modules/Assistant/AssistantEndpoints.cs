using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Infrastructure;
using Sollanex.Api.Modules.Templates;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>Endpoints for the writing assistant: its setup, its work on each heading of a study, and the
/// citations it made.</summary>
public static class AssistantEndpoints
{
    // How long a request for the work waits for it to change before answering with what it has.
    private static readonly TimeSpan LongestWait = TimeSpan.FromSeconds(30);

    private static readonly AssistStatus[] Running = [AssistStatus.Thinking, AssistStatus.Planning, AssistStatus.Writing, AssistStatus.Editing];
    private const int MaxMessage = 4000;

    public static IEndpointRouteBuilder MapAssistantEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/assistant", (OpenAiResponses openAi) => TypedResults.Ok(new AssistantSetup(openAi.Configured, openAi.Model)))
            .WithTags("Assistant");

        app.MapPut("/api/admin/assistant-key", (AssistantKeyChange change, AssistantKey key) =>
        {
            if (string.IsNullOrWhiteSpace(change.ApiKey) || change.ApiKey.Length > 200)
            {
                return Results.BadRequest();
            }

            key.Value = change.ApiKey.Trim();
            return Results.NoContent();
        }).ExcludeFromDescription();

        app.MapGet("/api/projects/{projectId:guid}/assistant", Progress).WithTags("Assistant");
        app.MapGet("/api/projects/{projectId:guid}/citations", Citations).WithTags("Assistant");

        var group = app.MapGroup("/api/projects/{projectId:guid}/assistant/{headingId}").WithTags("Assistant");
        group.MapGet("/", Get);
        group.MapPost("/", Start);
        group.MapPut("/answers", Answer);
        group.MapPost("/messages", Send);
        group.MapGet("/draft", Drafted);
        group.MapPost("/written", Written);
        group.MapPost("/stop", Stop);
        group.MapDelete("/", Reset);
        return app;
    }

    private static async Task<StudyOutline> OutlineAsync(SollanexDbContext db, TemplateLibrary library, Guid projectId, CancellationToken ct)
    {
        var outline = await StudyOutlines.LoadAsync(db, library, projectId, ct);
        // An outline with no items is treated as missing, so every caller answers not found.
        return outline is { Items.Count: > 0 } ? outline : null;
    }

    /// <summary>The record of work shown against a heading: for a group the group's own record, otherwise
    /// the subsection's.</summary>
    private static async Task<SectionAssist> Shown(SollanexDbContext db, StudyOutline outline, Guid projectId, string headingId, CancellationToken ct)
    {
        // Whether the heading is a group decides which of the two records is looked up.
        var group = TemplateOutline.Group(outline.Items, headingId) is not null;
        return await Latest(db, projectId, headingId, group, ct);
    }

    private static async Task<Results<Ok<AssistView>, NoContent, NotFound>> Get(Guid projectId, string headingId, DateTimeOffset? after, SollanexDbContext db, TemplateLibrary library, AssistantRunner runner, CancellationToken ct)
    {
        var outline = await OutlineAsync(db, library, projectId, ct);
        if (outline is null)
        {
            return TypedResults.NotFound();
        }

        var view = await ViewAsync(db, outline, projectId, headingId, ct);
        // A screen waiting on a reply asks again when one is recorded rather than every second: held for up
        // to half a minute on the server while the work is running.
        if (view is not null && after is { } seen && view.UpdatedAt <= seen && Running.Contains(view.Status))
        {
            // The waiter is taken before the row is read again, so a change saved between the read
            // and the wait still wakes it instead of being missed for the full half minute.
            var change = runner.NextChange(view.Id);
            // The wait looks at the rows, so the row it was asked about has to be read afresh rather than
            // handed back out of the context.
            db.ChangeTracker.Clear();
            view = await ViewAsync(db, outline, projectId, headingId, ct);
            // A change recorded before the wait began needs no wait.
            if (view is not null && view.UpdatedAt <= seen)
            {
                try
                {
                    // A cancelled request ends with the cancellation; only a timeout is swallowed,
                    // and then the row is read once more and returned as it stands.
                    await change.WaitAsync(LongestWait, ct);
                }
                catch (TimeoutException)
                {
                    // Nothing happened: the body says that, and the browser asks again.
                }

                db.ChangeTracker.Clear();
                view = await ViewAsync(db, outline, projectId, headingId, ct);
            }
        }

        return view is null ? TypedResults.NoContent() : TypedResults.Ok(view);
    }

    /// <summary>The work shown for a heading: its own record, or for a group that has handed the work to a
    /// subsection, the group's record followed by what that subsection is doing.</summary>
    private static async Task<AssistView> ViewAsync(SollanexDbContext db, StudyOutline outline, Guid projectId, string headingId, CancellationToken ct)
    {
        var assist = await Shown(db, outline, projectId, headingId, ct);
        if (assist is null)
        {
            return null;
        }

        // A group that is written or being edited shows its own record.
        if (!assist.Whole || assist.Part is null || assist.Status is AssistStatus.Written or AssistStatus.Editing)
        {
            return ToView(assist);
        }

        var live = await Latest(db, projectId, assist.Part, false, ct);
        if (live is null)
        {
            return ToView(assist);
        }

        // The group keeps its own transcript; the subsection's rounds and activity are what the model is
        // working on now.
        return ToView(assist) with
        {
            Status = assist.Status == AssistStatus.Planning && Running.Contains(live.Status) ? live.Status : assist.Status,
            Rounds = Parse(live.Rounds),
            Activity = live.Activity,
            Working = live.Working ?? assist.Working,
            Error = assist.Error ?? live.Error,
            UpdatedAt = live.UpdatedAt > assist.UpdatedAt ? live.UpdatedAt : assist.UpdatedAt
        };
    }

    private static async Task<Results<Ok<AssistView>, NotFound, Conflict<string>, ProblemHttpResult>> Start(Guid projectId, string headingId, SollanexDbContext db, TemplateLibrary library, OpenAiResponses openAi, AssistantRunner runner, IUserContext user, TimeProvider clock, CancellationToken ct)
    {
        if (!openAi.Configured)
        {
            return TypedResults.Problem("An OpenAI API key is needed (OpenAI:ApiKey).", statusCode: StatusCodes.Status503ServiceUnavailable, title: "The assistant isn't set up.");
        }

        var outline = await OutlineAsync(db, library, projectId, ct);
        var subsection = outline?.Items is { } items ? TemplateOutline.Subsection(items, headingId) : null;
        if (outline is null || subsection is null)
        {
            return TypedResults.NotFound();
        }

        // The work belongs to the subsection the heading is written under, so it is started from there.
        if (subsection.Id != headingId)
        {
            return TypedResults.Conflict($"This heading is written as part of {subsection.Number} {subsection.Title}: start it there.");
        }

        var whole = subsection.Children.Count > 0 || subsection.Planned;
        // The records looked at are only those of the same kind: a group's own record and a
        // subsection's record for the same heading are separate rows.
        var records = await db.SectionAssists.Where(a => a.ProjectId == projectId && a.HeadingId == headingId && a.Whole == whole).ToListAsync(ct);
        if (records.Any(a => Running.Contains(a.Status)))
        {
            return TypedResults.Conflict("The assistant is already working on this subheading.");
        }
        var now = clock.GetUtcNow();
        SectionAssist assist;
        // Several records can exist for the heading; the one started most recently is reused, and
        // older ones are left in place.
        if (whole && records.MaxBy(a => a.StartedAt) is { } kept)
        {
            // A group keeps its record, and with it its conversation, when it is started again.
            assist = kept;
            assist.Status = AssistStatus.Planning;
            assist.Error = null;
            assist.UpdatedAt = now;
        }
        else
        {
            // A subsection starts from nothing: every earlier record for it is removed before the
            // new one is added.
            db.SectionAssists.RemoveRange(records);
            assist = new SectionAssist { ProjectId = projectId, HeadingId = headingId, Whole = whole, Status = AssistStatus.Planning, StartedBy = user.Name, StartedAt = now, UpdatedAt = now };
            db.SectionAssists.Add(assist);
        }

        db.Audit(user.Name, "assistant.started", projectId, (subsection.Number + " " + subsection.Title).Trim(), now);
        await db.SaveChangesAsync(ct);
        // Queued only after the save, so the runner finds the row and its id is set.
        runner.Enqueue(assist.Id);

        return TypedResults.Ok(ToView(assist));
    }

    private static async Task<Results<Ok<AssistView>, NotFound, Conflict<string>>> Answer(Guid projectId, string headingId, AnswersRequest request, SollanexDbContext db, TemplateLibrary library, AssistantRunner runner, IUserContext user, TimeProvider clock, CancellationToken ct)
    {
        var outline = await OutlineAsync(db, library, projectId, ct);
        var shown = outline is null ? null : await Shown(db, outline, projectId, headingId, ct);
        if (shown is null)
        {
            return TypedResults.NotFound();
        }

        // Under a group that has handed its work to a subsection, the questions being answered are
        // the subsection's, so the answers go onto that subsection's record.
        var assist = shown.Whole && shown.Part is { } part ? await Latest(db, projectId, part, false, ct) : shown;
        if (assist is null)
        {
            return TypedResults.NotFound();
        }

        if (assist.Status != AssistStatus.Answering)
        {
            return TypedResults.Conflict($"The assistant is {assist.Status} on this subheading, not waiting for answers.");
        }

        var rounds = JsonNode.Parse(assist.Rounds ?? "[]").AsArray();
        if (rounds.Count == 0)
        {
            return TypedResults.Conflict("There are no questions to answer.");
        }

        rounds[^1]["answers"] = JsonNode.Parse(JsonSerializer.Serialize(request.Answers));
        // An empty set of answers to a round after the first skips the follow-up questions and
        // goes straight to writing; an empty answer to the first round still counts as answering.
        var skipping = rounds.Count > 1 && request.Answers.Count == 0;
        assist.Rounds = rounds.ToJsonString();

        var (status, action) = skipping
            ? (AssistStatus.Writing, "assistant.skipped-follow-ups")
            : (AssistStatus.Thinking, "assistant.answered");

        if (assist == shown)
        {
            return await Move(db, assist, status, action, runner, user, clock, ct);
        }

        // The subsection is moved without being queued: only the group is queued below, and it
        // drives the subsection's work from its own record.
        await Move(db, assist, status, action, runner: null, user, clock, ct);
        shown.Status = AssistStatus.Planning;
        shown.UpdatedAt = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);
        runner.Enqueue(shown.Id);
        return TypedResults.Ok(await ViewAsync(db, outline, projectId, headingId, ct));
    }

    private static async Task<Results<Ok<AssistView>, NotFound, Conflict<string>, ValidationProblem>> Send(Guid projectId, string headingId, MessageRequest request, SollanexDbContext db, TemplateLibrary library, AssistantRunner runner, IUserContext user, TimeProvider clock, CancellationToken ct)
    {
        var text = request.Text?.Trim() ?? "";
        if (text.Length == 0 || text.Length > MaxMessage)
        {
            return TypedResults.ValidationProblem(new Dictionary<string, string[]> { ["text"] = [$"Write a message of up to {MaxMessage} characters."] });
        }

        var outline = await OutlineAsync(db, library, projectId, ct);
        if (outline is null)
        {
            return TypedResults.NotFound();
        }

        var now = clock.GetUtcNow();

        // Under a group, what is being discussed is the whole group: the message goes to the group's own
        // record.
        if (TemplateOutline.Group(outline.Items, headingId) is { } heading)
        {
            var group = await Latest(db, projectId, headingId, true, ct);
            if (group is not null && group.Status != AssistStatus.Written)
            {
                return TypedResults.Conflict($"The assistant is {group.Status} on this subheading.");
            }

            // Under a group the screen holds each section's blocks: each written section under it is taken
            // as it now stands, and with none written there is nothing to talk about.
            var sections = request.Sections ?? [];
            var parts = TemplateOutline.Parts(heading).ToList();
            var taken = 0;
            // Sections sent for headings outside this group are ignored, as are sections whose
            // latest record isn't written.
            foreach (var section in sections.Where(s => parts.Any(part => part.Id == s.HeadingId)))
            {
                var written = await Latest(db, projectId, section.HeadingId, false, ct);
                if (written is { Status: AssistStatus.Written })
                {
                    Take(db, written, section.Blocks, user, clock);
                    taken++;
                }
            }

            if (taken == 0)
            {
                return TypedResults.Conflict("Nothing under this heading is written yet: there is nothing to talk about.");
            }

            group ??= db.SectionAssists.Add(new SectionAssist { ProjectId = projectId, HeadingId = headingId, Whole = true, Status = AssistStatus.Written, StartedBy = user.Name, StartedAt = now, UpdatedAt = now }).Entity;
            db.AssistMessages.Add(new AssistMessage { AssistId = group.Id, Role = AssistRole.User, Text = text, Author = user.Name, At = now });
            return await Move(db, group, AssistStatus.Editing, "assistant.messaged", runner, user, clock, ct);
        }

        var assist = await Latest(db, projectId, headingId, false, ct);
        if (assist is null)
        {
            return TypedResults.NotFound();
        }

        if (assist.Status != AssistStatus.Written)
        {
            return TypedResults.Conflict($"The assistant is {assist.Status} on this subheading; it can talk about it once it is written.");
        }

        // What is on the screen stands for what the conversation is about, so what the model works on is
        // what the screen shows. A scoped conversation gets only the part it is about.
        assist.SectionText = request.Section;
        assist.Scope = string.IsNullOrWhiteSpace(request.Scope) ? null : request.Scope.Trim();
        if (request.Blocks is { } blocks)
        {
            Take(db, assist, blocks, user, clock);
        }

        // The scope is checked after the blocks are taken, so it is matched against what the
        // screen now shows; a scope missing from those blocks refuses the message.
        if (assist.Scope is { } scope && SectionEdits.Under(JsonNode.Parse(assist.SectionBlocks ?? "[]").AsArray(), scope) is null)
        {
            return TypedResults.Conflict("That sub-heading is no longer in the document as the assistant has it. Click into it again, or ask from the heading above.");
        }

        db.AssistMessages.Add(new AssistMessage { AssistId = assist.Id, Role = AssistRole.User, Text = text, Author = user.Name, At = now });

        // The message is recorded now, and the model answers it later.
        return await Move(db, assist, AssistStatus.Editing, "assistant.messaged", runner, user, clock, ct);
    }

    /// <summary>Records the blocks as they stand in the document as the section now being talked about, and
    /// keeps them as a version when they differ from the newest one already kept.</summary>
    private static void Take(SollanexDbContext db, SectionAssist assist, IReadOnlyList<DocumentBlock> blocks, IUserContext user, TimeProvider clock)
    {
        var body = SectionEdits.Current(assist.Draft, blocks);
        assist.SectionBlocks = body.ToJsonString();

        // The newest version is the one with the highest number; a first take is labelled as found
        // in the document, later differing ones as edits made there.
        var newest = assist.Versions.MaxBy(v => v.Number);
        if (newest is null || !JsonNode.DeepEquals(JsonNode.Parse(newest.Blocks), body))
        {
            AssistantRunner.KeepVersion(db, assist, body, newest is null ? "As it stood in the document" : "Edited in the document", user.Name, clock.GetUtcNow());
        }
    }

    private static async Task<Results<Ok<AssistView>, NotFound>> Drafted(Guid projectId, string headingId, SollanexDbContext db, CancellationToken ct)
    {
        var assist = await Latest(db, projectId, headingId, false, ct);
        return assist is null ? TypedResults.NotFound() : TypedResults.Ok(ToView(assist));
    }

    /// <summary>Confirms the drafted subheading has been put into the document: the first time, the
    /// confirmation goes into the chat, and a group waiting on this subheading goes on with its work.</summary>
    private static async Task<Results<Ok<AssistView>, NotFound, Conflict<string>>> Written(Guid projectId, string headingId, SollanexDbContext db, TemplateLibrary library, AssistantRunner runner, IUserContext user, TimeProvider clock, CancellationToken ct)
    {
        var assist = await Latest(db, projectId, headingId, false, ct);
        if (assist is null)
        {
            return TypedResults.NotFound();
        }

        if (assist.Status != AssistStatus.Drafted)
        {
            return TypedResults.Conflict("There is nothing waiting to go into the document.");
        }

        // The confirmation is posted only when the chat is still empty, so confirming again after
        // a restart adds no second message.
        if (assist.Messages.Count == 0
            && await StudyContext.LoadAsync(db, library, projectId, headingId, ct) is { } study)
        {
            db.AssistMessages.Add(new AssistMessage { AssistId = assist.Id, Role = AssistRole.Assistant, Text = WrittenMessage(study, assist), Highlights = SectionDraft.Highlights(assist.Draft), Author = AssistantRunner.AssistantAuthor, At = clock.GetUtcNow() });
        }

        // Edits held against the draft are dropped once it is in the document.
        assist.Edits = null;
        var result = await Move(db, assist, AssistStatus.Written, "assistant.wrote", runner: null, user, clock, ct);

        // A group writing through this subheading can now go on.
        var waiting = await db.SectionAssists.Where(a => a.ProjectId == projectId && a.Whole && a.Part == headingId && a.Status == AssistStatus.Writing).ToListAsync(ct);
        foreach (var next in waiting)
        {
            next.Status = AssistStatus.Planning;
            next.UpdatedAt = clock.GetUtcNow();
            await db.SaveChangesAsync(ct);
            runner.Enqueue(next.Id);
        }

        return result;
    }

    /// <summary>The confirmation posted once a subheading is in the document: what it was written from and
    /// what it holds.</summary>
    private static string WrittenMessage(StudyContext study, SectionAssist assist)
    {
        var heading = study.Heading.Number ?? study.Heading.Title;
        var rounds = JsonNode.Parse(assist.Rounds ?? "[]")?.AsArray() ?? new JsonArray();
        // Research counts as answered by the user only when some round actually held questions.
        var asked = rounds.Any(r => r?["questions"]?.AsArray().Count > 0);
        string Count(int n, string one) => $"{n} {one}{(n == 1 ? "" : "s")}";
        var (tables, charts, sources) = SectionDraft.Counts(assist.Draft);
        // For example 2 tables and 1 chart read "2 tables and 1 chart"; with neither, the ", with"
        // part is left out.
        var pieces = string.Join(" and ", new[] { tables > 0 ? Count(tables, "table") : null, charts > 0 ? Count(charts, "chart") : null }.OfType<string>());
        var bibliography = sources > 0 && study.Template.Sources is { } listedIn ? $", and listed its {Count(sources, "source")} in the {listedIn} table" : "";

        return $"I’ve written {heading} into the document from {(asked ? "your answers and the research" : "the research")}{(pieces.Length > 0 ? ", with " + pieces : "")}{bibliography}.\n\nAsk me here about {heading}, or for any changes to it.";
    }

    /// <summary>Stops the model, and moves where the work had got to back one step. For a group the
    /// subsection it handed the work to is stopped too; the group's record is removed when nothing was asked,
    /// nothing under it is written and nothing was said.</summary>
    private static async Task<Results<Ok<AssistView>, NoContent, NotFound, Conflict<string>>> Stop(Guid projectId, string headingId, SollanexDbContext db, TemplateLibrary library, AssistantRunner runner, IUserContext user, TimeProvider clock, CancellationToken ct)
    {
        var outline = await OutlineAsync(db, library, projectId, ct);
        var shown = outline is null ? null : await Shown(db, outline, projectId, headingId, ct);
        if (shown is null)
        {
            return TypedResults.NotFound();
        }

        if (!Running.Contains(shown.Status))
        {
            return TypedResults.Conflict("The assistant isn't working on this subheading.");
        }

        // The runner is stopped before anything is read back, so what it saves as it stops isn't
        // overwritten by this request.
        await runner.StopAsync(shown.Id);
        var now = clock.GetUtcNow();
        db.Audit(user.Name, "assistant.stopped", projectId, headingId, now);

        // A group that is editing is stepped back like a subsection: its work is its own
        // conversation, not a subsection's.
        if (shown.Whole && shown.Status != AssistStatus.Editing)
        {
            // The group's work may be running on the subsection it was handed to: that is stopped too.
            var live = shown.Part is { } part ? await Latest(db, projectId, part, false, ct) : null;
            if (live is not null)
            {
                await runner.StopAsync(live.Id);
            }

            // The rows changed behind this load (the runner's save), so they are read afresh.
            db.ChangeTracker.Clear();
            shown = await Latest(db, projectId, headingId, true, ct);
            var working = shown.Part is { } continuing ? await Latest(db, projectId, continuing, false, ct) : null;
            // The subsection is stepped back only when it was running; the group then waits on
            // answers only if that step left the subsection answering.
            var asking = working is not null && Running.Contains(working.Status) && StepBack(db, working, now) && working.Status == AssistStatus.Answering;

            // Subsections that finished keep the group's record.
            var under = TemplateOutline.Parts(TemplateOutline.Group(outline.Items, headingId)).Select(p => p.Id).ToList();
            var finished = await db.SectionAssists.AnyAsync(a => a.ProjectId == projectId && !a.Whole && a.Status == AssistStatus.Written && under.Contains(a.HeadingId), ct);

            // A group that is asking, has a written subsection or holds messages keeps its record;
            // otherwise it and its stored heading notes are removed.
            if (!asking && !finished && shown.Messages.Count == 0)
            {
                db.SectionAssists.Remove(shown);

                var notes = await Own(db, projectId, headingId).ToListAsync(ct);
                db.StudyHeadings.RemoveRange(notes);
                await db.SaveChangesAsync(ct);
                return TypedResults.NoContent();
            }

            shown.Status = asking ? AssistStatus.Answering : AssistStatus.Written;
            if (!asking)
            {
                // With nothing left asking, the group is not continuing below anything.
                shown.Part = null;
            }

            shown.Working = null;
            shown.Error = null;
            shown.UpdatedAt = now;
            await db.SaveChangesAsync(ct);
            return TypedResults.Ok(await ViewAsync(db, outline, projectId, headingId, ct));
        }

        // Whatever the runner recorded as it stopped is read first, so the move is made on it.
        db.ChangeTracker.Clear();
        // Read afresh so the step back is made on the status the runner left, not on the one
        // loaded before it stopped.
        var assist = await Latest(db, projectId, headingId, shown.Whole, ct);

        // No step back removes the record, and the save carries that removal.
        if (!StepBack(db, assist, now))
        {
            await db.SaveChangesAsync(ct);
            return TypedResults.NoContent();
        }

        await db.SaveChangesAsync(ct);
        return TypedResults.Ok(ToView(assist));
    }

    /// <summary>Moves a record where its work had got to back one step. A step back to written takes back
    /// the user's message that asked for the change.</summary>
    private static bool StepBack(SollanexDbContext db, SectionAssist assist, DateTimeOffset now)
    {
        if (AssistantRunner.Before(assist.Status) is not { } previous)
        {
            // There is no step to go back to: the record is removed.
            db.SectionAssists.Remove(assist);
            return false;
        }

        // Only when the newest message is the user's is it taken back, so a reply the model
        // already gave stays.
        if (previous == AssistStatus.Written && assist.Messages.MaxBy(m => m.At) is { Role: AssistRole.User } asked)
        {
            db.AssistMessages.Remove(asked);
            assist.Messages.Remove(asked);
        }

        assist.Status = previous;
        assist.Activity = [];
        assist.Working = null;
        assist.Error = null;
        assist.UpdatedAt = now;
        return true;
    }

    /// <summary>Everything said against the heading and started from nothing, back to the first question.
    /// For a group this removes every subsection's work under it too, and its stored material: the headings
    /// that belong to the group are the ones starting with its id.</summary>
    private static async Task<Results<NoContent, NotFound, Conflict<string>>> Reset(Guid projectId, string headingId, SollanexDbContext db, TemplateLibrary library, AssistantRunner runner, IUserContext user, TimeProvider clock, CancellationToken ct)
    {
        var outline = await OutlineAsync(db, library, projectId, ct);
        var subsection = outline?.Items is { } items ? TemplateOutline.Subsection(items, headingId) : null;
        if (outline is null || subsection is null)
        {
            return TypedResults.NotFound();
        }

        if (subsection.Id != headingId)
        {
            return TypedResults.Conflict($"This heading is part of {subsection.Number} {subsection.Title}: start that over.");
        }

        // The subsection and every heading under it are cleared together, so no subheading keeps
        // work from before.
        var headings = StudyContext.Flatten([subsection]).Select(h => h.Id).ToList();
        var all = await db.SectionAssists.Where(a => a.ProjectId == projectId && headings.Contains(a.HeadingId)).ToListAsync(ct);

        // With no work recorded under the heading and none of its notes kept, there is nothing to start over.
        if (all.Count == 0 && !await Own(db, projectId, headingId).AnyAsync(ct))
        {
            return TypedResults.NotFound();
        }

        foreach (var assist in all)
        {
            // Each record is stopped before deletion so no running work saves into rows removed
            // below.
            await runner.StopAsync(assist.Id);
        }

        // The stops may have saved changes, so everything is loaded afresh before removing it.
        db.ChangeTracker.Clear();
        // Queried again after the clear rather than reusing the earlier list, which is no longer
        // tracked.
        db.SectionAssists.RemoveRange(await db.SectionAssists.Where(a => a.ProjectId == projectId && headings.Contains(a.HeadingId)).ToListAsync(ct));
        db.StudyHeadings.RemoveRange(await Own(db, projectId, headingId).ToListAsync(ct));
        db.StudyFacts.RemoveRange(await db.StudyFacts.Where(f => f.ProjectId == projectId && headings.Contains(f.HeadingId)).ToListAsync(ct));
        db.StudyLookups.RemoveRange(await db.StudyLookups.Where(l => l.ProjectId == projectId && headings.Contains(l.HeadingId)).ToListAsync(ct));
        db.Audit(user.Name, "assistant.reset", projectId, headingId, clock.GetUtcNow());
        await db.SaveChangesAsync(ct);

        return TypedResults.NoContent();
    }

    private static async Task<Ok<AssistView>> Move(SollanexDbContext db, SectionAssist assist, AssistStatus to, string action, AssistantRunner runner, IUserContext user, TimeProvider clock, CancellationToken ct)
    {
        assist.Status = to;
        assist.Activity = [];
        assist.Error = null;
        assist.UpdatedAt = clock.GetUtcNow();
        db.Audit(user.Name, action, assist.ProjectId, assist.HeadingId, assist.UpdatedAt);
        await db.SaveChangesAsync(ct);
        // A null runner records the move without queueing work.
        runner?.Enqueue(assist.Id);
        return TypedResults.Ok(ToView(assist));
    }

    /// <summary>
    /// The underscore keeps a heading such as "2_1" from also matching notes of "2_10".
    /// </summary>
    private static IQueryable<StudyHeading> Own(SollanexDbContext db, Guid projectId, string subsectionId) =>
        db.StudyHeadings.Where(h => h.ProjectId == projectId && h.HeadingId.StartsWith(subsectionId + "_"));

    /// <summary>The heading's latest record of work: for a group (<paramref name="whole"/> is true) the
    /// group's own record, otherwise the subheading's.</summary>
    private static Task<SectionAssist> Latest(SollanexDbContext db, Guid projectId, string headingId, bool whole, CancellationToken ct) =>
        db.SectionAssists.Include(a => a.Messages).Include(a => a.Versions).Where(a => a.ProjectId == projectId && a.HeadingId == headingId && a.Whole == whole).OrderByDescending(a => a.StartedAt).FirstOrDefaultAsync(ct);

    private static AssistView ToView(SectionAssist a) => new(
        a.Id,
        a.HeadingId,
        a.Status,
        Parse(a.Rounds),
        a.Draft is null ? null : (a.Status == AssistStatus.Drafted ? SectionDraft.ForEditor(a.Draft, a.Edits) : Parse(a.Draft)),
        [.. a.Messages.OrderBy(m => m.At).Select(m => new MessageView(m.Id, m.Role, m.Text, m.Highlights, m.Author, m.At))],
        a.Activity,
        a.Working,
        a.Error,
        a.UpdatedAt,
        a.Part);

    private static JsonElement? Parse(string json) => json is null ? null : JsonSerializer.Deserialize<JsonElement>(json);

    /// <summary>Where in the document a stored source was used: the heading, by the words of the outline.
    /// Reads the model's citations out of the drafts, joined to the sources they name.</summary>
    private static async Task<Results<Ok<List<CitationView>>, NotFound>> Citations(Guid projectId, SollanexDbContext db, TemplateLibrary library, CancellationToken ct)
    {
        if (await db.Projects.AsNoTracking().FirstOrDefaultAsync(p => p.Id == projectId, ct) is null)
        {
            return TypedResults.NotFound();
        }

        var sources = await db.StudySources.AsNoTracking().Where(s => s.ProjectId == projectId).ToDictionaryAsync(s => s.Id.ToString("N"), ct);

        var outline = await StudyOutlines.LoadAsync(db, library, projectId, ct);
        var under = StudyContext.Flatten(outline?.Items ?? []).ToDictionary(i => i.Id, i => i.Number ?? i.Title);

        // Subsections only, and the latest record under each.
        var records = await db.SectionAssists.AsNoTracking().Where(a => a.ProjectId == projectId && !a.Whole && a.Draft != null).Select(a => new { a.HeadingId, a.StartedAt, a.Draft }).ToListAsync(ct);
        // Only the latest record per subheading counts, so citations from a draft that was
        // replaced don't show.
        var shown = records.GroupBy(a => a.HeadingId).Select(g => g.MaxBy(a => a.StartedAt)).ToList();

        var result = new List<CitationView>();
        foreach (var record in shown)
        {
            foreach (var citation in SectionDraft.Blocks(record.Draft).SelectMany(b => b?["citations"]?.AsArray() ?? []).OfType<JsonObject>())
            {
                // A citation without an id can't be referred to and is skipped.
                if (citation["id"]?.GetValue<string>() is not { } id)
                {
                    continue;
                }

                // The source it names, where that source is still stored.
                var sourceId = citation["source"]?.GetValue<string>() ?? "";
                // Sources are keyed by their id without dashes; a citation naming a source no
                // longer stored is left out.
                if (!sources.TryGetValue(sourceId, out var source))
                {
                    continue;
                }
                // A source whose heading isn't in the outline is described as used in the document
                // as a whole.
                result.Add(new CitationView(id, record.HeadingId, new CitedSource(source.Name, source.Link, source.Kind), citation["took"]?.GetValue<string>(), citation["where"]?.GetValue<string>(), under.GetValueOrDefault(source.HeadingId, "the document"), source.At, citation["fact"] is not null));
            }
        }

        return TypedResults.Ok(result);
    }

    /// <summary>What has been written and drafted across the project's subheadings, and a stamp of its
    /// stored heading notes that changes when they do.</summary>
    private static async Task<Results<Ok<AssistantProgress>, NotFound>> Progress(Guid projectId, SollanexDbContext db, CancellationToken ct)
    {
        if (!await db.Projects.AnyAsync(p => p.Id == projectId, ct))
        {
            return TypedResults.NotFound();
        }

        // Subsections only: a group's own record is its conversation, not a section being written under it.
        var written = await db.SectionAssists.Where(a => a.ProjectId == projectId && !a.Whole && (a.Status == AssistStatus.Written || a.Status == AssistStatus.Editing || a.Messages.Any())).Select(a => a.HeadingId).Distinct().ToListAsync(ct);
        // Subsections with a draft waiting to go into the document.
        var drafted = await db.SectionAssists.Where(a => a.ProjectId == projectId && !a.Whole && a.Status == AssistStatus.Drafted).OrderBy(a => a.UpdatedAt).Select(a => a.HeadingId).Distinct().ToListAsync(ct);
        var noteTimes = await db.StudyHeadings.Where(h => h.ProjectId == projectId).Select(h => h.At).ToListAsync(ct);

        // The stamp is the number of notes and the latest time among them, so adding, removing or
        // changing a note changes it; with no notes it is empty.
        return TypedResults.Ok(new AssistantProgress(written, drafted, noteTimes.Count == 0 ? "" : $"{noteTimes.Count}:{noteTimes.Max(at => at.UtcTicks)}"));
    }
}
