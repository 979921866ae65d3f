// Stand-in for the vendor's UtcDateTimeConverter (JSON converter), used because the vendor
// library is not available here. Writes DateTime / DateTime? as UTC ISO-8601 ("...Z"); nothing
// reads them back.
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace GeniusSports.LiveStats.Core.Serialization
{
    public class UtcDateTimeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            writer.WriteValue(ToUtc((DateTime)value).ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) { throw new NotSupportedException(); }

        // Unspecified kind is taken as already UTC; local times are converted.
        private static DateTime ToUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Local)
                return value.ToUniversalTime();
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }
}
