namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// Карта документа целиком (для доменного ответа), её раздел и выбор письма
/// (уровень 2) в документе каталога. <c>Blocks</c> — активный раздел;
/// <c>Sections</c> — опциональная полная карта (если передана).
/// <c>Scope</c> — подпись выбранного в рабочей области письма; доменный
/// ответ не должен трактовать её как новый запрос (D-56).
/// </summary>
public sealed record MessageRequest(
    string Text,
    string? Section,
    IReadOnlyList<DocumentBlock> Blocks,
    IReadOnlyList<DocumentSection>? Sections = null,
    string? Scope = null);

/// <summary>
/// HeadingId may be null, so a section can hold blocks with no heading; each entry here is one part
/// of the optional full map in MessageRequest.Sections.
/// </summary>
public sealed record DocumentSection(string? HeadingId, IReadOnlyList<DocumentBlock> Blocks);
