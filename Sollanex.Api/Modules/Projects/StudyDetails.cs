using System.ComponentModel.DataAnnotations;

namespace Sollanex.Api.Modules.Projects;

/// <summary>Properties the author fills in when creating or editing a study.</summary>
public sealed record StudyDetailsRequest(
    [property: Required, StringLength(200, MinimumLength = 1)] string Name,
    [property: StringLength(200)] string? Client = null,
    Guid? FolderId = null);

/// <summary>Validation for study details. Each value is the user-facing reason.</summary>
public static class StudyDetails
{
    /// <summary>Empty when <paramref name="name"/> is usable, otherwise the reason for each field at fault.</summary>
    public static Dictionary<string, string[]> Problems(string? name)
    {
        // An empty dictionary means the name passed.
        var problems = new Dictionary<string, string[]>();
        // Whitespace-only titles count as missing here, although the StringLength minimum of 1 on
        // Name would accept a single space. The key "name" is lowercase, so callers match it
        // exactly.
        if (string.IsNullOrWhiteSpace(name)) problems["name"] = ["Give the document a title."];
        return problems;
    }
}
