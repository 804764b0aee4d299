/*
 * Provides two System.Text.Json converters. One passes Newtonsoft JToken values through as raw
 * JSON text. The other writes an Exception as a small Type/Message/StackTrace object and reads
 * back only its message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace CYTANIX.PF.Utilities
{
    /// <summary>
    /// 让 System.Text.Json（CAP 的消息序列化）按原样读写 Newtonsoft 的 JToken
    /// </summary>
    public class JTokenJsonConverter : JsonConverter<JToken>
    {
        /// <summary>
        /// Overridden so that JObject, JArray, JValue and other subclasses also use this converter,
        /// not only the exact JToken type.
        /// </summary>
        public override bool CanConvert(Type typeToConvert) => typeof(JToken).IsAssignableFrom(typeToConvert);

        public override JToken Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            // The value is captured as raw JSON and parsed again by Newtonsoft, e.g. {"a":1}
            // becomes a JObject with a=1.
            return JToken.Parse(document.RootElement.GetRawText());
        }

        public override void Write(Utf8JsonWriter writer, JToken value, JsonSerializerOptions options)
        {
            // Written compactly, without indentation, as a single raw value.
            writer.WriteRawValue(value.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}

namespace CYTANIX.PF.Utilities
{
    /// <summary>
    /// 异常在消息里只写类型、消息与堆栈
    /// </summary>
    public class ExceptionJsonConverter : JsonConverter<Exception>
    {
        public override bool CanConvert(Type typeToConvert) => typeof(Exception).IsAssignableFrom(typeToConvert);

        public override Exception Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            // Returns a plain Exception and does not restore the original type or stack trace; a
            // missing Message property throws.
            return new Exception(document.RootElement.GetProperty("Message").GetString());
        }

        public override void Write(Utf8JsonWriter writer, Exception value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("Type", value.GetType().FullName);
            writer.WriteString("Message", value.Message);
            // StackTrace is null for an exception that was never thrown, and that writes a JSON
            // null.
            writer.WriteString("StackTrace", value.StackTrace);
            writer.WriteEndObject();
        }
    }
}
