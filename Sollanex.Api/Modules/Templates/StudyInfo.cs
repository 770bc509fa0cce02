namespace Sollanex.Api.Modules.Templates;

/// <summary>What a study is called, whom it's for, and its date.</summary>
public sealed record StudyInfo(string Name, string Client, DateOnly Date);
