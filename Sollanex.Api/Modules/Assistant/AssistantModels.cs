/*
 * Immutable records that System.Text.Json reads and writes under the lowercase property names set
 * on each parameter, with a product profile holding a list of HS headings.
 */
using System.Text.Json.Serialization;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// Generic and GenericAr are left out of written JSON when null, and Confident is true whenever a
/// constructor call omits it.
/// </summary>
public sealed record ProductProfile(

    [property: JsonPropertyName("product")] string Product,

    [property: JsonPropertyName("is")] string Is,

    [property: JsonPropertyName("name_kind")] string NameKind,

    [property: JsonPropertyName("generic"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Generic,

    [property: JsonPropertyName("generic_ar"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? GenericAr,

    [property: JsonPropertyName("terms")] IReadOnlyList<string> Terms,

    [property: JsonPropertyName("hs")] IReadOnlyList<HsHeading> Hs,

    [property: JsonPropertyName("related")] IReadOnlyList<string> Related,

    [property: JsonPropertyName("regulators")] IReadOnlyList<string> Regulators,

    [property: JsonPropertyName("confident")] bool Confident = true
);

/// <summary>
/// Pairs a heading code with its description text.
/// </summary>
public sealed record HsHeading(

    [property: JsonPropertyName("code")] string Code,

    [property: JsonPropertyName("description")] string Description
);
