/*
 * Immutable record carrying one message's id, role, text, author and timestamp.
 */
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// Highlights is optional and may be null.
/// </summary>
public sealed record MessageView(
    Guid Id,
    AssistRole Role,
    string Text,
    int? Highlights,
    string Author,
    DateTimeOffset At);
