/*
 * Immutable records that carry an assistant pass's data: tool steps, research rounds, chat turns,
 * kept versions and a section's whole state.
 */
using System.Text.Json;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// AssistantRunner.Keep appends each step to the kept JSON array as an object with title, tool,
/// output and failed keys.
/// </summary>
public sealed record StepResult(string Title, string Tool, string Output, bool Failed);

public sealed record Understood(string Questions, IReadOnlyList<StepResult> Steps);

public sealed record ResearchRound(string Research, string FollowUps, string Facts);

public sealed record ChatTurn(string Reply, string Findings, JsonElement? Edits, int? Restore,
    string Sources, string Rewrite, string Facts);

public sealed record VersionRecord(int Number, string Note, string By, DateTimeOffset At, string Blocks);

public sealed record SectionRecord(
    string Rounds, string Research, string StepResults, string Draft,
    string SectionText, string SectionBlocks, IReadOnlyList<VersionRecord> Versions,
    IReadOnlyList<(bool Mine, string Text)> Messages,
    SectionEdits.Scope? Scope = null);
