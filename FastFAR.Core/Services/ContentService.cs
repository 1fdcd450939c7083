/*
 * Builds the HTML the reader shows and runs its searches. GetReferenceItems assembles the
 * top-level navigation list from three content services created in the constructor. Content paths
 * are routed by their root keyword (GOHOME, FARTOP, DEFTOP, AVTOP or TSOTOP) to the matching
 * service for content, titles and documents, and every FARTOP or DEFTOP page is prefixed with a
 * breadcrumb built from the same path. Search sends SQL with ? placeholders through the
 * persistence layer to the FAR section, dictionary and document full-text tables, and pages
 * results 1000 rows at a time. On the first page, direct section-number or document-code matches
 * are put in front, and every hit is wrapped in highlight markup chosen by a user setting. Icons
 * are read lazily from embedded resources and cached as base64 strings.
 */
using CommonLibrary.Extensions;
using FastFAR.Core.Classes;
using FastFAR.Core.Contracts.Persistence;
using FastFAR.Core.Repositories;
using FastFAR.Core.Services.Content;
using FastFAR.Core.Utility;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FastFAR.Core.Services
{
    /// <summary>
    /// Keeps one FAR, one dictionary and one library content service for its whole lifetime, so
    /// every call routed through this class reuses the same service instances and their state.
    /// </summary>
    public class ContentService
    {
        /// <summary>
        /// Used directly by the search queries in this class; each RunQuery call passes SQL with ?
        /// placeholders and an object array whose items fill those placeholders in order.
        /// </summary>
        private IDSPersistence persistence;
        private UserSettingRepository userSettingsRepository;
        private BookmarkRepository bookmarkRepository;

        private FARContentService farContentService;
        private DEFContentService defContentService;
        private ALContentService alContentService;
        private DocumentService documentService;
        private ApplicationData applicationData;
        private DataManager dataManager;

        /// <summary>
        /// Filled by GetReferenceItems and set back to null by ClearReferenceItems; because
        /// ClearReferenceItems calls Clear on it, GetReferenceItems has to run first.
        /// </summary>
        private List<ReferenceItem> referenceItems;

        /// <summary>
        /// Backing caches for the lazy icon properties at the end of the class; a null or empty
        /// value means the resource has not been read yet.
        /// </summary>
        private string home_icon;
        private string far_home_icon;
        private string def_home_icon;
        private string al_home_icon;
        private string tso_home_icon;

        public ContentService(IDSPersistence persistence, ApplicationData applicationData, 
            DataManager dataManager, UserSettingRepository userSettingsRepository, 
            BookmarkRepository bookmarkRepository, DocumentService documentService)
        {
            this.persistence = persistence;
            this.applicationData = applicationData;
            this.dataManager = dataManager;
            this.userSettingsRepository = userSettingsRepository;
            this.bookmarkRepository = bookmarkRepository;
            this.documentService = documentService;

            // The sub-services are created here rather than passed in, and each one receives the
            // same persistence and repositories this instance was given, so they all read the same
            // data store.
            farContentService = new FARContentService(persistence, userSettingsRepository, bookmarkRepository);
            defContentService = new DEFContentService(persistence, bookmarkRepository);
            alContentService = new ALContentService(persistence, applicationData);
        }

        public void Initialize()
        {
            // Only the library service is initialized here; the FAR and dictionary services get no
            // such call, so this must run before library or AC content is requested.
            alContentService.Initialize();
        }

        /// <summary>
        /// Builds the navigation list in a fixed order: Home, FAR tree, dictionaries, Aviation
        /// Library, ACs/ADs/TSOs, cloud sync, updates. If a progress callback is given, it receives
        /// Working, a message and -1 before each of the four content sections. The list is stored
        /// in referenceItems and also returned, so a later ClearReferenceItems empties the very
        /// list the caller holds.
        /// </summary>
        public IEnumerable<ReferenceItem> GetReferenceItems(Action<UpdateStatus, string, int> progressAction = null)
        {
            referenceItems = new List<ReferenceItem>();
            var hasItemsReady = false;

            referenceItems.Add(GetHome());
            // Set to true right after Home is added, so the FAR and dictionary services always
            // receive true.
            hasItemsReady = true;

            if (progressAction != null)
            {
                progressAction(UpdateStatus.Working, "Updating Federal Aviation Regulations (CFR 14) ...", -1);
            }
            referenceItems.Add(farContentService.GetContentItems(hasItemsReady));

            if (progressAction != null)
            {
                progressAction(UpdateStatus.Working, "Updating Aviation Dictionaries ...", -1);
            }
            referenceItems.Add(defContentService.GetContentItems(hasItemsReady));

            if (progressAction != null)
            {
                progressAction(UpdateStatus.Working, "Updating Aviation Library ...", -1);
            }
            // The same library service serves two sections; the DocumentType argument chooses
            // between the library tree and the AC/AD/TSO tree.
            referenceItems.Add(alContentService.GetContentItems(DocumentType.AviationLibrary));

            if (progressAction != null)
            {
                progressAction(UpdateStatus.Working, "Updating ACs, ADs, TSOs, etc...", -1);
            }
            referenceItems.Add(alContentService.GetContentItems(DocumentType.AC));

            // The cloud and update entries come after all content sections, and no progress
            // message is sent for them.
            referenceItems.Add(GetCloud());
            referenceItems.Add(GetUpdates());
            return referenceItems;
        }

        public void ClearReferenceItems()
        {
            // Clear runs before the field is set to null, so any caller still holding the
            // enumerable returned by GetReferenceItems sees it become empty.
            referenceItems.Clear();
            referenceItems = null;
        }

        /// <summary>
        /// Only three roots produce HTML here. GOHOME returns the home list as it is, with no
        /// breadcrumb and no cleanup. FARTOP and DEFTOP content is cleaned, then placed after a
        /// breadcrumb for the same path inside a content-from-path div. AVTOP, TSOTOP and any other
        /// root give an empty string, since documents are fetched through GetDocumentsForPath
        /// instead.
        /// </summary>
        public string GetContentForPath(ContentPath contentPath)
        {
            string content = string.Empty;

            switch (contentPath.Root)
            {
                case "GOHOME":
                    return GetHomeContent();
                case "FARTOP":
                    content = farContentService.GetContent(contentPath);
                    break;
                case "DEFTOP":
                    content = defContentService.GetContent(contentPath);
                    break;
                default:
                    return string.Empty;
            }

            // Cleanup runs only on the service content, not on the breadcrumb HTML that is added
            // next.
            content = CleanupContent(content);

            return GetBreadcrumb(contentPath) + "<div class='content-from-path'>" + content + "</div>";
        }

        /// <summary>
        /// Each href is a root keyword that is passed back as a content path when clicked; per
        /// GetContentType, FARTOP and DEFTOP render as HTML, while AVTOP and TSOTOP switch to the
        /// document view.
        /// </summary>
        private string GetHomeContent()
        {
                        var html = new StringBuilder();
            html.AppendLine("<UL TYPE=DISC style='list-style-type:none; padding-left: 10px;'>");
            html.AppendLine("<LI><div class='home-item FAR'></div><A class='content-reference-item' href='FARTOP'>Federal Aviation Regulations (CFR 14)</A></LI>");
            html.AppendLine("<LI><div class='home-item AD'></div><A class='content-reference-item' href='DEFTOP'>Aviation Dictionaries</A></LI>");
            html.AppendLine("<LI><div class='home-item AL'></div><A class='content-reference-item' href='AVTOP'>Aviation Library</A></LI>");
            html.AppendLine("<LI><div class='home-item AC'></div><A class='content-reference-item' href='TSOTOP'>ACs, ADs, TSOs, etc...</A></LI>");
            html.AppendLine("</UL>");

            return html.ToString();
        }

        /// <summary>
        /// Only the two library roots have documents; every other root, including FARTOP and
        /// DEFTOP, gets an empty list rather than null.
        /// </summary>
        public IEnumerable<Document> GetDocumentsForPath(ContentPath contentPath, DocumentType documentType)
        {
            var root = contentPath.Root;

            // Both roots go to the same library service, and the documentType argument tells it
            // which kind of document to return.
            if (root == "AVTOP" || root == "TSOTOP")
            {
                return alContentService.GetDocuments(contentPath, documentType);
            }

            return new List<Document>();
        }

        /// <summary>
        /// Replaces each of the characters €, â, ‰ and œ with a space, in four separate passes; no
        /// other character is changed, and a null content would throw because Replace is called on
        /// it.
        /// </summary>
        public string CleanupContent(string content)
        {
            return content.Replace("€", " ").Replace("â", " ").Replace("‰", " ").Replace("œ", " ");
        }

        /// <summary>
        /// Runs the combined FAR and dictionary search on a thread-pool task and returns one HTML
        /// page. The page holds the title, then the count header, then the CSS, then the FAR hits,
        /// then the dictionary hits. No LIMIT applies here, and the direct section-number lookup
        /// used by the paged search is not called.
        /// </summary>
        public async Task<string> SearchAsync(string searchTerm)
        {
            return await Task.Run(() =>
            {
                // The lambda reassigns the captured parameter, so the SQL parameters, the
                // highlighting and the encoded title below all use the term with double quotes
                // turned into single quotes.
                searchTerm = searchTerm.Replace("\"", "'");
                var likeTerm = "%" + searchTerm + "%";
                var sql = "SELECT FAR_SECTION.*, FAR_PART.CHAPTERID as CHAPTERID ";
                sql += "FROM (FAR_SECTION INNER JOIN FAR_PART ON FAR_SECTION.PARTID = FAR_PART.PID) ";
                // BODY is matched as a contains pattern (%term%), while SECTION must equal the raw
                // term, so a query that is exactly a section number also returns that section.
                sql += "WHERE (BODY LIKE (?) OR SECTION = ?) ";
                // Only sections flagged as downloaded are searched, so content that is not on the
                // device never appears in the results.
                sql += "AND FAR_SECTION.DOWNLOADED=1 ORDER BY FAR_SECTION.PID";

                var records = persistence.RunQuery(sql, new object[] { likeTerm, searchTerm });

                var sb = new StringBuilder();

                sb.Append(GetCSS());

                if (records.Count != 0)
                {
                    sb.AppendLine("<div class='search-result-section' search-id='far'>Federal Aviation Regulations results</div>");
                }

                // The FAR count is saved here because records is reused for the dictionary query
                // below.
                int farResultCount = records.Count;

                foreach (DSGenericRecord record in records)
                {
                    // The section number and its description, cut by Truncate(60), are highlighted
                    // as one string, so a term that matches either part is marked.
                    var sectionText = HighlightText(string.Format("{0}&nbsp; &nbsp;{1}", record["Section"], record["Description"].ToString().Truncate(60)), searchTerm);
                    // The link follows the FAR tree path FARTOP/chapter/part/section; for example,
                    // CHAPTERID 1, PartID 91 and PID 500 give FARTOP/1/91/500.
                    var description = string.Format("{0}/{1}/{2}/{3}", "FARTOP", record["CHAPTERID"], record["PartID"], record["PID"]);

                    sb.Append("<P><A class='content-reference-item' href='" + description + "'>Section &nbsp" + sectionText + "</A><BR>");
                    sb.Append("<P>" + HighlightText(record["Body"].ToString().Truncate(150), searchTerm) + "</P>");
                }

                sql = "SELECT TermID, Term, DefinitionID, SourceID, Source, Definition ";
                sql += "FROM (tblDefSources INNER JOIN tblDefinitions ON tblDefSources.ID=tblDefinitions.SourceID) ";
                sql += "INNER JOIN (tblTerms INNER JOIN tblTermsDefinitions ON tblTerms.ID=tblTermsDefinitions.TermID) ON tblDefinitions.ID=tblTermsDefinitions.DefinitionID ";
                sql += "WHERE Term LIKE ? OR Definition LIKE ? ";
                sql += "ORDER BY lower(Term), lower(Source)";

                records = persistence.RunQuery(sql, new object[] { likeTerm, likeTerm });
                int dictionaryResultCount = records.Count;

                if (records.Count != 0)
                {
                    sb.AppendLine("<div class='search-result-section' search-id='ag'>Aviation Dictionary results</div>");
                }


                foreach (DSGenericRecord record in records)
                {
                    // The term's first character, upper-cased, picks the alphabet bucket of the
                    // dictionary tree; any non-letter goes to Other. For example, 'apron' gives A
                    // and '747' gives Other. Substring(0, 1) throws on an empty term.
                    var termLetter = record["Term"].ToString().ToUpperInvariant().Substring(0, 1);
                    termLetter = char.IsLetter(termLetter.ToCharArray().First()) ? termLetter : "Other";

                    // The dictionary link has the form DEFTOP/source/letter/term, matching the
                    // path segments that ShouldAddAlphabetNode and GetAlphabetNode expect.
                    var description = string.Format("{0}/{1}/{2}/{3}", "DEFTOP", record["SourceID"], termLetter, record["TermID"]);
                    sb.AppendLine(string.Format("<A class='content-reference-item' href='{0}'>{1}</A>&nbsp;&nbsp;<div style='font-size:7pt; display:inline-block;'>Source: {2}</div><BR>", description, HighlightText(record["Term"].ToString(), searchTerm), record["Source"]));
                    sb.AppendLine(HighlightText(record["Definition"].ToString(), searchTerm) ?? "");
                    sb.AppendLine("<BR/><BR/>");
                }
                // The counts are known only after both loops, so they are inserted at the front
                // now; the title inserted next goes in front of them.
                sb.Insert(0, string.Format("<div class='search-count-title'>FAR<a class='search-link' search-id='far'>{0} results</a></div><div class='search-count-title'>AD<a class='search-link' search-id='ag'>{1} results</a></div>", farResultCount, dictionaryResultCount));
                // The term is HTML-encoded for the title; the highlighted snippets above insert it
                // through the highlight template instead.
                sb.Insert(0, "<div class='search-result-title'>Search results <span style='font-size:24px'>for</span><span style='font-size:24px; background-color:#f8e81c; padding:1px 4px; margin-left:6px;'>" + System.Net.WebUtility.HtmlEncode(searchTerm) + "</div>");

                return sb.ToString();
            });
        }

        /// <summary>
        /// Returns one page of results for a single variant; an unrecognised variant gives an empty
        /// SearchResult, not null.
        /// </summary>
        public async Task<SearchResult> GetSearchContentAsync(string searchTerm, ContentVariant contentVariant, int pageNumber)
        {
            switch(contentVariant)
            {
                case ContentVariant.FAR:
                    return await GetFARSearchContentAsync(searchTerm, pageNumber);

                case ContentVariant.DEF:
                    return await GetDEFSearchContentAsync(searchTerm, pageNumber);

                case ContentVariant.AD:
                    return await GetADSearchContentAsync(searchTerm, pageNumber);

                case ContentVariant.AL:
                    return await GetALSearchContentAsync(searchTerm, pageNumber);

                case ContentVariant.AC:
                    return await GetACSearchContentAsync(searchTerm, pageNumber);

                case ContentVariant.TSO:
                    return await GetTSOSearchContentAsync(searchTerm, pageNumber);

                default:
                    return new SearchResult();
            }
        }

        /// <summary>
        /// Renders one page of dictionary hits with the same link and bucket rules as SearchAsync;
        /// each entry here ends with closing list and paragraph tags and one BR instead of two.
        /// </summary>
        private async Task<SearchResult> GetDEFSearchContentAsync(string searchTerm, int pageNumber)
        {
            return await Task.Run(() =>
            {
                var records = GetAviationDictionariesSearchRecords(searchTerm, pageNumber);

                var sb = new StringBuilder();

                foreach (DSGenericRecord record in records)
                {
                    var termLetter = record["Term"].ToString().ToUpperInvariant().Substring(0, 1);
                    termLetter = char.IsLetter(termLetter.ToCharArray().First()) ? termLetter : "Other";

                    var description = string.Format("{0}/{1}/{2}/{3}", "DEFTOP", record["SourceID"], termLetter, record["TermID"]);
                    sb.AppendLine(string.Format("<A class='content-reference-item' href='{0}'>{1}</A>&nbsp;&nbsp;<div style='font-size:7pt; display:inline-block;'>Source: {2}</div><BR>", description, HighlightText(record["Term"].ToString(), searchTerm), record["Source"]));
                    sb.AppendLine(HighlightText(record["Definition"].ToString(), searchTerm) ?? "");
                    sb.AppendLine("</OL></UL></P><BR/>");
                }
                return new SearchResult()
                {
                    Content = sb.ToString(),
                    Page = pageNumber
                };
            });
        }

        /// <summary>
        /// Renders one page of FAR hits; on page 0, GetFARSearchRecords has already put the direct
        /// section-number matches first, so they appear above the full-text hits.
        /// </summary>
        private async Task<SearchResult> GetFARSearchContentAsync(string searchTerm, int pageNumber)
        {
            return await Task.Run(() =>
            {
                var records = GetFARSearchRecords(searchTerm, pageNumber);
                var sb = new StringBuilder();
                foreach (DSGenericRecord record in records)
                {
                    var sectionText = HighlightText(string.Format("{0}&nbsp; &nbsp;{1}", record["Section"], record["Description"].ToString().Truncate(60)), searchTerm);
                    var description = string.Format("{0}/{1}/{2}/{3}", "FARTOP", record["CHAPTERID"], record["PartID"], record["PID"]);

                    sb.Append("<P><A class='content-reference-item' href='" + description + "'>Section &nbsp" + sectionText + "</A><BR>");
                    sb.Append("<P>" + HighlightText(record["Body"].ToString().Truncate(150), searchTerm) + "</P>");
                }

                return new SearchResult()
                {
                    Content = sb.ToString(),
                    Page = pageNumber
                };
            });
        }

        /// <summary>
        /// The four document variants differ only in the DocumentType, which filters the SQL and
        /// picks the AVTOP or TSOTOP root of each link in RenderDocumentRecords.
        /// </summary>
        private async Task<SearchResult> GetADSearchContentAsync(string searchTerm, int pageNumber) 
        {
            return await Task.Run(() =>
            {
                var records = GetADSearchRecords(searchTerm, pageNumber);

                return new SearchResult()
                {
                    Content = RenderDocumentRecords(records, searchTerm, DocumentType.AD),
                    Page = pageNumber
                };
            });
        }

        private async Task<SearchResult> GetTSOSearchContentAsync(string searchTerm, int pageNumber)
        {
            return await Task.Run(() =>
            {
                var records = GetTSOSearchRecords(searchTerm, pageNumber);

                return new SearchResult()
                {
                    Content = RenderDocumentRecords(records, searchTerm, DocumentType.TSO),
                    Page = pageNumber
                };
            });
        }

        private async Task<SearchResult> GetALSearchContentAsync(string searchTerm, int pageNumber)
        {
            return await Task.Run(() =>
            {
                var records = GetAviationLibrarySearchRecords(searchTerm, pageNumber);

                return new SearchResult()
                {
                    Content = RenderDocumentRecords(records, searchTerm, DocumentType.AviationLibrary),
                    Page = pageNumber
                };
            });
        }

        private async Task<SearchResult> GetACSearchContentAsync(string searchTerm, int pageNumber)
        {
            return await Task.Run(() =>
            {
                var records = GetACSearchRecords(searchTerm, pageNumber);

                return new SearchResult()
                {
                    Content = RenderDocumentRecords(records, searchTerm, DocumentType.AC),
                    Page = pageNumber
                };
            });
        }

        /// <summary>
        /// Turns document search rows into link plus snippet paragraphs. Rows from the
        /// document-code query have a DocCode column and show as 'title (code)'; full-text rows
        /// show as 'Page n - title'. For example, PropertyValue 'Weight and Balance' with
        /// PageNumber 12 renders 'Page 12 - Weight and Balance'. The snippet is the row's Text
        /// column cut by Truncate(150).
        /// </summary>
        private string RenderDocumentRecords(DSGenericRecordList records, string searchTerm, DocumentType documentType)
        {
            var sb = new StringBuilder();

            foreach (DSGenericRecord record in records)
            {
                var sectionText = string.Empty;

                // Only the first-page document-code query in GetDocumentsSearchRecords aliases a
                // column as DocCode, so this key tells the two kinds of row apart.
                if (record.ContainsKey("DocCode"))
                {
                    sectionText = string.Format("{0} ({1})", record["PropertyValue"].ToString().Truncate(60), record["DocCode"]);
                }
                else
                {
                    sectionText = string.Format("Page {0} - {1}", record["PageNumber"], record["PropertyValue"].ToString().Truncate(60));
                }

                var highlightedSectionText = HighlightText(sectionText, searchTerm);
                // The link is the document's parent chain under AVTOP or TSOTOP; DocumentID goes
                // through its string form, so a non-numeric value would throw.
                var description = GetDescriptionByDocumentId(Convert.ToInt32(record["DocumentID"].ToString()), documentType) ?? "";

                sb.Append("<P><A class='content-reference-item' href='" + description + "'>" + highlightedSectionText + "</A><BR>");
                sb.Append("<P>" + HighlightText(record["Text"].ToString().Truncate(150), searchTerm) + "</P>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Counts hits per category for the summary list, with no paging; a category with zero hits
        /// is left out. The FAR and dictionary queries run only when their variant or All is
        /// requested. The document query always runs once, and its rows are split by DocType into
        /// AL, AC, AD and TSO counts.
        /// </summary>
        public async Task<IEnumerable<SearchSummary>> GetSearchSummaryAsync(string searchTerm, SearchVariant searchVariant)
        {
            return await Task.Run(() =>
            {
                var summaries = new List<SearchSummary>();
                DSGenericRecordList records;

                if (searchVariant == SearchVariant.All || searchVariant == SearchVariant.FAR)
                {
                    // The unpaged call (pageNumber -1) counts every full-text row plus any direct
                    // section matches that GetFARSearchRecords puts in front.
                    records = GetFARSearchRecords(searchTerm);
                    if (records.Count() != 0)
                    {
                        summaries.Add(new SearchSummary()
                        {
                            Name = "CFR 14",
                            Count = records.Count(),
                            Variant = ContentVariant.FAR
                        });
                    }
                }

                if (searchVariant == SearchVariant.All || searchVariant == SearchVariant.DEF)
                {
                    records = GetAviationDictionariesSearchRecords(searchTerm);
                    if (records.Count() != 0)
                    {
                        summaries.Add(new SearchSummary()
                        {
                            Name = "Aviation Dictionaries",
                            Count = records.Count(),
                            Variant = ContentVariant.DEF
                        });
                    }
                }

                // Document counts are row counts: each matching full-text row counts once, and
                // every document-code match adds one more row for its document.
                var documentRecords = GetDocumentsSearchRecords(searchTerm);

                // DocType comes back as a database value, so it is converted to int before it is
                // compared with the enum's numeric value.
                var filteredRecords = documentRecords.Where(d => Convert.ToInt32(d["DocType"]) == (int)DocumentType.AviationLibrary).ToList();
                if (searchVariant == SearchVariant.All || searchVariant == SearchVariant.AL)
                {
                    if (filteredRecords.Count() != 0)
                    {
                        summaries.Add(new SearchSummary()
                        {
                            Name = "Aviation Library",
                            Count = filteredRecords.Count(),
                            Variant = ContentVariant.AL
                        });
                    }
                }

                filteredRecords = documentRecords.Where(d => Convert.ToInt32(d["DocType"]) == (int)DocumentType.AC).ToList();
                if (searchVariant == SearchVariant.All || searchVariant == SearchVariant.AC)
                {
                    if (filteredRecords.Count() != 0)
                    {
                        summaries.Add(new SearchSummary()
                        {
                            Name = "AC",
                            Count = filteredRecords.Count(),
                            Variant = ContentVariant.AC
                        });
                    }
                }

                filteredRecords = documentRecords.Where(d => Convert.ToInt32(d["DocType"]) == (int)DocumentType.AD).ToList();
                if (searchVariant == SearchVariant.All || searchVariant == SearchVariant.AD)
                {
                    if (filteredRecords.Count() != 0)
                    {
                        summaries.Add(new SearchSummary()
                        {
                            Name = "AD",
                            Count = filteredRecords.Count(),
                            Variant = ContentVariant.AD
                        });
                    }
                }

                filteredRecords = documentRecords.Where(d => Convert.ToInt32(d["DocType"]) == (int)DocumentType.TSO).ToList();
                if (searchVariant == SearchVariant.All || searchVariant == SearchVariant.TSO)
                {
                    if (filteredRecords.Count() != 0)
                    {
                        summaries.Add(new SearchSummary()
                        {
                            Name = "TSO",
                            Count = filteredRecords.Count(),
                            Variant = ContentVariant.TSO
                        });
                    }
                }

                return summaries;
            });
        }

        /// <summary>
        /// A pageNumber of -1 means no paging; otherwise page n returns up to 1000 rows starting at
        /// n*1000, so page 2 uses LIMIT 1000 OFFSET 2000. Rows come in FAR_SECTION.PID order, which
        /// keeps the pages stable between calls.
        /// </summary>
        private DSGenericRecordList GetFARSearchRecords(string searchTerm, int pageNumber = -1)
        {
            var sqlPage = pageNumber == -1 ? "" : string.Format("LIMIT 1000 OFFSET {0}", pageNumber * 1000);

            var sql = new StringBuilder()
                 .AppendLine("SELECT FAR_SECTION.*, FAR_PART.CHAPTERID as CHAPTERID")
                 .AppendLine("FROM (FAR_SECTION INNER JOIN FAR_PART ON FAR_SECTION.PARTID = FAR_PART.PID)")
                 .AppendLine("WHERE (BODY LIKE (?) OR SECTION = ?)")
                 .AppendLine("AND FAR_SECTION.DOWNLOADED=1 ORDER BY FAR_SECTION.PID")
                 .AppendLine(sqlPage).ToString();

            var likeTerm = "%" + searchTerm + "%";
            var list = persistence.RunQuery(sql, new object[] { likeTerm, likeTerm });
            // Direct matches are added only to unpaged and first-page results, so they appear once
            // at the top. They are inserted in front of the rows, so page 0 can hold more than
            // 1000 rows.
            if (pageNumber == -1 || pageNumber == 0)
            {
                // When local datastore has FAR values, insert as first records of data set
                var farSearchDirectAccess = GetFARSearchDirectAccess(searchTerm);

                if (farSearchDirectAccess != null && farSearchDirectAccess.Count > 0)
                {
                    list.InsertRange(0, farSearchDirectAccess);
                }
            }

            return list;
        }

        /// <summary>
        /// Reduces a query such as 'FAR Part 91.103' to its digits and dots ('91.103') and returns
        /// downloaded sections whose SECTION contains that text. It returns null when nothing
        /// numeric is left, for example for 'airspace'.
        /// </summary>
        private DSGenericRecordList GetFARSearchDirectAccess(string searchTerm)
        {
            // Prevent possible double spaces due to Replacing, below
            searchTerm = Regex.Replace(searchTerm, " {2,}", " ");

            // Phrases that contain 14 are removed whole, so the title number does not join the
            // section number: '14 CFR 91.103' gives ' 91.103', not '1491.103'. Longer forms come
            // before the shorter ones they contain, for example '14 CFR' before 'CFR' and '§§'
            // before '§'. Matching ignores case.
            searchTerm = searchTerm
                .ReplaceString("FAR", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("F.A.R.", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("CFR 14", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("14 CFR", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("C.F.R. 14", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("14 C.F.R.", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("C.F.R. §§14", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("C.F.R. §14", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("CFR §§14", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("CFR §14", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("Part", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("CFR", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("C.F.R", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("§§", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("§", string.Empty, StringComparison.InvariantCultureIgnoreCase);
            // Removes everything except digits and dots, then trims dots at either end; for
            // example, ' 91.103.' becomes '91.103'.
            searchTerm = Regex.Replace(searchTerm, "[^0-9.]", string.Empty)
                    .Trim(new char[] { '.' })
                    .Trim();
            if (string.IsNullOrWhiteSpace(searchTerm))
                return null;

            var sql = new StringBuilder()
                .AppendLine("SELECT FAR_SECTION.*, FAR_PART.CHAPTERID as CHAPTERID")
                .AppendLine("FROM (FAR_SECTION INNER JOIN FAR_PART ON FAR_SECTION.PARTID = FAR_PART.PID)")
                .AppendLine("WHERE SECTION LIKE ?")
                .AppendLine("AND FAR_SECTION.DOWNLOADED=1 ORDER BY FAR_SECTION.PID").ToString();

            // This is a contains match, so '91.1' also finds sections such as '91.103' and
            // '91.117'.
            return persistence.RunQuery(sql, new object[] { "%" + searchTerm + "%" });
        }

        /// <summary>
        /// Uses the same paging rule as GetFARSearchRecords. It returns term and definition pairs
        /// where either text contains the term, sorted without regard to case by term and then by
        /// source.
        /// </summary>
        private DSGenericRecordList GetAviationDictionariesSearchRecords(string searchTerm, int pageNumber = -1)
        {
            var sqlPage = pageNumber == -1 ? "" : string.Format("LIMIT 1000 OFFSET {0}", pageNumber * 1000);

            var sql = new StringBuilder()
                .AppendLine("SELECT TermID, Term, DefinitionID, SourceID, Source, Definition")
                .AppendLine("FROM (tblDefSources INNER JOIN tblDefinitions ON tblDefSources.ID=tblDefinitions.SourceID)")
                .AppendLine("INNER JOIN (tblTerms INNER JOIN tblTermsDefinitions ON tblTerms.ID=tblTermsDefinitions.TermID) ON tblDefinitions.ID=tblTermsDefinitions.DefinitionID")
                .AppendLine("WHERE Term LIKE ? OR Definition LIKE ? ORDER BY lower(Term), lower(Source)")
                .AppendLine(sqlPage).ToString();
            var likeTerm = "%" + searchTerm + "%";
            return persistence.RunQuery(sql, new object[] { likeTerm, likeTerm });
        }

        /// <summary>
        /// The four wrappers below differ only in the DocumentType passed to the paged document
        /// search.
        /// </summary>
        private DSGenericRecordList GetAviationLibrarySearchRecords(string searchTerm, int pageNumber)
        {
            return GetDocumentsSearchRecords(searchTerm, DocumentType.AviationLibrary, pageNumber);
        }

        private DSGenericRecordList GetACSearchRecords(string searchTerm, int pageNumber)
        {
            return GetDocumentsSearchRecords(searchTerm, DocumentType.AC, pageNumber);
        }

        private DSGenericRecordList GetTSOSearchRecords(string searchTerm, int pageNumber)
        {
            return GetDocumentsSearchRecords(searchTerm, DocumentType.TSO, pageNumber);
        }

        private DSGenericRecordList GetADSearchRecords(string searchTerm, int pageNumber)
        {
            return GetDocumentsSearchRecords(searchTerm, DocumentType.AD, pageNumber);
        }

        /// <summary>
        /// Returns full-text rows of one document type whose text contains the term. Each row is
        /// joined to property 1, whose value RenderDocumentRecords shows as the title, and its Text
        /// column holds a SUBSTR prefix of the page text. The type number is written into the SQL
        /// from the enum, while the term is passed as a parameter. The same 1000-row paging applies
        /// as in the other searches.
        /// </summary>
        private DSGenericRecordList GetDocumentsSearchRecords(string searchTerm, DocumentType docType, int pageNumber)
        {
            var sql = new StringBuilder()
                .AppendLine("SELECT DOCUMENTFULLTEXT.DOCUMENTID, SUBSTR(DOCUMENTFULLTEXT.FULLTEXT,0, 160) as Text, DocumentFullText.PageNumber, DocumentData.PropertyValue")
                .AppendLine("FROM DOCUMENTFULLTEXT")
                .AppendLine("JOIN DOCUMENTS ON DOCUMENTS.ID=DOCUMENTFULLTEXT.DOCUMENTID")
                .AppendLine("JOIN DOCUMENTDATA ON DOCUMENTFULLTEXT.DOCUMENTID = DOCUMENTDATA.DocumentID")
                .AppendLine(string.Format("WHERE DOCUMENTS.DOCTYPE={0}", (int)docType))
                .AppendLine("AND DOCUMENTDATA.PROPERTYID=1")
                .AppendLine("AND DOCUMENTFULLTEXT.FullText LIKE ?")
                .AppendLine(string.Format("LIMIT 1000 OFFSET {0}", pageNumber * 1000)).ToString();

            var list = persistence.RunQuery(sql, new object[] { "%" + searchTerm + "%" });

            // On the first page, documents whose property 2 matches the cleaned code term are put
            // ahead of the text hits.
            if (pageNumber == -1 || pageNumber == 0)
            {
                var docCodeSearchTerm = GetDocumentDoccodeSearchTerm(searchTerm);

                // The inner query finds documents of this type whose property 2 matches and names
                // that value DocCode. The outer join adds property 1 as PropertyValue, and GROUP
                // BY keeps one row per document.
                sql = new StringBuilder()
                    .AppendLine("SELECT q.*, PropertyValue")
                    .AppendLine("FROM")
                    .AppendLine("(")
                    .AppendLine("SELECT DOCUMENTFULLTEXT.DocumentID, SUBSTR(DOCUMENTFULLTEXT.FULLTEXT, 0, 160) as Text, DocumentFullText.PageNumber, DocumentData.PropertyValue AS DocCode")
                    .AppendLine("FROM DOCUMENTFULLTEXT")
                    .AppendLine("JOIN DOCUMENTS ON DOCUMENTS.ID = DOCUMENTFULLTEXT.DOCUMENTID")
                    .AppendLine("JOIN DOCUMENTDATA ON DOCUMENTFULLTEXT.DOCUMENTID = DOCUMENTDATA.DocumentID")
                    .AppendLine(string.Format("WHERE DOCUMENTS.DOCTYPE = {0}", (int)docType))
                    .AppendLine("AND(DOCUMENTDATA.PROPERTYID = 2 AND DOCUMENTDATA.PROPERTYVALUE LIKE ?)")
                    .AppendLine(")AS q")
                    .AppendLine("JOIN DocumentData ON q.DocumentID = DocumentData.DocumentID")
                    .AppendLine("WHERE PropertyID = 1")
                    .AppendLine("GROUP BY q.DocumentID").ToString();

                // Skipped when cleaning leaves an empty term, as it does for 'AC' on its own; a %%
                // pattern would match every code.
                var docCodeList = string.IsNullOrEmpty(docCodeSearchTerm) ? null : persistence.RunQuery(sql, new object[] { "%" + docCodeSearchTerm + "%" });
                if (docCodeList != null && docCodeList.Count > 0)
                {
                    list.InsertRange(0, docCodeList);
                }
            }

            return list;
        }

        /// <summary>
        /// Unpaged search across all document types, used only for the summary counts.
        /// Document-code matches are added at the end here rather than the front, since only their
        /// number matters.
        /// </summary>
        private DSGenericRecordList GetDocumentsSearchRecords(string searchTerm)
        {
            var docCodeSearchTerm = GetDocumentDoccodeSearchTerm(searchTerm);

            var sql = new StringBuilder()
                .AppendLine("SELECT DocumentFullText.*, DOCUMENTS.DOCTYPE")
                .AppendLine("FROM DOCUMENTFULLTEXT")
                .AppendLine("JOIN DOCUMENTS ON DOCUMENTS.ID=DOCUMENTFULLTEXT.DOCUMENTID")
                .AppendLine("WHERE DOCUMENTFULLTEXT.FullText LIKE ?").ToString();
            var list = persistence.RunQuery(sql, new object[] { "%" + searchTerm + "%" });

            sql = new StringBuilder()
                .AppendLine("SELECT DocumentFullText.*, DOCUMENTS.DOCTYPE")
                .AppendLine("FROM DOCUMENTFULLTEXT")
                .AppendLine("JOIN DOCUMENTS ON DOCUMENTS.ID = DOCUMENTFULLTEXT.DOCUMENTID")
                .AppendLine("JOIN DOCUMENTDATA ON DOCUMENTFULLTEXT.DOCUMENTID = DOCUMENTDATA.DOCUMENTID")
                .AppendLine("WHERE DOCUMENTDATA.PROPERTYID=2 AND DOCUMENTDATA.PROPERTYVALUE LIKE ?")
                .AppendLine("GROUP BY DocumentFullText.DOCUMENTID").ToString();
            var docCodeList = string.IsNullOrEmpty(docCodeSearchTerm) ? null : persistence.RunQuery(sql, new object[] { "%" + docCodeSearchTerm + "%" });
            if (docCodeList != null && docCodeList.Count > 0)
            {
                list.AddRange(docCodeList);
            }

            return list;
        }

        /// <summary>
        /// Turns a query into a document-code pattern. It removes the words FAA-H, FAA, TSO, AC and
        /// Advisory Circular, ignoring case, and maps '.' and '-' to '_'. Then it trims
        /// underscores, then whitespace, then any trailing A, B, C or D. For example, 'AC 43.13-1B'
        /// becomes ' 43_13_1B', then '43_13_1B', then '43_13_1'. In LIKE, '_' matches any single
        /// character, so the pattern accepts either separator.
        /// </summary>
        private string GetDocumentDoccodeSearchTerm(string searchTerm)
        {
            return searchTerm
               .ReplaceString("FAA-H", string.Empty, StringComparison.InvariantCultureIgnoreCase)
               .ReplaceString("FAA", string.Empty, StringComparison.InvariantCultureIgnoreCase)
               .ReplaceString("TSO", string.Empty, StringComparison.InvariantCultureIgnoreCase)
               .ReplaceString("AC", string.Empty, StringComparison.InvariantCultureIgnoreCase)
               .ReplaceString("Advisory Circular", string.Empty, StringComparison.InvariantCultureIgnoreCase)
               .ReplaceString(".", "_", StringComparison.InvariantCultureIgnoreCase)
               .ReplaceString("-", "_", StringComparison.InvariantCultureIgnoreCase)
               .Trim(new char[] { '_' }).Trim()
               .TrimEnd("ABCD".ToCharArray());
        }

        /// <summary>
        /// Wraps each match of the trimmed term, ignoring case, in a yellow span or in bold,
        /// depending on the HighlightSearch setting. Regex.Escape makes characters such as '.' in
        /// '91.103' literal, and $0 puts back the matched text in its original casing. Empty text
        /// or an empty term returns the text unchanged. Aggregate runs once, since the list holds
        /// only the one term.
        /// </summary>
        private string HighlightText(string text, string searchTerm)
        {
            if (text == string.Empty || searchTerm == string.Empty)
            {
                return text;
            }

            // The setting is read on every call, so a change takes effect on the next search
            // without rebuilding anything.
            var highlightTemplate = userSettingsRepository.HighlightSearch ? "<span style='background-color:#f8e81c;padding:3px 1px;'>{0}</span>" : "<b>{0}</b>";

            return new List<string> { searchTerm }
              .Select(word => word.Trim())
              .Aggregate(text, (current, pattern) => Regex.Replace(current, Regex.Escape(pattern), string.Format(highlightTemplate, "$0"), RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// GOHOME is the root keyword that GetContentForPath and GetTitleByDescription map to the
        /// home page.
        /// </summary>
        private ReferenceItem GetHome()
        {
            return new ReferenceItem()
            {
                Text = "Home",
                Description = "GOHOME"
            };
        }

        private ReferenceItem GetCloud()
        {
            // The icon reflects the login state when the list is built, so it only changes when
            // GetReferenceItems is called again.
            var icon = userSettingsRepository.IsLoggedIn ? "CLOUD_LOGGEDIN" : "CLOUD";
            return new ReferenceItem()
            {
                Text = "Skyway Sync",
                Description = "DSCLOUD",
                Icon = icon
            };
        }

        private ReferenceItem GetUpdates()
        {
            return new ReferenceItem()
            {
                Text = "Check for updates",
                Description = "UPDATES",
                Icon = "UPDATES"
            };
        }

        private ReferenceItem GetSettings()
        {
            return new ReferenceItem()
            {
                Text = "Settings",
                Description = "SETTINGS",
                Icon = "SETTINGS"
            };
        }

        /// <summary>
        /// Its Description is GOHOME, so selecting this entry routes to the home content.
        /// </summary>
        private ReferenceItem GetHelp()
        {
            return new ReferenceItem()
            {
                Text = "Help",
                Description = "GOHOME",
                Icon = "HELP"
            };
        }

        /// <summary>
        /// Renders the CSS and a two-cell table. The left cell holds the back button, the home link
        /// and the icon for the path's root. The right cell has one div per path segment, indented
        /// 20px more each level: earlier segments link to their cumulative path, and the last is
        /// plain title text. For example, FARTOP/1/91 gives a FARTOP link at 0px, a FARTOP/1 link
        /// at 20px and the FARTOP/1/91 title at 40px.
        /// </summary>
        public string GetBreadcrumb(ContentPath contentPath)
        {
            var sb = new StringBuilder();
            sb.AppendLine(GetCSS());
            sb.AppendLine("<div class='breadcrumb-container navigation'>");
            sb.Append("<table style='position:relative; top:-5px;'><tr><td valign='top' style='width: 100px;'>");

            sb.Append("<div class='js-btn-back btn-breadrumb-arrow-back'></div>");
            sb.Append("<a href='GOHOME' class='content-reference-item breadcrump-home-icon home-icon'/>");

            // Unknown roots, including GOHOME, give an empty string, so only the generic home link
            // is shown.
            var homeIcon = GetHomeBreadcrumbIcon(contentPath);
            if (!string.IsNullOrWhiteSpace(homeIcon))
            {
                sb.AppendLine(homeIcon);
            }

            sb.Append("</td><td style='padding-top:10px;'>");

            var fromRoot = string.Empty;
            var lastPartText = contentPath.Last();
            var margin = 0;
            foreach (var singleNode in contentPath)
            {
                var alphabetNode = string.Empty;

                // Decided before fromRoot is extended, so the alphabet row is built from the
                // parent path.
                var isAlphabetNode = ShouldAddAlphabetNode(contentPath, singleNode);

                if (isAlphabetNode)
                {
                    // fromRoot still holds the parent path with a trailing slash here, for example
                    // 'DEFTOP/3/', and GetAlphabetNode appends each letter to it.
                    alphabetNode = GetAlphabetNode(new ContentPath(fromRoot), singleNode);
                }

                fromRoot += singleNode;
                sb.AppendLine(string.Format("<div class='ff-breadcrumb' style='margin-left:{0}px;{1}'>", margin, isAlphabetNode ? "line-height:1;" : string.Empty));

                if (isAlphabetNode)
                {
                    sb.AppendLine(alphabetNode);
                }
                else if (lastPartText == singleNode)
                {
                    // The last segment is shown as plain text in its title, not as a link.
                    sb.AppendLine("<div style='font-family:Nunito-regular;font-size: 14px;color:#85bdfe;'>" + GetTitleByDescription(fromRoot) + "</div>");
                }
                else
                {
                    sb.AppendLine("<a class='content-reference-item' href='" + fromRoot + "'>" + GetTitleByDescription(fromRoot) + "</a>");
                }

                margin += 20;
                sb.AppendLine("</div>");
                // The slash is added after the div is written, so the next segment's link and
                // title path build on it.
                fromRoot += "/";
            }

            sb.Append("</td></tr></table>");
            sb.AppendLine("</div>");

            return sb.ToString();
        }

        /// <summary>
        /// True only under DEFTOP, for a single-letter segment or for 'Other' in any case; for
        /// example, 'B' in DEFTOP/3/B is true, while '3' and any FARTOP segment are false.
        /// </summary>
        private bool ShouldAddAlphabetNode(ContentPath contentPath, string singleNode)
        {
            return contentPath.Root == "DEFTOP" &&
                ((singleNode.Length == 1 && char.IsLetter(singleNode.FirstOrDefault()))
                || singleNode.ToUpperInvariant() == "OTHER");
        }

        /// <summary>
        /// Writes one link per letter from the dictionary service's alphabet for the parent path,
        /// and marks the letter equal to the current segment, ignoring case, with the highlight
        /// class.
        /// </summary>
        private string GetAlphabetNode(ContentPath contentPath, string singleNode)
        {
            var alphabet = defContentService.GetDEFAlphabet(contentPath);
            var sb = new StringBuilder();

            foreach (var letter in alphabet)
            {
                var highlightClass = singleNode.ToUpperInvariant() == letter.ToUpperInvariant() ? " breadcrumb-hightlight" : string.Empty;

                sb.AppendLine("<a class='content-reference-item" + highlightClass + "' href='" + contentPath.PathString + letter + "'>" + letter + "</a>");
            }

           return sb.ToString();
        }

        /// <summary>
        /// Each known root gets a link back to its own top level; GOHOME and unknown roots get
        /// none.
        /// </summary>
        private string GetHomeBreadcrumbIcon(ContentPath contentPath)
        {
            switch (contentPath.Root)
            {
                case "FARTOP":
                    return "<a href='FARTOP' class='content-reference-item breadcrump-home-icon far-home-icon'/>";
                case "DEFTOP":
                    return "<a href='DEFTOP' class='content-reference-item breadcrump-home-icon def-home-icon'/>";
                case "AVTOP":
                    return "<a href='AVTOP' class='content-reference-item breadcrump-home-icon al-home-icon'/>";
                case "TSOTOP":
                    return "<a href='TSOTOP' class='content-reference-item breadcrump-home-icon tso-home-icon'/>";
                default:
                    return string.Empty;
            }
        }


        /// <summary>
        /// The stylesheet is inlined into breadcrumb and search HTML. The bookmark button rules
        /// embed the two data-URI images held in the fields at the end of the class, and
        /// .bookmarked uses !important so it replaces the default image.
        /// </summary>
        public string GetCSS()
        {
            return new StringBuilder()
                .AppendLine("<style>")
                    .AppendLine("a { color: #0d79f2;text-decoration: none;}")
                    .AppendLine("a:hover {color:#55a5ff; text-decoration: none;}")
                    .AppendLine(".breadcrumb-container {width:100%; padding: 0 0 30px 0;}")
                    .AppendLine(".ff-breadcrumb {color:#000000;font-family:Segoe UI, Verdana;font-size:12pt;}")
                    .AppendLine(".ff-breadcrumb a, .breadcrumb a:visited {color:#000000; text-decoration:none; font-family: Nunito-regular;font-size: 18px;}")
                    .AppendLine(".ff-breadcrumb a:hover {color: #0d79f2;;}")
                    .AppendLine(".fa-home {font-size: 35px;color:#9fb1c7;} .fa-home:hover { color:white; }")
                    .AppendLine(".angle-right {font-size: 25px;color:#0d79f2; position:relative; top:-3px;} .angle-right-top {top:3px; margin: 0 5px;}")
                    .AppendLine("a.btn-bookmark {vertical-align: top;" +
                                                "text-decoration:none; display: inline-block;" +
                                                "cursor: pointer;" +
                                                "width: 32px;" +
                                                "height: 32px;" +
                                                "background-image: url('" + bookmarkOffBase64 + "'); background-repeat: no-repeat; background-size: contain; margin: 0 15px;}")
                    .AppendLine("a.btn-bookmark:visited {text-decoration:none;}")
                    .AppendLine(".bookmarked { background-image: url('"+ bookmarkOnBase64 + "') !important; }")
                    .AppendLine(".title-header {line-height: 1;padding: 3px 0;}")
                    .AppendLine(".title-header-text {display:inline-block; margin: 15px 0 15px 0;text-align:left;font-family:Nunito-light;font-size:33px;}")
                    .AppendLine(".search-result-section {font-family: Nunito-regular; font-size: 24px; color: #000000; margin: 35px 0 15px 0;}")
                    .AppendLine(".search-count-title {display: inline-block;font-size: 24px;font-family: Nunito-regular;margin: 0 15px 0 0;}")
                    .AppendLine(".search-link {font-size: 18px;font-family: Nunito-regular;margin: 0 0 0 10px; cursor:pointer;}")
                    .AppendLine(".search-result-title {font-size: 40px;font-family:Nunito-regular;margin: 5px 0;color:#000000}")
                .AppendLine("</style>")
                .ToString();
        }

        /// <summary>
        /// Reads jQuery and the hide-header script from embedded resources and emits them in one
        /// script block, jQuery first.
        /// </summary>
        public string GetScript()
        {
            var hideHeaderScript = dataManager.StringFromResource("FastFAR.Resources.JS.hideheader.js");
            var jqueryScript = dataManager.StringFromResource("FastFAR.Resources.JS.jquery-3.2.1.min.js");
            return new StringBuilder().AppendLine("<script>")
                                    .AppendLine(jqueryScript)
                                    .AppendLine(hideHeaderScript)
                                    .AppendLine("</script>").ToString();
        }

        /// <summary>
        /// Routes title lookup by root; AVTOP and TSOTOP share the library service, GOHOME uses a
        /// constant, and an unknown root gives an empty string.
        /// </summary>
        public string GetTitleByDescription(ContentPath contentPath)
        {
            switch (contentPath.Root)
            {
                case "FARTOP":
                    return farContentService.GetTitleByContentPath(contentPath);
                case "DEFTOP":
                    return defContentService.GetTitleByContentPath(contentPath);
                case "AVTOP":
                case "TSOTOP":
                    return alContentService.GetTitleByContentPath(contentPath);
                case "GOHOME":
                    return Constants.HomeTitle;
                default:
                    return string.Empty;
            }
        }

        public string GetTitleByDescription(string description)
        {
            return GetTitleByDescription(new ContentPath(description));
        }

        /// <summary>
        /// Builds a navigation path: AVTOP for library documents and TSOTOP for every other type,
        /// followed by each parent id in the order the library service returns them. For example,
        /// parents 4 and 17 give 'TSOTOP/4/17'.
        /// </summary>
        private string GetDescriptionByDocumentId(int documentId, DocumentType documentType)
        {
            var parentIds = alContentService.GetParentIdsByDocumentId(documentId);

            var itemsToJump = new StringBuilder();
            if (documentType == DocumentType.AviationLibrary)
            {
                itemsToJump.Append("AVTOP");
            }
            else
            {
                itemsToJump.Append("TSOTOP");
            }

            foreach (var parentId in parentIds)
            {
                itemsToJump.Append(string.Format("/{0}", parentId));
            }

            return itemsToJump.ToString();
        }

        public bool ShouldJumpToSection(ContentPath contentPath)
        {
            // The segment count is cast to FARContentPath so it can be compared with the Section
            // level; only the depth is compared, not the root, and bookmark-mode navigation must
            // also be on.
            return (FARContentPath)contentPath.Count == FARContentPath.Section && userSettingsRepository.NavigateInBookmarkMode;
        }

        /// <summary>
        /// Sets Breadcrumb on each bookmark object returned by the repository before returning that
        /// same sequence.
        /// </summary>
        public IEnumerable<Bookmark> GetBookmarks()
        {
            var bookmarks = bookmarkRepository.GetBookmarks();
            foreach(var bookmark in bookmarks)
            {
                bookmark.Breadcrumb = GetBreadcrumb(bookmark.Description);
            }

            return bookmarks;
        }

        /// <summary>
        /// Builds ancestor crumbs for a stored path, nearest first. For example, 'FARTOP/1/91/500'
        /// drops '500' and gives FARTOP/1/91, FARTOP/1 and FARTOP, each named by its title. A path
        /// with no slash gives no crumbs.
        /// </summary>
        private IEnumerable<Bookmark> GetBreadcrumb(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
                return new List<Bookmark>();

            var parts = description.Split(new char[] { '/' });
            // drop last element:
            parts = parts.TakeWhile((o, i) => i < parts.Count() - 1).ToArray();
            var crumbs = new List<Bookmark>();

            var temp = new List<string>(parts);
            // There is one pass per ancestor, and temp loses its last segment after each crumb, so
            // each path is one level shorter than the one before.
            for(int _ = 0; _ < parts.Length; _++)
            {
                var path = string.Join("/", temp);
                var crumb = new Bookmark()
                {
                    Name = GetTitleByDescription(path),
                    Description = path
                };
                crumbs.Add(crumb);
                temp = temp.DropLast().ToList();
            }

            return crumbs;
        }

        /// <summary>
        /// Tells the caller how to show a path: document list, HTML page, or a separate view for
        /// any other root (such as DSCLOUD or UPDATES).
        /// </summary>
        public ContentType GetContentType(ContentPath contentPath)
        {
            switch (contentPath.Root)
            {
                case "AVTOP":
                case "TSOTOP":
                    return ContentType.Documents;
                case "GOHOME":
                case "FARTOP":
                case "DEFTOP":
                    return ContentType.Html;
                default:
                    return ContentType.View;
            }
        }

        /// <summary>
        /// True only for a single document that has a file and that the document service reports as
        /// available locally.
        /// </summary>
        public bool ShouldShowLocalDocument(IEnumerable<Document> documents)
        {
            return documents.Count() == 1 && documents.First().HasFile
                && documentService.IsAvailableLocally(documents.First());
        }

        /// <summary>
        /// True only for a single document with a file when PDF auto-download is on; local
        /// availability is not checked here.
        /// </summary>
        public bool ShouldShowDownloadDocument(IEnumerable<Document> documents)
        {
            return documents.Count() == 1 && documents.First().HasFile && userSettingsRepository.PdfAutoDownload;
        }

        /// <summary>
        /// Loads the image once on first read and returns the cached base64 string after that; the
        /// four properties below follow the same pattern.
        /// </summary>
        public string Home_icon
        {
            get
            {
                if (string.IsNullOrEmpty(home_icon))
                {
                    home_icon = Convert.ToBase64String(dataManager.BytesFromResource("FastFAR.Images.ic_icon.png"));
                }
                return home_icon;
            }
        }

        public string Far_home_icon
        {
            get
            {
                if (string.IsNullOrEmpty(far_home_icon))
                {
                    far_home_icon = Convert.ToBase64String(dataManager.BytesFromResource("FastFAR.Images.ic_far.png"));
                }
                return far_home_icon;
            }
        }

        public string Def_home_icon
        {
            get
            {
                if (string.IsNullOrEmpty(def_home_icon))
                {
                    def_home_icon = Convert.ToBase64String(dataManager.BytesFromResource("FastFAR.Images.ic_avia.png"));
                }
                return def_home_icon;
            }
        }

        public string Al_home_icon
        {
            get
            {
                if (string.IsNullOrEmpty(al_home_icon))
                {
                    al_home_icon = Convert.ToBase64String(dataManager.BytesFromResource("FastFAR.Images.ic_av.png"));
                }
                return al_home_icon;
            }
        }

        public string Tso_home_icon
        {
            get
            {
                if (string.IsNullOrEmpty(tso_home_icon))
                {
                    tso_home_icon = Convert.ToBase64String(dataManager.BytesFromResource("FastFAR.Images.ic_tso.png"));
                }
                return tso_home_icon;
            }
        }

        /// <summary>
        /// Data URI for the default bookmark image, used by the a.btn-bookmark rule in GetCSS; the
        /// field below provides the image for the .bookmarked state.
        /// </summary>
        private string bookmarkOffBase64 = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAHAAAABoCAMAAAAeu4SPAAAAnFBMVEUAAAANefM2iv8NevMPfvcNevMPe/QQg/1tk/8OevMNevMRe/QOefINevMOefMNevMSfPceiP8NefMOevMOevMOe/QPfPUThf8OefIOefINevQPevMPe/QUfvUOefIOevIOefMOefIOevMOevMOevQNevQNefMNefMOefMNe/MQe/MWf/QOefIOevMOefMOevQNevMNe/UPevINefIxN9bmAAAAM3RSTlMA+QTWJqw6EgJqwyztzreWHAjkkHZXMg3cn3FSQhj08+DJiYFkXei9o5s/Fu98qEayS3ki8lUoAAAEQElEQVRo3u3Z15baMBAG4HHBFbDpzfTOUpbM+79bEk5kCQm8KthX+a7Yc2BtbM381gD/veF5UK3rFSqVWtYUqrRGXEOFWjvEnQ3V2eIfW6jOEv9YQmU8fKiuMg74cICKfFn4YH1BNS74zwUqYbfJAdvVVEYPcz2oQoS5CCrQR0YfyndExhFK51vImPlQti4+6ULJggU+WQRQrglyJlCuPXL2UKqYHMfK104MZUrIYWo18iqBEvkzcpjTqZLKGJOjOAAOeT2G0gRDcpAQICSvh+VVxp0cYz4AGMzJX3coS5MuFHYBNaEkLj6VQoyEC+Xo5DHIBWMHSjGYc0HfY25pGUL+UcZu00VbBlJ4dBuzpmVZglveRlO6acN/bvB533kbhVzeUL/hU+y0f9t2V6NmA4kMchkSjeZo1d3e+qmt1aNdbxKuk1rk1FHgcPeVV3eiWrIOJ57rS36VtoVFQm7lFrDaL794a0W+ioz5QKzNYvSLr1rwELdRXsInsrx2nC/vBkqL+WcOaY2UuTJNlBSJOw1JzQEw7CPK6Yl7KTlHvl5+YZGds/+71nuZLazurBeuk+ve2WGRCwh6lrimD53LZnJy/UC6fDeXzkGsLGsLL3hsaSxcw7BeIHXO3rxpyB4xBgPxQupf+RF7WifQdjqz5TAtmKHVkLJ6oE5cDt8DKLLiNn/GW8gkgGIh925lQaJ4zvc5ez1aoKj1rXxX+mwvX34pjsWWbEJ4ICV1kBq6SuU31ProYK94mrR3aF4ce4SUNQFJEwupWkt9Yqi4Axwjo6O6wLeW4qeDDneOqk512esjNqkZvQu6Ky7ygfi5De/oOtOvqeEUCkzZk3N0ok28TIUHTKUuhtJCWEAhmn/X1mcG6gcodPjUBHUjuecM6ebRzEhypBZ/athHVt85gELBmZSgDSam0rOYJjd3N53HXqRX1/gzo5nTj52Q7shNkF5j/dxLSbNvg4FBHqbA6feFc/vEICx7M9zyj4hH/83V34K+9cvZfRA+kqseBtz6Mp9J7191bq+RP8R7XAWZjqXsGckmJrNGyBh9iT0CffMf0g70ap7xyTkMhP59N5+pb0ixNVDQOPF9fgW6as+de3rAlw7T5/4dga4deRZ+3NDxHN+Yjx8du27av122c2cOFnAytn97puH7C9IrNyVYrbi5wTWlg5Cxafhm3Rk+2bsA7h6fzLqZYf+mhbXgZmZkyN5Gin3bziB8RVZnkPf2joUvudrhK4piYMQRvrLRDF/RToiC7Q5FR9DRQEHig8BPUOCYhC+17L9puUvk+drhS9U3BRXLT7DveuFLiQEvPgKwVgbhS6NWxMUyFemGLw29ImJUWi298KWxXkx8GPAMftBWmdM4+nPBGo06eTQ0vzXD9zpV7sBXktlqXBKrqkhUu+rhO+vaoMXuztT79whrKWhLazgCNc0bGLk1QU0LDL27Hb8BvU4Ce0RcacIAAAAASUVORK5CYII=";

        private string bookmarkOnBase64 = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAHAAAABoCAMAAAAeu4SPAAAAmVBMVEUAAAA9kP8NefMSfPYOefINevQPfvcliP8NevMNevMNevMOefMNevMOevMOevMPe/MOefINefMPfPUOevMOevMNevQRe/IVhf8NefMNefMOefINevMOefMOevQVffQRhPwQgv8OefINevMOevMNevQNefMPe/QOfPYRe/QOefIOefINe/UOevIOe/MOfPYOefMOevIPfPgNefJPaToGAAAAMnRSTlMABPkb9F0mBqvYw7eciXZT7eUxzX5xPAzpvaCWkEYXEw/IsGpj0kI3LO/cS+CDNaajImcUt/MAAALKSURBVGje7dnJcuJAEATQ1C6QWMQidhBmXzy28/8/bhwegsBGwqjU3ad5dx3qUJndLfxXIE1hVhjCKMe2HZj0Sr7CoGBIDgOY4/GTB3OW/LSEMTt+2cGUd355hyFzm1/sOczo8aIHI6yEF4kFE1q8asGEOq/qMKDDGx3oF/NGDO0WNm+4C+jW5DdNaGad+c3ZgoBgJ4xtxog/jKDVnnf20GnCOxNolLm842bQp88cfehzZI4jtDkx1wm6RMwVQROfBXzoMWWBKbQYHFjgMIAOKxZaQYcaC9WgwYwPzKDeCx94gSqW05l5zcY46vKhbjRuNL1ZxwkgkPlpa9WbhPVam6W1a/Vw0lu1Uj97cpTEpiJ2kjt40BCMIhq8EVxqPKERSQcXzoYGbBxcDSJqF2W4YcXULLYKTtSa9HCnZVMb20OOtE1NDlvk8o/U4rxHgcWSGnQdFApCKhcN8EiDik0syUFCrolfnVwqY7fwhE5CRdopHlKd5UcfT8pGVGA5x0Oqs/wlkLwYyk1RkmdTRH5L3bYp5rYg4J8pNNxBZL6kSO0DQoMXCtQXkJuytDCAgHw9YlSzZkmvqCZmSSM9195iroUq5iztD6poiULN8Fqgii5LS1DBgAIfkNtSwNObM2rfpEcU2EDMcimxgNQfipwg1adIA1IhReqQGlLEDSDjU2invnztRsMW5Le4fEc+4I+Uv54emS+5hJeXMN9Qafna08E126c2c/kKy7e+x419nXnWysp36OEHb8h7sarynWS4k014p6amfJcd5OosC/K7Wvm21yi0bhflt7x84wUeWMQF+S0t3+4Ov9h1C/JbUr6HFZ6wOvDKDqqU73iOp8zHvErl5bsp8W264UVT+m/L7Vsoweq7l/wWlu+bg5Kct39LJCrf2hYC25okv9ek27QgYjXd8vk9ZuhAzAk5RjnRDJXMIpQToKIA+f4CTUMrm/RawvIAAAAASUVORK5CYII=";
    }
}
