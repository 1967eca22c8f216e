/*
 * Newtonsoft converter that writes a bool as the number 1 or 0 and reads several textual forms
 * back as a bool.
 */
using System;
using Newtonsoft.Json;

namespace weldeLix.Tools
{
    public class JsonBooleanConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                // A null value is written as 0.
                writer.WriteValue(0);
            }
            else
            {
                bool val = (bool)value;
                writer.WriteValue((val ? 1 : 0));
            }
        }


        public override object ReadJson(JsonReader reader, Type objectType
            , object existingValue, JsonSerializer serializer)
        {
            if (reader == null || reader.TokenType == JsonToken.Null) return false;
            // The token text is lowercased and trimmed before matching, so " Yes " gives true,
            // while "2" or "no" give false.
            switch (reader.Value.ToString().ToLower().Trim())
            {
                case "true":
                case "yes":
                case "y":
                case "1":
                case "si":
                case "s":
                    return true;
                default:
                    // If it's not one of the above recognised values, nothing else to do but return false
                    return false;
            }
        }

        public override bool CanConvert(Type objectType)
        {
            // Only exact bool is handled; bool? does not match this check.
            if (objectType == typeof(bool))
            {
                return true;
            }

            return false;
        }
    }
}
