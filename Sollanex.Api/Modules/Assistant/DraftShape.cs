namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// The shape of a child a draft supplies.
/// </summary>
public enum DraftShape { Blocks, Fields, Rows }
