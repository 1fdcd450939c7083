/*
 * Builds the navigation tree and the HTML pages for the regulations from the FAR_CHAPTER, FAR_PART
 * and FAR_SECTION tables. A ContentPath's item count, cast to FARContentPath, picks the level
 * (root, chapter, part or section) for both content and titles. The items at fixed Constants
 * indexes supply the PIDs that the queries take as parameters. Tree Descriptions and page links
 * grow the same way, with each level appending "/PID" to its parent's path. Section HTML carries
 * bookmark buttons whose state comes from bookmarkRepository, and every section body goes through
 * FormatBodyText.
 */
using CommonLibrary.Extensions;
using FastFAR.Core.Classes;
using FastFAR.Core.Contracts.Persistence;
using FastFAR.Core.Repositories;
using FastFAR.Core.Utility;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FastFAR.Core.Services
{
    public class FARContentService
    {
        private IDSPersistence persistence;
        private UserSettingRepository userSettingRepository;
        private BookmarkRepository bookmarkRepository;

        public FARContentService(IDSPersistence persistence, UserSettingRepository userSettingRepository, BookmarkRepository bookmarkRepository)
        {
            this.persistence = persistence;
            this.userSettingRepository = userSettingRepository;
            this.bookmarkRepository = bookmarkRepository;
        }

        /// <summary>
        /// Returns the fixed root item. With onlyParent false it also loads the whole chapter, part
        /// and section tree in one pass. The root's "FARTOP" Description starts every child's slash
        /// path.
        /// </summary>
        public ReferenceItem GetContentItems(bool onlyParent = true)
        {
            var root = new ReferenceItem
            {
                Text = "Federal Aviation Regulations (CFR 14)",
                Description = "FARTOP",
                Icon = "FAR"
            };

            if (!onlyParent)
            {
                root.Nodes = GetFARChapters(root);
            }

            return root;
        }

        /// <summary>
        /// Runs three queries once and builds the tree in memory, filtering part and section rows
        /// per parent rather than querying per node. Only sections with DOWNLOADED=1 appear, while
        /// chapters and parts appear even with none. For example, chapter PID 1, part PID 12 and
        /// section PID 300 get the Descriptions "FARTOP/1", "FARTOP/1/12" and "FARTOP/1/12/300".
        /// </summary>
        private List<ReferenceItem> GetFARChapters(ReferenceItem parent)
        {
            var chapterRecords = persistence.RunQuery("SELECT * FROM FAR_CHAPTER ORDER BY PID");
            var partRecords = persistence.RunQuery("SELECT * FROM FAR_PART ORDER BY PID");
            var sectionRecords = persistence.RunQuery("SELECT PID, PARTID, SECTION, DESCRIPTION FROM FAR_SECTION WHERE DOWNLOADED=1 ORDER BY PID");
            var farChapters = new List<ReferenceItem>();
            foreach (var chapterRecord in chapterRecords)
            {
                var referenceItem = new ReferenceItem
                {
                    Text = string.Format("{0} {1}", chapterRecord["ChapterName"], chapterRecord["ChapterDescription"]),
                    Description = parent.Description + "/" + chapterRecord["PID"].ToString()
                };
                referenceItem.Nodes = GetFARPartsForChapter(referenceItem, partRecords, sectionRecords, Convert.ToInt32(chapterRecord["PID"]));
                farChapters.Add(referenceItem);
            }

            return farChapters;
        }

        private List<ReferenceItem> GetFARPartsForChapter(ReferenceItem parent, DSGenericRecordList partRecords, DSGenericRecordList sectionRecords, int chapterId)
        {
            // Scans every part row for each chapter, and every section row for each part below, so
            // the work grows with the product of the row counts.
            var records = partRecords.Where(p => Convert.ToInt32(p["ChapterID"]) == chapterId);
            var parts = new List<ReferenceItem>();
            foreach (var record in records)
            {
                var referenceItem = new ReferenceItem
                {
                    Text = string.Format("{0} {1}", record["Part"], record["Description"]),
                    Description = parent.Description + "/" + record["PID"].ToString()
                };
                referenceItem.Nodes = GetFARSectionsForPart(referenceItem, sectionRecords, Convert.ToInt32(record["PID"]));
                parts.Add(referenceItem);
            }

            return parts;
        }

        private List<ReferenceItem> GetFARSectionsForPart(ReferenceItem parent, DSGenericRecordList sectionRecords, int partId)
        {
            return sectionRecords.Where(s => Convert.ToInt32(s["PartID"]) == partId)
                .Select(s => new ReferenceItem
                {
                    Text = string.Format("{0} {1}", s["Section"], s["Description"]),
                    Description = parent.Description + "/" + s["PID"].ToString(),
                }).ToList();
        }

        /// <summary>
        /// A count with no matching case yields an empty page. In bookmark navigation mode a
        /// section path renders its whole part instead of the single section, and GetFARPartContent
        /// trims the extra section item when it builds ids.
        /// </summary>
        public string GetContent(ContentPath contentPath)
        {
            switch ((FARContentPath)contentPath.Count)
            {
                case FARContentPath.Root:
                    return GetFARRootContent(contentPath);
                case FARContentPath.Chapter:
                    return GetFARChapterContent(contentPath);
                case FARContentPath.Part:
                    return GetFARPartContent(contentPath);
                case FARContentPath.Section:
                    return userSettingRepository.NavigateInBookmarkMode ? GetFARPartContent(contentPath) : GetFARSectionContent(contentPath);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The inner join with per-chapter MIN and MAX of PART drops any chapter that has no parts.
        /// Each link appends the chapter PID to the current path.
        /// </summary>
        private string GetFARRootContent(ContentPath contentPath)
        {
            string query = @"SELECT FAR_CHAPTER.*, MINPART, MAXPART FROM FAR_CHAPTER INNER JOIN(SELECT CHAPTERID, MIN(PART) AS MINPART, MAX(PART) AS MAXPART FROM FAR_PART GROUP BY CHAPTERID) AS QRYPARTS ON FAR_CHAPTER.PID = QRYPARTS.CHAPTERID ORDER BY PID";
            var chapterRecords = persistence.RunQuery(query);
            var contentBuilder = new StringBuilder();

            contentBuilder.AppendLine("<div class='fastfar-far-header'></div>");
            contentBuilder.AppendLine("<UL TYPE=DISC style='margin-top:15px;'>");
            foreach (var chapterRecord in chapterRecords)
            {
                var link = string.Format("{0}/{1}", contentPath.PathString, chapterRecord["PID"]);
                contentBuilder.AppendLine(string.Format("<LI><A class='content-reference-item' href=\"{0}\"> Volume {1} - {2} (Parts {3} to {4}) </A></LI>",
                    link, chapterRecord["ChapterName"], chapterRecord["ChapterDescription"], chapterRecord["MINPART"], chapterRecord["MAXPART"]));
            }

            return contentBuilder.AppendLine("</UL>").ToString();
        }

        private string GetFARChapterContent(ContentPath contentPath)
        {
            var chapter = contentPath[Constants.FARChapterIndex];
            var statement = "SELECT PID, PART, DESCRIPTION FROM FAR_PART WHERE CHAPTERID=? ORDER BY PID";
            // The chapter item is bound as a query parameter, not formatted into the SQL.
            var partRecords = persistence.RunQuery(statement, chapter);
            var contentBuilder = new StringBuilder();
            contentBuilder.AppendLine("<UL TYPE=DISC>");
            foreach (var partRecord in partRecords)
            {
                var link = string.Format("{0}/{1}", contentPath.PathString, partRecord["PID"]);
                contentBuilder.AppendLine(string.Format("<LI><A class='content-reference-item' href=\"{0}\"> Part {1}</A> - {2} </LI>", link, partRecord["Part"], partRecord["Description"]));
            }

            return contentBuilder.AppendLine("</UL>").ToString();
        }

        /// <summary>
        /// Renders every downloaded section of the part in order. Each section gets a header div
        /// keyed by its PID, a bookmark button and the formatted body.
        /// </summary>
        private string GetFARPartContent(ContentPath contentPath)
        {
            var part = contentPath[Constants.FARPartIndex];
            var statement = "SELECT * FROM FAR_SECTION WHERE DOWNLOADED=1 AND PARTID=? ORDER BY PID";
            var sectionRecords = persistence.RunQuery(statement, part);
            var contentBuilder = new StringBuilder();
            foreach (var record in sectionRecords)
            {
                // When the path's last index equals FARSectionIndex, that section item is left
                // out. This way each row's id is the part path plus the row's own PID, whichever
                // section the path named.
                var itemCount = contentPath.Count() - 1 == Constants.FARSectionIndex ? contentPath.Count() - 1 : contentPath.Count();
                // TakeWhile with the index keeps the first itemCount path items and stops at the
                // first one past them.
                var partsToSkip = contentPath.TakeWhile((o, i) => i < itemCount);
                var id = string.Format("{0}/{1}", string.Join("/", partsToSkip), record["PID"]);
                // The bookmark lookup uses the id without BookmarkPrefix. The prefixed form only
                // goes into the href and header-description.
                string bookmarked = bookmarkRepository.IsSectionBookmarked(id) ? @"btn-bookmark bookmarked" : "btn-bookmark";
                string headerClass = "title-header";
                id = Constants.BookmarkPrefix + id;

                contentBuilder.AppendLine($"<DIV class='{headerClass}' id='{record["PID"]}' data-id='{record["PID"]}' header-description='{id}'>");
                contentBuilder.AppendLine($"<TABLE><TR><TD><DIV class='title-header-text'>{record["Section"]}&nbsp;&nbsp;{record["Description"]}</DIV></TD><TD><A class='{bookmarked}' href=\"{id}\"></A></TD></TR></TABLE>");
                contentBuilder.AppendLine(@"</DIV>");
                contentBuilder.AppendLine(FormatBodyText(record["Body"].ToString()) + @"<P>");
            }

            return contentBuilder.ToString();
        }

        /// <summary>
        /// Renders one section by PID and returns empty when no row matches. The bookmark id here
        /// is the full path string, rather than being rebuilt from the part path.
        /// </summary>
        private string GetFARSectionContent(ContentPath contentPath)
        {
            var section = contentPath[Constants.FARSectionIndex];
            var statement = "SELECT SECTION,DESCRIPTION,BODY FROM [FAR_SECTION] WHERE PID=?";
            var record = persistence.RunQuery(statement, section).FirstOrDefault(); 
            if (record == null)
            {
                return string.Empty;
            }

            var contentBuilder = new StringBuilder();
            var id = contentPath.PathString;
            string bookmarked = bookmarkRepository.IsSectionBookmarked(id) ? @"btn-bookmark bookmarked" : "btn-bookmark";
            string headerClass = "title-header";
            id = Constants.BookmarkPrefix + id;
            contentBuilder.AppendLine("<DIV class='" + headerClass + "' header-description='" + id + "'>");

            contentBuilder.AppendLine($"<TABLE><TR><TD><DIV class='title-header-text'>{record["Section"]}&nbsp;&nbsp;{record["Description"]}</DIV></TD><TD><A class='{bookmarked}' href=\"{id}\"></A></TD></TR></TABLE>");
            contentBuilder.AppendLine(@"</DIV>");
            contentBuilder.AppendLine(FormatBodyText(record["Body"].ToString()) + @"<P>");
            return contentBuilder.ToString();
        }

        /// <summary>
        /// Turns plain section text into HTML paragraphs, indenting list markers by level. Letters
        /// get 20px, digits 40px and roman numerals 80px.
        /// </summary>
        public string FormatBodyText(string body)
        {
            // Each newline becomes "<P>". The patterns below ignore case, so they match these as
            // "<p>".
            body = body
                .Replace("\n", "<P>")
                .ReplaceString("Need assistance?", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("[photo]", string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("[See footnotes at end of table]", "(See footnotes at end of table)", StringComparison.InvariantCultureIgnoreCase)
                .ReplaceString("[Reserved]", "(Reserved)", StringComparison.InvariantCultureIgnoreCase);
            // A paragraph starting "(ii)" is taken as the sign that roman numerals are used, so
            // "(i)" can be kept out of the letter pass.
            bool containsRomanValues = Regex.IsMatch(body, @"<p>\((ii)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

            int indent = 20;
            // A body that opens with "(a)" only gets a leading "<p>". The letter pass is skipped,
            // so none of its lettered paragraphs are indented.
            if (body.StartsWith("(a)"))
            {
                body = "<p>" + body;
            }
            else
            {
                // Only i is excluded, so "(v)" still takes the 20px letter indent. Once rewritten
                // it no longer starts with a bare "<p>", so the roman pass leaves it alone.
                string lowerCasePattern = containsRomanValues ? @"<p>\(((?![i])[a-z])\)" : @"<p>\(([a-z])\)";
                body = Regex.Replace(body, lowerCasePattern, m => string.Format("<p style='margin-left:{0}px;'>({1})", indent, m.Groups[1].Value), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            }

            // Matches a single digit from 1 to 9 only, so "(10)" and above keep no indent. Each
            // pass replaces the bare "<p>", which stops later patterns from matching the same
            // paragraph again.
            body = Regex.Replace(body, @"<p>\(([1-9])\)", m => string.Format("<p style='margin-left:{0}px;'>({1})", indent * 2, m.Groups[1].Value), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            if (containsRomanValues)
            {
                // Only i to vii are listed, so "(viii)" keeps a plain paragraph.
                body = Regex.Replace(body, @"<p>\((i|ii|iii|iv|v|vi|vii)\)", m => string.Format("<p style='margin-left:{0}px;'>({1})", indent * 4, m.Groups[1].Value), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            }

            // Each bracketed span, up to its first "]", gets a grey box of its own.
            body = Regex.Replace(body, @"\[.*?\]", m => "<div style='background-color: #EBEBEB;padding:5px;font-size:12px;margin:5px 0;'>" + m.Groups[0].Value + "</div>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            return body;
        }

        /// <summary>
        /// Uses the same count dispatch as GetContent, but a section path always gets the section
        /// title, even in bookmark mode.
        /// </summary>
        public string GetTitleByContentPath(ContentPath contentPath)
        {
            switch ((FARContentPath)contentPath.Count)
            {
                case FARContentPath.Root:
                    return GetFARRootTitle();
                case FARContentPath.Chapter:
                    return GetFARChapterTitle(contentPath);
                case FARContentPath.Part:
                    return GetFARPartTitle(contentPath);
                case FARContentPath.Section:
                    return GetFARSectionTitle(contentPath);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns only the SECTION column, without the description, or empty when the PID has no
        /// row.
        /// </summary>
        private string GetFARSectionTitle(ContentPath contentPath)
        {
            var section = contentPath[Constants.FARSectionIndex];
            var statement = "SELECT SECTION FROM FAR_SECTION WHERE PID=?";
            var record = persistence.RunQuery(statement, section).FirstOrDefault();
            if (record == null)
            {
                return string.Empty;
            }

            return record["Section"].ToString();
        }

        private string GetFARPartTitle(ContentPath contentPath)
        {
            var part = contentPath[Constants.FARPartIndex];
            var statement = "SELECT PID, PART, DESCRIPTION FROM FAR_PART WHERE PID=?";
            var record = persistence.RunQuery(statement, part).FirstOrDefault();
            if (record == null)
            {
                return string.Empty;
            }

            return string.Format("Part {0} - {1}", record["Part"], record["Description"]);
        }

        private string GetFARChapterTitle(ContentPath contentPath)
        {
            var chapter = contentPath[Constants.FARChapterIndex];
            var statement = "SELECT CHAPTERNAME, CHAPTERDESCRIPTION FROM FAR_CHAPTER WHERE PID=?";
            var record = persistence.RunQuery(statement, chapter).FirstOrDefault();
            if (record == null)
            {
                return string.Empty;
            }

            return string.Format("Volume {0} - {1}", record["ChapterName"], record["ChapterDescription"]);
        }

        /// <summary>
        /// Matches the root item's Text from GetContentItems.
        /// </summary>
        private string GetFARRootTitle()
        {
            return "Federal Aviation Regulations (CFR 14)";
        }
    }
}
