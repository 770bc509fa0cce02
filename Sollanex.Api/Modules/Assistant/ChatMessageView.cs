using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// One persisted message shaped for the client.
/// </summary>
/// <param name="Id">Message Id.</param>
/// <param name="Role">User or assistant.</param>
/// <param name="Text">Stored content.</param>
/// <param name="Selection">User's highlight.</param>
/// <param name="Heading">Insertion anchor.</param>
/// <param name="Draft">Proposed blocks.</param>
/// <param name="Sources">Grounding citations.</param>
/// <param name="Status">Lifecycle state.</param>
/// <param name="Working">Live progress line.</param>
/// <param name="Error">Terminal error.</param>
/// <param name="At">Creation time.</param>
public sealed record ChatMessageView(
    Guid Id,
    ChatRole Role,
    string Text,
    string Selection,
    string Heading,
    IReadOnlyList<DraftBlock> Draft,
    IReadOnlyList<ChatSource> Sources,
    ChatStatus Status,
    string Working,
    string Error,
    DateTimeOffset At);
