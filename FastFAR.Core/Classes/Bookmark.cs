/*
 * A named bookmark with a description and its ancestor bookmarks. BreadcrumbDescription joins the
 * ancestors' names with "/", so names A then B give "A/B", and a null Breadcrumb gives an empty
 * string.
 */
using System.Collections.Generic;
using System.Linq;
using CommonLibrary;
using Newtonsoft.Json;

namespace FastFAR.Core.Classes
{
    public class Bookmark : IJsonSerializable
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("breadcrumb")]
        public IEnumerable<Bookmark> Breadcrumb { get; set; }

        public string BreadcrumbDescription
        {
            get { return Breadcrumb == null ? string.Empty : string.Join("/", Breadcrumb.Select(p => p.Name)); }
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
