/*
 * A JSON-serializable document record made of stored string fields plus computed, output-only
 * properties: a display title, an effective date, and whether a file URL or inline content is
 * present. The computed properties have no setter, so incoming JSON cannot set them.
 * DocumentDownloadStatus and LogoId are plain settable values.
 */
using CommonLibrary;
using FastFAR.Core.Utility;
using Newtonsoft.Json;

namespace FastFAR.Core.Classes
{
    public class Document : IJsonSerializable
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("formattedNameCode")]
        public string FormattedNameCode
        {
            // Null parts concatenate as empty, and Trim strips every space and '-' from both ends,
            // so an empty ChapterTitle leaves no dangling separator. ChapterTitle "Part 1", Name
            // "Rule" and Code "A" give "Part 1 - Rule (A)", while no title and no code give just
            // "Rule". A name that itself ends in '-' loses that character too.
            get { return (ChapterTitle + " - " + (string.IsNullOrWhiteSpace(Code) ? Name : Name + " (" + Code + ")")).Trim(" - ".ToCharArray()); }
        }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("chapterTitle")]
        public string ChapterTitle { get; set; }

        [JsonProperty("applicability")]
        public string Applicability { get; set; }

        [JsonProperty("note")]
        public string Note { get; set; }

        [JsonProperty("office")]
        public string Office { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("abbreviation")]
        public string Abbreviation { get; set; }

        [JsonProperty("relatedRegulations")]
        public string RelatedRegulations { get; set; }

        [JsonProperty("cancels")]
        public string Cancels { get; set; }

        [JsonProperty("changeDescription")]
        public string ChangeDescription { get; set; }

        [JsonProperty("chapterText")]
        public string ChapterText { get; set; }

        [JsonProperty("sectionNumbers")]
        public string SectionNumbers { get; set; }

        [JsonProperty("changeDate")]
        public string ChangeDate { get; set; }

        [JsonProperty("publicationDate")]
        public string PublicationDate { get; set; }

        [JsonProperty("date")]
        public string Date
        {
            // ChangeDate wins when it is non-blank, then PublicationDate, otherwise empty; a
            // whitespace-only value counts as missing.
            get { return string.IsNullOrWhiteSpace(ChangeDate) ? string.IsNullOrWhiteSpace(PublicationDate) ? string.Empty : PublicationDate : ChangeDate; }
        }

        [JsonProperty("size")]
        public string Size { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("hasFile")]
        public bool HasFile
        {
            get { return !string.IsNullOrWhiteSpace(Url); }
        }

        [JsonProperty("hasContent")]
        public bool HasContent
        {
            get { return !string.IsNullOrWhiteSpace(Content); }
        }

        [JsonProperty("documentDownloadStatus")]
        public DocumentDownloadStatus DocumentDownloadStatus { get; set; }

        [JsonProperty("logoId")]
        public int LogoId { get; set; }
        
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
