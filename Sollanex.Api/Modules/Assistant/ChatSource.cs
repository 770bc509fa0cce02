namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// Represents a source, with its title and link, cited in assistant answers.
/// </summary>
public sealed record ChatSource(string Title, string Link);
