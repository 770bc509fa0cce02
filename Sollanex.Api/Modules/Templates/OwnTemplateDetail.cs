namespace Sollanex.Api.Modules.Templates;

/// <summary>قالب يملكه صاحب الحساب بنفسه.</summary>
/// <param name="Front">الواجهة: الغلاف والشكر والفهرس والمختصرات — وكلٌّ منها عنوان ومتنٌ يظهر دون ترقيم.</param>
/// <param name="Sections">شجرة الأقسام، عنوانٌ وأبناؤه — ترقيمها وأسماؤها لصاحب الخطة.</param>
/// <param name="Source">مرجع المستند الذي رُفع منه.</param>
public sealed record OwnTemplateDetail(
    string Id,
    string Name,
    string? NameAr,
    string? Group,
    string? Description,
    int SectionCount,
    IReadOnlyList<TemplateStage> Stages,
    IReadOnlyList<OwnHeading> Front,
    IReadOnlyList<OwnHeading> Sections,
    object Brief,
    bool Own,
    string Source,
    DateTimeOffset CreatedAt);
