namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// The shape a section's draft takes (see SectionDraft.ShapeOf): ordered blocks, one text per
/// labelled row, or rows of cells.
/// </summary>
public enum DraftShape { Blocks, Fields, Rows }
