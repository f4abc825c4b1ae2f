/*
 * Shared System.Text.Json options used by Serialize: property names are kept as declared, null
 * properties are always written, and escaping is relaxed. Three converters replace the defaults
 * for double, DateTime and DateTimeOffset, writing non-finite numbers as null and times as UTC
 * text with milliseconds.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlPerfMonitor.Core;

/// <summary>Shared JSON settings. NaN / Infinity become null on the wire.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters =
        {
            new DoubleConverter(),
            new DateTimeConverter(),
            new DateTimeOffsetConverter()
        }
    };

    public static string Serialize(object value) => JsonSerializer.Serialize(value, Options);

    private sealed class DoubleConverter : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => r.GetDouble();
        public override void Write(Utf8JsonWriter w, double v, JsonSerializerOptions o)
        {
            // System.Text.Json rejects NaN and Infinity by default, so they are written as null
            // instead.
            if (double.IsFinite(v)) w.WriteNumberValue(v); else w.WriteNullValue();
        }
    }

    // ISO-8601 with milliseconds and a trailing Z, in the invariant culture whatever the machine's;
    // DateTime values are taken as UTC.
    private sealed class DateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => r.GetDateTime();
        /// <summary>
        /// SpecifyKind only relabels and does not shift the time, so a local 14:30 is written as
        /// 14:30:00.000Z.
        /// </summary>
        public override void Write(Utf8JsonWriter w, DateTime v, JsonSerializerOptions o)
            => w.WriteStringValue(DateTime.SpecifyKind(v, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
    }

    private sealed class DateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => r.GetDateTimeOffset();
        /// <summary>
        /// Converted to UTC first, so 14:30 at +02:00 is written as 12:30:00.000Z.
        /// </summary>
        public override void Write(Utf8JsonWriter w, DateTimeOffset v, JsonSerializerOptions o)
            => w.WriteStringValue(v.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
    }
}
