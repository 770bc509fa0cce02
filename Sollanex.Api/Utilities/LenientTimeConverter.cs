using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sollanex.Api.Utilities;

/// <summary>
/// Reads a time sent either as epoch milliseconds or as ISO-8601 text, and writes it as
/// ISO-8601 in UTC.
/// </summary>
public sealed class LenientTimeConverter : JsonConverter<DateTimeOffset?>
{
    public override DateTimeOffset? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options
    ) => reader.TokenType switch
    {
        JsonTokenType.Null => null,
        // Epoch milliseconds: Unix time by definition, whatever offset came before.
        JsonTokenType.Number => DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64()),
        JsonTokenType.String => DateTimeOffset.TryParse(
            reader.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var instant
        )
            ? instant.ToUniversalTime()
            : null,
        _ => throw new JsonException("Expected a time."),
    };

    public override void Write(
        Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options
    )
    {
        if (value is { } instant)
        {
            // Normalizing first means 10:00+02:00 is written as 08:00 with a zero offset.
            writer.WriteStringValue(instant.ToUniversalTime());
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}
