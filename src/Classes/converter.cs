/*
 * Holds the Newtonsoft.Json settings shared by the API model classes, plus a converter that reads
 * and writes long values as JSON strings. The settings do not interpret "$"-prefixed metadata
 * properties. They also keep date strings unparsed by the reader, so the IsoDateTimeConverter can
 * turn them into dates, taking values without an offset as UTC.
 */
using Newtonsoft.Json;
using System.Globalization;
using Newtonsoft.Json.Converters;

namespace Drasavex.Classes
{
    internal static class Converter
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
            },
        };
    }

    internal class ParseStringConverter : JsonConverter
    {
        public override bool CanConvert(System.Type t) => t == typeof(long) || t == typeof(long?);

        public override object ReadJson(JsonReader reader, System.Type t, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var value = serializer.Deserialize<string>(reader);
            long l;
            // Example: the string "42" reads as 42, while "4x" or an empty string throws.
            if (long.TryParse(value, out l))
                return l;
            throw new System.Exception("Cannot unmarshal type long");
        }

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }
            var value = (long)untypedValue;
            // The inverse of ReadJson: 42 is written as the JSON string "42".
            serializer.Serialize(writer, value.ToString());
            return;
        }

        public static readonly ParseStringConverter Singleton = new ParseStringConverter();
    }
}
