/*
 * Holds one assistant chat message, with an optional selection, heading and document, under length
 * limits.
 */
using System.ComponentModel.DataAnnotations;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// Only Document has no length limit.
/// </summary>
public sealed record ChatRequest(
    [property: Required, StringLength(20000, MinimumLength = 1)] string Text,
    [property: StringLength(100000)] string? Selection = null,
    [property: StringLength(300)] string? Heading = null,
    string? Document = null);
