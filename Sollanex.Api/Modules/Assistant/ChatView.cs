namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// The transcript the client renders.
/// </summary>
/// <param name="Messages">Ordered messages.</param>
/// <param name="Working">Generation in flight.</param>
public sealed record ChatView(IReadOnlyList<ChatMessageView> Messages, bool Working);
