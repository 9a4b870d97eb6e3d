using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelvanex;

/// <summary>JSON options shared by every Pelvanex process, a wire and a UI, so the two halves agree on
/// the bytes of their conversation.</summary>
public static class Json
{
    /// <summary>Indented, for what a person reads.</summary>
    public static readonly JsonSerializerOptions Options = Make(true);

    /// <summary>One object per line on the socket.</summary>
    public static readonly JsonSerializerOptions Compact = Make(false);

    /// <summary>
    /// Indented output uses two spaces; the compact options differ only in writing no indentation,
    /// so every other rule below holds for both.
    /// </summary>
    private static JsonSerializerOptions Make(bool indented) => new()
    {
        WriteIndented = indented,
        IndentSize = 2,
        // Nulls omitted, numbers read no matter how they are quoted.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new Iso8601() },
    };

    /// <summary>Writes UTC to the second with a trailing <c>Z</c>; reads a time without an offset as UTC.</summary>
    private sealed class Iso8601 : JsonConverter<DateTimeOffset>
    {
        /// <summary>
        /// Without an offset, AssumeUniversal reads the time as UTC rather than local time; a
        /// string holding an offset keeps it.
        /// </summary>
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            => DateTimeOffset.Parse(reader.GetString()!, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal);

        /// <summary>
        /// Converts to UTC before formatting, so 12:00:00 at +02:00 is written as 10:00:00Z;
        /// fractions of a second are dropped.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToUniversalTime()
                .ToString(@"yyyy-MM-dd\THH\:mm\:ss\Z", System.Globalization.CultureInfo.InvariantCulture));
    }

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// A JSON null literal comes back as null despite the non-nullable return.
    /// </summary>
    public static T Read<T>(string text) => JsonSerializer.Deserialize<T>(text, Options)!;
}
