namespace Sollanex.Api.Modules.Documents;

/// <summary>
/// A drawable table — headers and rows, nothing else.
/// </summary>
public sealed record FigureTable(
    string Caption, string? Source,
    IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows);

/// <summary>One curve on a time plot.</summary>
public sealed record FigureSeries(string Name, IReadOnlyList<double> Values);

/// <summary>
/// A chart exactly as the author marked it, readable without executing the
/// document. A time plot carries named series and its Unit in the axis
/// title; a bar chart carries one series and no Unit.
/// </summary>
public sealed record FigureChart(
    string Chart, string Caption, string? Source, string? Unit,
    IReadOnlyList<string> Categories, IReadOnlyList<FigureSeries> Series);

/// <summary>A workflow diagram, as a numbered list.</summary>
public sealed record FigureSteps(string? Title, IReadOnlyList<string> Items);
