using System.ComponentModel.DataAnnotations;

namespace Sollanex.Api.Modules.Projects;

/// <summary>A folder, with how many documents it holds.</summary>
public sealed record FolderSummary(Guid Id, string Name, int DocumentCount);

/// <summary>
/// The name must be 1 to 200 characters.
/// </summary>
public sealed record CreateFolderRequest(
    [property: Required, StringLength(200, MinimumLength = 1)]
    string Name);
