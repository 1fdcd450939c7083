/*
 * A tree node serialized to JSON as id, text, description, icon and nested nodes. The parent link
 * and the flags are excluded from JSON, which keeps the child-to-parent link from looping during
 * serialization.
 */
using System.Collections.Generic;
using CommonLibrary;
using Newtonsoft.Json;

namespace FastFAR.Core.Classes
{
    public class ReferenceItem : IJsonSerializable
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonIgnore] public int ParentId { get; set; }
        [JsonIgnore] public ReferenceItem Parent { get; set; }
        [JsonIgnore] public bool IsTextContent { get; set; }
        [JsonProperty("text")] public string Text { get; set; }

        private string description;

        [JsonProperty("description")]
        public string Description
        {
            get
            {
                // A document node without its own description builds one from its parent's
                // description and caches it. The parent's description may itself be built the same
                // way up the chain, so parent "10/20" and Id 5 give "10/20/5".
                if (IsDocument && Parent != null && string.IsNullOrWhiteSpace(description))
                {
                    var parentDescription = Parent.Description;
                    description = string.Format("{0}/{1}", parentDescription, Id);
                }
                
                return description;
            }
            set { description = value; }
        }

        [JsonProperty("icon")] public string Icon { get; set; }
        [JsonIgnore] public bool IsDocument { get; set; }
        [JsonProperty("nodes")] public List<ReferenceItem> Nodes { get; set; }

        public ReferenceItem()
        {
            Nodes = new List<ReferenceItem>();
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
