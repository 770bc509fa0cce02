/*
 * Immutable records that carry assistant progress, citations, an assist snapshot, setup state and
 * submitted answers as plain data.
 */
using System.Text.Json;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

public sealed record AssistantProgress(IReadOnlyList<string> Written, IReadOnlyList<string> Drafted, string Outline);

public sealed record CitedSource(string Name, string Link, string Kind);

public sealed record CitationView(string Id, string HeadingId, CitedSource Source, string Took, string Where, string FoundUnder, DateTimeOffset FoundAt, bool FromMemory);

/// <summary>
/// Rounds and Draft hold raw JSON of no fixed shape and may be absent; Part defaults to null, so
/// callers may omit it.
/// </summary>
public sealed record AssistView(
    Guid Id,
    string HeadingId,
    AssistStatus Status,
    JsonElement? Rounds,
    JsonElement? Draft,
    IReadOnlyList<MessageView> Messages,
    IReadOnlyList<string> Activity,
    string Working,
    string? Error,
    DateTimeOffset UpdatedAt,
    string? Part = null);

public sealed record AssistantSetup(bool Ready, string Model);

/// <summary>
/// Each answer value is raw JSON, so it may be any JSON type.
/// </summary>
public sealed record AnswersRequest(Dictionary<string, JsonElement> Answers);
