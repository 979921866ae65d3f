// Stand-in for the vendor's BooleanJsonConverter, used because the vendor library is not
// available here. WriteStyle.TrueFalse writes the JSON literals true / false; nothing reads them
// back.
using System;
using Newtonsoft.Json;

namespace GeniusSports.LiveStats.Core.Serialization
{
    public class BooleanJsonConverter : JsonConverter
    {
        public enum WriteStyle
        {
            TrueFalse
        }

        private readonly WriteStyle _style;

        public BooleanJsonConverter(WriteStyle style)
        {
            _style = style;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(bool) || objectType == typeof(bool?);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
                writer.WriteNull();
            else
                writer.WriteValue((bool)value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) { throw new NotSupportedException(); }
    }
}
