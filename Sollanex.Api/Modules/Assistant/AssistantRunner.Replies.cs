using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Modules.Templates;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

public sealed partial class AssistantRunner
{
    // answers the conversation of a pass over a group of headings: the model
    // replies, and may change any finished heading in the group, each changed
    // heading getting a new version
    private async Task ReplyToGroupAsync(SollanexDbContext db, StudyContext study,
        IReadOnlyList<OutlineItem> group, SectionAssist assist,
        AssistantTools tools, AssistantPhases phases,
        AssistantPhases.Progress progress, CancellationToken ct)
    {
        // the finished headings of the group, with their blocks
        var headings = new List<(OutlineItem Heading, SectionAssist Line, JsonArray Blocks)>();
        // Only headings whose newest pass is done and has blocks can be changed by the reply.
        foreach (var heading in group)
        {
            var line = await db.SectionAssists
                .Include(a => a.Versions)
                .Where(a => a.ProjectId == assist.ProjectId
                         && a.HeadingId == heading.Id && !a.Whole)
                .OrderByDescending(a => a.StartedAt)
                .FirstOrDefaultAsync(ct);
            if (line?.Status == AssistStatus.Written && line.SectionBlocks != null)
                headings.Add((heading, line,
                    JsonNode.Parse(line.SectionBlocks)!.AsArray()));
        }

        var history = assist.Messages.OrderBy(m => m.At).ToList();
        var turn = await phases.ReplyGroupAsync(study, tools,
            [.. headings.Select(p => new AssistantPhases.GroupPart(p.Heading,
                p.Line.Research, p.Line.Draft, p.Line.SectionBlocks))],
            [.. history.Select(m => (m.Role == AssistRole.User, m.Text))],
            progress, ct);
        var answered = clock.GetUtcNow();
        // the facts the reply recorded, kept as facts of the study
        await StudyFacts.KeepAsync(db, study, turn.Facts, answered, ct);

        var highlights = 0;
        var changed = false;
        if (turn.Edits is { } edits)
        {
            // The writer's last message becomes the note on each version this reply makes.
            var instruction = history.LastOrDefault(m => m.Role == AssistRole.User)?.Text ?? "";
            var citing = new StudySources(db, study, answered);
            // one change per heading, all of it recorded as a single new
            // version; one left exactly as read is not a version
            foreach (var part in edits.EnumerateArray().GroupBy(edit =>
            {
                var block = edit.GetProperty("block").GetString();
                var named = edit.TryGetProperty("heading", out var h)
                    ? h.GetString() : null;
                // A block id locates its heading by the blocks it holds; without one, the heading
                // is matched by id or number.
                int index = headings.FindIndex(p => block is not null
                    ? p.Blocks.Any(b => b?["id"]?.GetValue<string>() == block)
                    : p.Heading.Id == named || p.Heading.Number == named);
                // An edit outside the group fails the whole reply before anything is saved.
                if (index < 0)
                    throw new OpenAiException("The assistant referred to a part " +
                        "of the document that isn't under this heading. " +
                        "Ask it again.");
                return index;
            }))
            {
                var (_, line, origin) = headings[part.Key];
                var after = SectionEdits.Apply(origin,
                    JsonSerializer.SerializeToElement(part.ToList()));
                // what this edit cites is merged with the sources the
                // heading already carried
                var carried = SectionDraft.Parse(line.Draft)["sources"]
                    ?.AsArray() ?? [];
                // Each heading gets its own copy of the sources, so citing one heading leaves
                // another's unchanged.
                await citing.CiteAsync(after,
                    new(carried.Concat(JsonNode.Parse(turn.Sources ?? "[]")!
                        .AsArray()).Select(s => s?.DeepClone()).ToArray()),
                    ct);
                var changes = SectionEdits.Diff(origin, after);
                // Edits that change nothing make no version and leave the heading as it was.
                if (changes.Count == 0) continue;
                var whole = SectionEdits.After(origin, changes);
                line.Draft = SectionDraft.With(line.Draft, whole,
                    JsonNode.Parse(turn.Sources ?? "[]"));
                line.Edits = changes.ToJsonString();
                // Drafted waits on the writer; the whole-section pass ends in Writing when it
                // meets this.
                line.Status = AssistStatus.Drafted;
                line.UpdatedAt = answered;
                KeepVersion(db, line, whole,
                    $"Changed from {study.HeadingLabel}: “{instruction}”",
                    AssistantAuthor, answered);
                highlights += SectionDraft.Highlights(line.Draft);
                changed = true;
                Changed(line.Id);
            }
        }

        db.AssistMessages.Add(new()
        {
            AssistId = assist.Id, Role = AssistRole.Assistant, Text = turn.Reply,
            Highlights = changed ? highlights : null,
            Author = AssistantAuthor, At = answered,
        });
    }

    // answers the conversation about one heading: the model replies, and may
    // change the section, a section of blocks by edits or by an earlier
    // version brought back, any other by a rewrite; true when it changed
    private async Task<bool> ReplyToSectionAsync(SollanexDbContext db, StudyContext study,
        SectionAssist assist, AssistantTools tools, AssistantPhases phases,
        AssistantPhases.Progress progress, CancellationToken ct)
    {
        var current = JsonNode.Parse(assist.SectionBlocks ?? "[]")!.AsArray();
        var scope = SectionEdits.Under(current, assist.Scope);
        var history = assist.Messages.OrderBy(m => m.At).ToList();
        var turn = await phases.ReplyAsync(study, tools, new SectionRecord(
                assist.Rounds, assist.Research, assist.StepResults, assist.Draft,
                assist.SectionText, assist.SectionBlocks,
                [.. assist.Versions.OrderBy(v => v.Number)
                    .Select(v => new VersionRecord(v.Number, v.Note, v.By, v.At, v.Blocks))],
                [.. history.Select(m => (m.Role == AssistRole.User, m.Text))], scope),
            progress, ct);
        var answered = clock.GetUtcNow();
        await StudyFacts.KeepAsync(db, study, turn.Facts, answered, ct);
        if (turn.Findings is { } findings)
            assist.Research = WithFindings(assist.Research, findings, answered);

        JsonArray? after = null;
        if (turn.Edits is { } edits)
        {
            // A conversation about one sub-heading changes that sub-heading only.
            if (scope is not null && !SectionEdits.Within(edits, scope.Blocks))
                throw new OpenAiException("The assistant changed a part of the section outside " +
                    "the sub-heading you asked about. Ask it again.");
            after = SectionEdits.Apply(current, edits);
        }
        else if (turn.Restore is { } number)
        {
            after = JsonNode.Parse(assist.Versions.FirstOrDefault(v => v.Number == number)?.Blocks
                ?? throw new OpenAiException($"The assistant asked for version {number}, " +
                    "which isn't kept. Ask it again."))!.AsArray();
        }

        var changed = false;
        if (after is not null)
        {
            // what the change cites is merged with the sources the section already carried
            await new StudySources(db, study, answered).CiteAsync(after,
                new([.. (SectionDraft.Parse(assist.Draft)["sources"]?.AsArray() ?? [])
                    .Concat(JsonNode.Parse(turn.Sources ?? "[]")!.AsArray())
                    .Select(s => s?.DeepClone())]), ct);
            var changes = SectionEdits.Diff(current, after);
            // Edits that change nothing make no version and leave the section as it was.
            if (changes.Count > 0)
            {
                var whole = SectionEdits.After(current, changes);
                assist.Draft = SectionDraft.With(assist.Draft, whole,
                    JsonNode.Parse(turn.Sources ?? "[]"));
                assist.Edits = changes.ToJsonString();
                KeepVersion(db, assist, whole, turn.Edits is null
                        ? $"Version {turn.Restore} brought back"
                        : $"“{history.LastOrDefault(m => m.Role == AssistRole.User)?.Text}”",
                    AssistantAuthor, answered);
                changed = true;
            }
        }
        else if (turn.Rewrite is { } rewrite)
        {
            // A section of fields or rows comes back whole, as a new draft.
            assist.Draft = rewrite;
            assist.Edits = null;
            changed = true;
        }

        db.AssistMessages.Add(new()
        {
            AssistId = assist.Id, Role = AssistRole.Assistant, Text = turn.Reply,
            Highlights = changed ? SectionDraft.Highlights(assist.Draft) : null,
            Author = AssistantAuthor, At = answered,
        });
        return changed;
    }

    private static JsonObject Round(string questions) =>
        new()
        {
            ["questions"] = JsonNode.Parse(questions),
            // the consultant's answers, filled in later, keyed by question id
            ["answers"] = new JsonObject(),
        };
}
