namespace Sollanex.Api.Modules.Assistant;

/// <summary>Sets the OpenAI API key used while the engine runs; a blank or over-long key is refused.</summary>
public sealed record AssistantKeyChange(string? ApiKey);
