/*
 * A JSON-serializable search hit holding content text and a page number, written under the keys
 * content and page.
 */
using CommonLibrary;
using Newtonsoft.Json;

namespace FastFAR.Core.Classes
{
    public class SearchResult : IJsonSerializable
    {
        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("page")]
        public int Page { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
