/*
 * Request bodies the brief endpoints bind from JSON; nullable fields in AnswerRequest and
 * ChangeInformationRequest may be omitted.
 */
namespace Sollanex.Api.Modules.Brief;

public sealed record RenameEntryRequest(string Name);

public sealed record AnswerRequest(string? Text, IReadOnlyList<string>? Cities);

public sealed record AddInformationRequest(
    Sollanex.Core.Domain.InformationKind Kind, string Title, string Text);

public sealed record ChangeInformationRequest(string? Title, string? Text);
