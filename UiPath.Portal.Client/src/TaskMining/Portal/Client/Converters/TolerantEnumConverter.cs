using System;
using System.Linq;
using Newtonsoft.Json;

namespace TaskMining.Portal.Client.Converters
{
    /// <summary>
    /// Reads an enum from its name (any case) or its number. A name or number the enum does not
    /// hold, or a null, gives the member named Unknown when there is one, else the default value,
    /// instead of failing the whole reply. Writes the member name.
    /// </summary>
    public class TolerantEnumConverter : JsonConverter
    {
        private const string UnknownMemberName = "Unknown";

        public override bool CanConvert(Type objectType)
        {
            var type = Nullable.GetUnderlyingType(objectType) ?? objectType;
            return type.IsEnum;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var isNullable = Nullable.GetUnderlyingType(objectType) != null;
            var enumType = Nullable.GetUnderlyingType(objectType) ?? objectType;

            switch (reader.TokenType)
            {
                case JsonToken.Null:
                case JsonToken.Undefined:
                    return isNullable ? null : GetFallbackValue(enumType);

                case JsonToken.String:
                    var text = reader.Value?.ToString()?.Trim();
                    var name = Enum.GetNames(enumType)
                        .FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
                    if (name != null)
                    {
                        return Enum.Parse(enumType, name);
                    }

                    if (long.TryParse(text, out var parsed))
                    {
                        return FromNumber(enumType, parsed);
                    }

                    return GetFallbackValue(enumType);

                case JsonToken.Integer:
                    return FromNumber(enumType, Convert.ToInt64(reader.Value));

                default:
                    // An object or array in place of the enum: skip it whole.
                    reader.Skip();
                    return GetFallbackValue(enumType);
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteValue(value.ToString());
        }

        private static object FromNumber(Type enumType, long number)
        {
            var value = Enum.ToObject(enumType, number);
            return Enum.IsDefined(enumType, value) ? value : GetFallbackValue(enumType);
        }

        private static object GetFallbackValue(Type enumType)
        {
            var unknown = Enum.GetNames(enumType)
                .FirstOrDefault(n => string.Equals(n, UnknownMemberName, StringComparison.OrdinalIgnoreCase));

            return unknown != null ? Enum.Parse(enumType, unknown) : Activator.CreateInstance(enumType);
        }
    }
}
