using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace DataObjects
{
    /// <summary>
    /// Writes an enum value as the name of its first declared member, so a value that several
    /// spellings share is always written with the same name. Reads any member name (exact first,
    /// then ignoring case) or a number; an empty or unknown name reads as the value 0.
    /// </summary>
    public class EnumNameJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (Nullable.GetUnderlyingType(objectType) ?? objectType).IsEnum;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            FieldInfo field = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
                .OrderBy(f => f.MetadataToken)
                .FirstOrDefault(f => f.GetValue(null).Equals(value));
            if (field != null)
                writer.WriteValue(field.Name);
            else
                writer.WriteValue(Convert.ToInt64(value));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            Type enumType = Nullable.GetUnderlyingType(objectType) ?? objectType;
            if (reader.TokenType == JsonToken.Null)
                return objectType == enumType ? Activator.CreateInstance(enumType) : null;
            if (reader.TokenType == JsonToken.Integer)
                return Enum.ToObject(enumType, Convert.ToInt64(reader.Value));

            string text = Convert.ToString(reader.Value);
            object result;
            if (Enum.TryParse(enumType, text, false, out result) || Enum.TryParse(enumType, text, true, out result))
                return result;
            return Activator.CreateInstance(enumType);
        }
    }
}
