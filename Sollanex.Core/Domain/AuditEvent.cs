namespace Sollanex.Core.Domain;

/// <summary>A security or workflow event.
/// Stored apart from business tables, so
/// operators can read it without reading customer data.</summary>
public sealed class AuditEvent
{
    /// <summary>
    /// A version 7 Guid sorts roughly by creation time, so ordering by Id follows the order of
    /// events.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();

    /// <summary>Null for events that are not about a project, such as login attempts.</summary>
    public Guid? ProjectId { get; init; }

    /// <summary>
    /// Required, so every event names who did it, even for failed logins.
    /// </summary>
    public required string Actor { get; init; }
    public required string Action { get; init; }
    public string? Detail { get; init; }
    public DateTimeOffset At { get; init; }
}
