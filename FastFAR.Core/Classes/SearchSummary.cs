/*
 * A JSON-serializable summary entry holding a name, a count and a ContentVariant, written under
 * the keys name, count and variant.
 */
using CommonLibrary;
using FastFAR.Core.Utility;
using Newtonsoft.Json;

namespace FastFAR.Core.Classes
{
    public class SearchSummary : IJsonSerializable
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("variant")]
        public ContentVariant Variant { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
