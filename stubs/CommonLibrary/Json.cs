// Stand-in for the maker's CommonLibrary (not to be had): JSON serialization helpers, on Newtonsoft.Json.
using System;
using System.IO;
using Newtonsoft.Json;

namespace CommonLibrary
{
    public interface IJsonSerializable
    {
        string ToJson();
    }

    public class JsonBuilder
    {
        private readonly StringWriter text = new StringWriter();
        private readonly JsonTextWriter writer;

        public JsonBuilder()
        {
            writer = new JsonTextWriter(text);
        }

        public JsonBuilder WriteObject(Action<JsonBuilder> writeProperties)
        {
            writer.WriteStartObject();
            writeProperties(this);
            writer.WriteEndObject();
            return this;
        }

        public JsonBuilder WriteProperty(string name, object value)
        {
            writer.WritePropertyName(name);
            writer.WriteValue(value);
            return this;
        }

        public override string ToString()
        {
            writer.Flush();
            return text.ToString();
        }
    }
}
