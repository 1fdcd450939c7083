/*
 * Serves the aviation dictionary section from SQL tables of sources, definitions and terms. It
 * builds both a navigation tree and the HTML pages and titles shown for each node. Paths take the
 * form DEFTOP/source/letter/termId, where a source of 0 means all sources and the letter is a
 * single A–Z character or "Other". GetContentItems builds the tree, with the full tree made by two
 * ordered queries whose rows are grouped as they stream in. GetContent and GetTitleByContentPath
 * choose the root, source, letter or term handler from the path's segment count, and the term page
 * checks BookmarkRepository to mark whether that path is bookmarked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SQLite;
using CommonLibrary.FileSystem;
using CommonLibrary.Exceptions;
using FastFAR.Core.Classes;
using FastFAR.Core.Contracts.Persistence;
using FastFAR.Core.Repositories;
using FastFAR.Core.Utility;

namespace FastFAR.Core.Services
{
    public class DEFContentService
    {
        private IDSPersistence persistence;
        private BookmarkRepository bookmarkRepository;

        public DEFContentService(IDSPersistence persistence, BookmarkRepository bookmarkRepository)
        {
            // Dependencies are stored without null checks, so a null one fails only when a method
            // first uses it.
            this.persistence = persistence;
            this.bookmarkRepository = bookmarkRepository;
        }

        public ReferenceItem GetContentItems(bool onlyParent = true)
        {
            // Create root item
            ReferenceItem item = new ReferenceItem();
            item.Text = "Aviation Dictionaries";
            item.Description = "DEFTOP";    // "DEFTOP" to indicate the root items
            item.Icon = "DEF";

            // With the default onlyParent set to true, only the root node is returned and no query
            // runs. Passing false fills in the full tree.
            if (!onlyParent)
            {
                item.Nodes = this.GetDefinitions(item);
            }

            return item;
        }

        /// <summary>
        /// Returns one subtree per source, followed by an "(All terms)" subtree that is then moved
        /// to the front. Both loops group rows without lookups, by opening a new node whenever the
        /// source or first letter changes. This only works because each query orders its rows by
        /// those same keys.
        /// </summary>
        private List<ReferenceItem> GetDefinitions(ReferenceItem parent)
        {
            var lsNodes = new List<ReferenceItem>();

            // First build the nodes with sources
            string sql =
              new StringBuilder().Append("SELECT ID, TERM, SOURCEID, SOURCE FROM")
              .Append("(SELECT DISTINCT tblTerms.ID, tblTerms.Term, SourceID, Source FROM")
              .Append("(tblDefSources INNER JOIN tblDefinitions ON tblDefSources.ID=tblDefinitions.SourceID)")
              .Append("INNER JOIN (tblTerms INNER JOIN tblTermsDefinitions ON tblTerms.ID=tblTermsDefinitions.TermID)")
              .Append("ON tblDefinitions.ID=tblTermsDefinitions.DefinitionID)")
              .Append("AS q ORDER BY Source, CASE WHEN upper(substr(Term,1,1)) BETWEEN 'A' AND 'Z' THEN upper(substr(Term,1,1)) ELSE 'ZZZ' END, upper(Term)")
              .ToString();

            // Rows come sorted by source name, then by first letter with non-letters sorted as
            // 'ZZZ' so they follow Z, then by uppercased term. DISTINCT keeps one row per term and
            // source pair.
            DSGenericRecordList records = this.persistence.RunQuery(sql);

            string currentLetter = string.Empty;
            // The first row opens a source node as long as its SourceID is not 0, which is the
            // value used for the all-sources node.
            int currentSourceID = 0;
            ReferenceItem sourceNode = null;
            ReferenceItem letterNode = null;

            foreach (DSGenericRecord rec in records)
            {
                int id = Convert.ToInt32(rec["ID"]);
                string term = rec["Term"].ToString();
                // Only the first character decides the group, so an empty Term would make
                // Substring throw here.
                string letter = term.Substring(0, 1).ToUpperInvariant();
                int sourceID = Convert.ToInt32(rec["SourceID"]);
                string sourceName = rec["Source"].ToString();
                // Digits, punctuation and characters beyond ASCII letters all fall into "Other",
                // which matches the 'ZZZ' bucket in the SQL, so "Other" is the last letter node
                // within a source.
                if (Convert.ToChar(letter) < 'A' || Convert.ToChar(letter) > 'Z')
                {
                    letter = "Other";
                }

                if (sourceID != currentSourceID)
                {
                    sourceNode = new ReferenceItem();
                    sourceNode.Text = sourceName;
                    // Descriptions hold the node's path, for example "DEFTOP/3", then "DEFTOP/3/B"
                    // for a letter, and "DEFTOP/3/B/120" for a term.
                    sourceNode.Description = parent.Description + "/" + sourceID.ToString();
                    lsNodes.Add(sourceNode);
                    currentSourceID = sourceID;
                    // The letter is reset so that a new source always opens its own first letter
                    // node, even when that letter equals the previous source's last one.
                    currentLetter = string.Empty;
                }

                if (letter != currentLetter)
                {
                    letterNode = new ReferenceItem();
                    letterNode.Text = letter;
                    letterNode.Description = sourceNode.Description + "/" + letter;
                    sourceNode.Nodes.Add(letterNode);
                    currentLetter = letter;
                }

                letterNode.Nodes.Add(new ReferenceItem()
                {
                    Text = term,
                    Description = $"{letterNode.Description}/{id}"
                });
            }

            // Then the items with all sources
            ReferenceItem allSourceNode = new ReferenceItem();
            allSourceNode.Text = "(All terms)";
            // The fixed "DEFTOP/0" matches the root description plus source 0, which the content
            // methods read as all sources.
            allSourceNode.Description = "DEFTOP/0";

            ReferenceItem allTermsLetterNode = null;
            currentLetter = string.Empty;

            // Here non-letters sort as '' and so come first, not last; the "Other" node is moved
            // to the end after the loop.
            sql =
              new StringBuilder().Append("SELECT ID, TERM, SOURCEID, SOURCE FROM")
              .Append("(SELECT DISTINCT tblTerms.ID, tblTerms.Term, SourceID, Source FROM")
              .Append("(tblDefSources INNER JOIN tblDefinitions ON tblDefSources.ID=tblDefinitions.SourceID)")
              .Append("INNER JOIN (tblTerms INNER JOIN tblTermsDefinitions ON tblTerms.ID=tblTermsDefinitions.TermID)")
              .Append("ON tblDefinitions.ID=tblTermsDefinitions.DefinitionID)")
              .Append("AS q ORDER BY CASE WHEN upper(substr(Term,1,1)) BETWEEN 'A' AND 'Z' THEN upper(substr(Term,1,1)) ELSE '' END, upper(Term)")
              .ToString();

            DSGenericRecordList allTermsRecords = this.persistence.RunQuery(sql);

            // The same term appears once per source in these rows, so terms are deduplicated by
            // their uppercased text. For example, "Abort" from sources 1 and 2 is listed once,
            // under the ID of the first row seen. Different IDs whose text differs only by case
            // also collapse to a single entry.
            HashSet<string> addedTerms = new HashSet<string>();

            foreach (DSGenericRecord rec in allTermsRecords)
            {
                int id = Convert.ToInt32(rec["ID"]);
                string term = rec["Term"].ToString();
                string letter = term.Substring(0, 1).ToUpperInvariant();

                if (Convert.ToChar(letter) < 'A' || Convert.ToChar(letter) > 'Z')
                {
                    letter = "Other";
                }

                if (letter != currentLetter)
                {
                    allTermsLetterNode = new ReferenceItem();
                    allTermsLetterNode.Text = letter;
                    allTermsLetterNode.Description = allSourceNode.Description + "/" + letter;
                    allSourceNode.Nodes.Add(allTermsLetterNode);
                    currentLetter = letter;
                }

                if (!addedTerms.Contains(term.ToUpperInvariant()))
                {
                    allTermsLetterNode.Nodes.Add(new ReferenceItem()
                    {
                        Text = term,
                        Description = $"{allTermsLetterNode.Description}/{id}"
                    });
                    addedTerms.Add(term.ToUpperInvariant());
                }
            }

            // Move the "Other" node, which the query sorts first, to the end
            var nodeOther = allSourceNode.Nodes.FirstOrDefault();
            // The first node is "Other" only if a non-letter term exists. The null-conditional
            // check also covers a query that returned no rows.
            if (nodeOther?.Text == "Other")
            {
                allSourceNode.Nodes.RemoveAt(0);
                allSourceNode.Nodes.Add(nodeOther);
            }

            // "(All terms)" is placed before all per-source nodes.
            lsNodes.Insert(0, allSourceNode);

            return lsNodes;
        }

        /// <summary>
        /// The path's segment count, cast to DEFContentPath, picks the page. Any count outside the
        /// four known cases gives an empty page.
        /// </summary>
        public string GetContent(ContentPath contentPath)
        {
            switch ((DEFContentPath)contentPath.Count)
            {
                case DEFContentPath.Root:
                    return GetDEFRootContent(contentPath);
                case DEFContentPath.Source:
                    return GetDEFSourceContent(contentPath);
                case DEFContentPath.Letter:
                    return GetDEFLetterContent(contentPath);
                case DEFContentPath.Term:
                    return GetDEFTermContent(contentPath);
                default:
                    return String.Empty;
            }
        }

        private string GetDEFRootContent(ContentPath contentPath)
        {
            string sql = "SELECT * FROM TBLDEFSOURCES ORDER BY SOURCE";
            DSGenericRecordList records = this.persistence.RunQuery(sql);

            var sb = new StringBuilder();
            sb.AppendLine("<UL TYPE=DISC>");

            // The all-sources link always comes first, before the sources that are listed by name.
            sb.AppendLine("<LI><A class='content-reference-item' href='DEFTOP/0'>(All Terms)</A></LI>");

            foreach (DSGenericRecord rec in records)
            {
                // Each source link extends the current path with the source ID, so the next
                // navigation has one more segment and reaches the source page.
                string path = $"{contentPath.PathString}/{rec["ID"]}";
                sb.AppendLine($"<LI><A class='content-reference-item' href=\"{path}\">{rec["Source"]}</A></LI>");
            }
            return sb.AppendLine("</UL>").ToString();
        }

        /// <summary>
        /// Returns the distinct first letters present for one source, or for all sources when the
        /// source segment is "0". Non-letters are bucketed as 'ZZZ' so they sort last, then renamed
        /// "Other". Both the source page and GetDEFAlphabet use it, so the alphabet always matches
        /// the links shown.
        /// </summary>
        private DSGenericRecordList GetDEFSourceRecords(ContentPath contentPath)
        {
            string sourceIndex = contentPath[Constants.DEFSourceIndex];
            // The WHERE clause and the argument list must agree: one placeholder with one
            // argument, or none with none.
            string sourceId = sourceIndex == "0" ? string.Empty : "WHERE SourceID=?";
            object[] args = sourceIndex == "0" ? new object[0] : new object[] { sourceIndex };

            // Check terms type first
            string sql = new StringBuilder().AppendLine("SELECT CASE WHEN Letter = 'ZZZ' THEN 'Other' ELSE upper(Letter) END AS FirstLetter")
                  .AppendLine("FROM(SELECT DISTINCT CASE WHEN upper(substr(Term, 1,1)) BETWEEN 'A' AND 'Z' THEN upper(substr(Term, 1,1)) ELSE 'ZZZ' END AS Letter")
                  .AppendLine("FROM tblDefinitions INNER JOIN(tblTerms INNER JOIN tblTermsDefinitions ON tblTerms.ID = tblTermsDefinitions.TermID)")
                  .AppendLine("ON tblDefinitions.ID = tblTermsDefinitions.DefinitionID " + sourceId + ") AS q ORDER BY Letter")
                  .ToString();

            return this.persistence.RunQuery(sql, args);
        }

        private string GetDEFSourceContent(ContentPath contentPath)
        {
            DSGenericRecordList records = this.GetDEFSourceRecords(contentPath);

            var sb = new StringBuilder();
            sb.AppendLine("<UL TYPE=DISC>");
            foreach (DSGenericRecord rec in records)
            {
                // The href segment and the link text both come from FirstLetter, so "Other"
                // becomes a path segment that GetDEFLetterContent recognizes by its length.
                string path = $"{contentPath.PathString}/{rec["FirstLetter"]}";
                sb.AppendLine($"<LI><A class='content-reference-item' href=\"{path}\">{rec["FirstLetter"]} Terms</A></LI>");
            }
            return sb.AppendLine("</UL>").ToString();
        }

        public IEnumerable<string> GetDEFAlphabet(ContentPath contentPath)
        {
            return this.GetDEFSourceRecords(contentPath).Select(r => r["FirstLetter"].ToString()).ToList();
        }

        /// <summary>
        /// Lists the terms for one letter, within one source or within all sources. Arguments are
        /// added in the same order as their placeholders appear, source first and then letter.
        /// </summary>
        private string GetDEFLetterContent(ContentPath contentPath)
        {
            // Get terms by letter and source
            string sourceIndex = contentPath[Constants.DEFSourceIndex];
            string letterIndex = contentPath[Constants.DEFLetterIndex];

            var args = new List<object>();
            if (sourceIndex != "0")
            {
                args.Add(sourceIndex);
            }

            string cond = String.Empty;

            // A single-character segment is compared with the uppercased first character of the
            // term. Any longer segment, such as "Other", selects terms that do not start with A–Z.
            // For example, source 3 and letter B give "(SourceID=?) AND (upper(substr(Term,
            // 1,1))=?)" with the arguments [3, "B"], while source 0 and "Other" give a condition
            // with no arguments.
            if (letterIndex.Length == 1)
            {
                cond = "upper(substr(Term, 1,1))=?";
                args.Add(letterIndex);
            }
            else
            {
                cond = "NOT (upper(substr(Term, 1,1)) BETWEEN 'A' AND 'Z')";
            }

            cond = (sourceIndex == "0" ? string.Empty : "(SourceID=?) AND ")
                   + "(" + cond + ")";
            string sql = "SELECT DISTINCT tblTerms.ID, Term FROM (tblTerms INNER JOIN tblTermsDefinitions ON tblTerms.ID=tblTermsDefinitions.TermID) "
                                      + "INNER JOIN (tblDefSources INNER JOIN tblDefinitions ON tblDefSources.ID=tblDefinitions.SourceID) ON tblDefinitions.ID=tblTermsDefinitions.DefinitionID WHERE " + cond + " ORDER BY upper(Term)";

            // DISTINCT on ID and Term keeps a term defined in several sources from being listed
            // more than once when all sources are shown.
            DSGenericRecordList records = this.persistence.RunQuery(sql, args.ToArray());

            var sb = new StringBuilder();

            sb.AppendLine("<UL TYPE=DISC>");
            foreach (DSGenericRecord rec in records)
            {
                string path = $"{contentPath.PathString}/{rec["ID"]}";

                var liValue = $"<LI><A class='content-reference-item' href=\"{path}\" style='text-decoration:none'>{rec["Term"]}</A></LI>";
                sb.AppendLine(liValue);
            }
            return sb.AppendLine("</UL>").ToString();
        }
        /// <summary>
        /// Renders every definition row of one term, limited to one source unless the source
        /// segment is "0". A term with several definitions produces one title block per definition.
        /// </summary>
        private string GetDEFTermContent(ContentPath contentPath)
        {
            string sourceIndex = contentPath[Constants.DEFSourceIndex];
            string termIndex = contentPath[Constants.DEFTermIndex];

            var args = new List<object>();
            if (sourceIndex != "0")
            {
                args.Add(sourceIndex);
            }
            // The term ID is always the last argument because its placeholder comes after the
            // optional source placeholder.
            args.Add(termIndex);

            string srcCond = sourceIndex == "0" ? string.Empty : "tblDefSources.ID=? AND";

            string sql = new StringBuilder()
                .AppendLine("SELECT tblDefinitions.*, Source, Term")
                .AppendLine("FROM (tblDefSources INNER JOIN tblDefinitions ON tblDefSources.ID=tblDefinitions.SourceID)")
                .AppendLine("INNER JOIN (tblTerms INNER JOIN tblTermsDefinitions ON tblTerms.ID=tblTermsDefinitions.TermID)")
                .AppendLine("ON tblDefinitions.ID=tblTermsDefinitions.DefinitionID WHERE " + srcCond + " tblTerms.ID=?")
                .ToString();

            DSGenericRecordList records = this.persistence.RunQuery(sql, args.ToArray());

            var sb = new StringBuilder();
            foreach (DSGenericRecord rec in records)
            {
                string shortPath = contentPath.PathString;
                // The bookmark state is looked up by the full content path. The link points to the
                // same path prefixed with Constants.BookmarkPrefix.
                var bookmarkClass = this.bookmarkRepository.IsSectionBookmarked(shortPath) ? "btn-bookmark bookmarked" : "btn-bookmark";
                string path = Constants.BookmarkPrefix + shortPath;

                sb.AppendLine($"<TABLE><TR><TD><DIV class='title-header-text'>{rec["Term"]}</DIV></TD><TD><A class='{bookmarkClass}' href=\"{path}\"></A></TD></TR></TABLE>");
                sb.AppendLine($"<p>{ rec["Definition"]}<p><div align=right style='font-size:7pt'>Source: {rec["Source"]}</div></p>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Uses the same segment-count dispatch as GetContent, so each page's title matches its
        /// content.
        /// </summary>
        public string GetTitleByContentPath(ContentPath contentPath)
        {
            switch ((DEFContentPath)contentPath.Count)
            {
                case DEFContentPath.Root:
                    return GetDEFRootTitle();
                case DEFContentPath.Source:
                    return GetDEFSourceTitle(contentPath);
                case DEFContentPath.Letter:
                    return GetDEFLetterTitle(contentPath);
                case DEFContentPath.Term:
                    return GetDEFTermTitle(contentPath);
                default:
                    return string.Empty;
            }
        }

        private string GetDEFTermTitle(ContentPath contentPath)
        {
            string termIndex = contentPath[Constants.DEFTermIndex];

            string sql = "SELECT TERM FROM tblTerms WHERE ID=?";
            // An unknown term ID gives an empty title instead of throwing.
            var record = persistence.RunQuery(sql, termIndex).FirstOrDefault();
            if (record == null)
            {
                return string.Empty;
            }

            return record["Term"].ToString();
        }

        private string GetDEFLetterTitle(ContentPath contentPath)
        {
            // The title is the raw letter segment, for example "B" or "Other".
            return contentPath[Constants.DEFLetterIndex];
        }

        private string GetDEFSourceTitle(ContentPath contentPath)
        {
            string sourceIndex = contentPath[Constants.DEFSourceIndex];

            // Source "0" does not exist in the sources table, so its title is fixed here instead
            // of queried.
            if (sourceIndex == "0")
            {
                return "(All Terms)";
            }

            string sql = "SELECT SOURCE FROM tblDefSources WHERE ID=?";
            var record = persistence.RunQuery(sql, sourceIndex).FirstOrDefault();
            if (record == null)
            {
                return string.Empty;
            }

            return record["Source"].ToString();
        }

        private string GetDEFRootTitle()
        {
            return "Aviation Dictionaries";
        }
    }
}
