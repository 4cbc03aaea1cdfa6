using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// The converter applies to string values only. Reading passes the raw token through, so
    /// "&amp;quot;" written here is not turned back into quotes.
    /// </summary>
    public class HtmlContentConverter : JsonConverter
    {
        private static string Sanitize(string input)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(input))
                return input;

            // Remove control characters (ASCII 00-1F)
            return Regex.Replace(input, @"[\u0000-\u001F]", "");
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Just return the raw value
            return reader.Value;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // Only strings containing both "<" and ">" are altered. For example, <p class="x">
            // becomes <p class=&quot;x&quot;>, and tabs or newlines are removed. Other strings are
            // written as-is.
            string contentToWrite = (string)value;

            // Check if the string contains HTML
            if (contentToWrite.Contains("<") && contentToWrite.Contains(">"))
            {
                // Replace quotes but keep HTML intact for editing
                contentToWrite = Sanitize(contentToWrite.Replace("\"", "&quot;"));
                // Don't encode the string itself - let JSON.NET handle normal escaping
            }

            // Write the (possibly modified) string
            writer.WriteValue(contentToWrite);
        }
    }
}
