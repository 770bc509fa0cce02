/*
 * Request and response shapes for projects. Creating a project needs a name of 1 to 200
 * characters. Client and template are optional with length limits, as is the folder id.
 */
using System.ComponentModel.DataAnnotations;

namespace Sollanex.Api.Modules.Projects;

public sealed record ProjectSummary(Guid Id, string Name, string? Client, string TemplateId, Guid? FolderId,
    DateTimeOffset UpdatedAt, string? CurrentVersion, string? EditedBy);
public sealed record CreateProjectRequest(
    [property: Required, StringLength(200, MinimumLength = 1)] string Name,
    [property: StringLength(200)] string? Client = null,
    [property: StringLength(80)] string? TemplateId = null,
    Guid? FolderId = null);
