namespace Sollanex.Api.Modules.Assistant;

/// <summary>Задать (непустая строка) или сбросить (null/пусто) OI-ключ.</summary>
public sealed record AssistantKeyChange(string? ApiKey);
