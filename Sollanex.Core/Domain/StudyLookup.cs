namespace Sollanex.Core.Domain;

/// <summary>
/// One lookup this project has seen, with its output alongside the call that
/// produced it. A row with the same tool and <see cref="Hash"/> is that call
/// already done.
/// </summary>
public sealed class StudyLookup
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid ProjectId { get; init; }
    /// <summary>The server the lookup went out to.</summary>
    public required string Server { get; init; }
    /// <summary>The lookup's tool name.</summary>
    public required string Tool { get; init; }
    /// <summary>The JSON object sent with the lookup.</summary>
    public required string Arguments { get; init; }
    /// <summary>The hash of the call's arguments.</summary>
    public required string Hash { get; init; }
    /// <summary>The lookup's whole result, kept verbatim. Callers that show or
    /// send it on must clip it themselves.
    /// </summary>
    public required string Output { get; set; }
    /// <summary>The heading this lookup was recorded under.</summary>
    public required string HeadingId { get; set; }
    public DateTimeOffset At { get; set; }
}
