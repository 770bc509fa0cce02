/*
 * Immutable record grouping one entry's kind, optional title and text, attached files, and
 * creation details.
 */
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Brief;

public sealed record InformationView(
    Guid Id, InformationKind Kind, string? Title, string? Text,
    IReadOnlyList<BriefAttachmentView> Files,
    DateTimeOffset CreatedAt, string? CreatedBy);
