using System;
using Newtonsoft.Json;

namespace EvtalorWin32Adapter
{
    /// <summary>
    /// Reads a duration sent by the front end: a number counts milliseconds, a string is TimeSpan
    /// text ("01:30:00"). Writes TimeSpan text.
    /// </summary>
    public class DurationConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(TimeSpan) || objectType == typeof(TimeSpan?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    return objectType == typeof(TimeSpan) ? TimeSpan.Zero : (object)null;
                case JsonToken.Integer:
                case JsonToken.Float:
                    return TimeSpan.FromMilliseconds(Convert.ToDouble(reader.Value, System.Globalization.CultureInfo.InvariantCulture));
                case JsonToken.String:
                    return TimeSpan.Parse((string)reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                default:
                    throw new JsonSerializationException($"Unexpected {reader.TokenType} for a duration");
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((TimeSpan)value).ToString());
        }
    }
}
