/*
 * Serves the library's document tree from a database reached through IDSPersistence, builds
 * Document objects from it and marks how much of each document is on disk. Several lookup tables
 * are each loaded by one query on first use and then kept for the life of the instance, so later
 * database changes are not seen: property ids by name, file sizes, parent ids, logos, and the
 * files under each folder. GetDocuments picks a tree node from the depth and last element of a
 * ContentPath. It then fetches one row per property of each document there, groups the rows by
 * document and fills fields by property name. Download status comes from comparing document ids
 * with the numbered, non-empty folders under the application's document root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FastFAR.Core.Classes;
using FastFAR.Core.Utility;
using SQLite;
using CommonLibrary.Extensions;
using System.IO;
using FastFAR.Core.Contracts.Persistence;

namespace FastFAR.Core.Services.Content
{
    public class ALContentService
    {
        private readonly IDSPersistence persistence;
        private readonly ApplicationData applicationData;
        /// <summary>
        /// Keys are property names upper-cased with the invariant culture, so every lookup through
        /// GetPropertyValue must upper-case its name too.
        /// </summary>
        private Dictionary<string, int> propertyDictionary;
        /// <summary>
        /// Only documents with a non-null FILESIZE get an entry; ids missing here show as an empty
        /// size string.
        /// </summary>
        private Dictionary<int, long> docSizeDictionary;
        /// <summary>
        /// Ids that appear as some row's PARENTID, that is nodes with at least one child;
        /// GetALDocuments uses it to choose between listing a node's children and fetching the node
        /// itself.
        /// </summary>
        private HashSet<int> parentIdSet;
        private Dictionary<int, string> doccodeDictionary;
        private HashSet<int> contentSet;
        private Dictionary<int, HashSet<int>> folderDictionary;
        private Dictionary<Int32, Int32> logoDictionary;
        /// <summary>
        /// Cache of ancestor chains filled by GetParentIdsByDocumentId; unlike the other caches it
        /// is created in the constructor and grows by one entry per distinct id asked for.
        /// </summary>
        private Dictionary<int, IEnumerable<int>> parentIdsDictionary;

        private Dictionary<string, int> PropertyDictionary
        {
            get
            {
                if (propertyDictionary == null)
                {
                    // Two property names that are equal after upper-casing would make ToDictionary
                    // throw, since keys must be unique.
                    propertyDictionary = persistence.RunQuery("SELECT ID, PROPERTYNAME FROM DOCUMENTPROPERTIES")
                        .ToDictionary(x => x["PropertyName"].ToString().ToUpperInvariant(), x => Convert.ToInt32(x["ID"].ToString()));
                }

                return propertyDictionary;
            }
        }

        private Dictionary<int, long> DocSizeDictionary
        {
            get
            {
                if (docSizeDictionary == null)
                {
                    docSizeDictionary = persistence.RunQuery("SELECT ID, FILESIZE FROM DOCUMENTS WHERE FILESIZE IS NOT NULL")
                        .ToDictionary(x => Convert.ToInt32(x["ID"].ToString()), x => Convert.ToInt64(x["FileSize"].ToString()));
                }

                return docSizeDictionary;
            }
        }

        private HashSet<int> ParentIdSet
        {
            get
            {
                if (parentIdSet == null)
                {
                    // ToHashSet drops the repeats that come from a parent with several children.
                    parentIdSet = persistence.RunQuery("SELECT PARENTID FROM DOCUMENTTREE").Select(x => Convert.ToInt32(x["ParentID"].ToString())).ToHashSet();
                }

                return parentIdSet;
            }
        }

        private Dictionary<int, string> DoccodeDictionary
        {
            get
            {
                if (doccodeDictionary == null)
                {
                    // DISTINCT removes repeated rows that the DOCUMENTTREE join yields when a
                    // document has more than one tree row; only ready documents with a property id
                    // 2 row are kept.
                    doccodeDictionary = persistence.RunQuery("SELECT DISTINCT DOCUMENTS.ID, PROPERTYVALUE FROM DOCUMENTDATA JOIN DOCUMENTS ON DOCUMENTS.ID = DOCUMENTDATA.DOCUMENTID JOIN DOCUMENTTREE ON DOCUMENTTREE.DOCUMENTID = DOCUMENTDATA.DOCUMENTID WHERE PROPERTYID = 2 AND READYSTATUS = 1")
                       .ToDictionary(x => Convert.ToInt32(x["ID"].ToString()), x => x["PropertyValue"].ToString());
                }

                return doccodeDictionary;
            }
        }

        public HashSet<int> ContentSet
        {
            get
            {
                if (contentSet == null)
                {
                    // Ids of ready documents that have a row for property id 19 in DOCUMENTDATA;
                    // the property value itself is not read.
                    contentSet = persistence.RunQuery("SELECT DISTINCT DOCUMENTS.ID FROM DOCUMENTDATA JOIN DOCUMENTS ON DOCUMENTS.ID = DOCUMENTDATA.DOCUMENTID JOIN DOCUMENTTREE ON DOCUMENTTREE.DOCUMENTID = DOCUMENTDATA.DOCUMENTID WHERE PROPERTYID = 19 AND READYSTATUS = 1")
                        .Select(x => Convert.ToInt32(x["ID"].ToString())).ToHashSet();
                }

                return contentSet;
            }
        }

        /// <summary>
        /// Map of folder id to the ids of the file documents below that folder
        /// </summary>
        private Dictionary<int, HashSet<int>> FolderDictionary
        {
            get
            {
                if (folderDictionary == null)
                {
                    // The recursive query starts from every file row and then walks up the tree,
                    // so each file is paired with every folder above it, which becomes FOLDERID.
                    string folderQuery = new StringBuilder()
               .AppendLine("WITH cteR AS")
               .AppendLine("(")
               .AppendLine("SELECT DocumentID, ParentID")
               .AppendLine("FROM DocumentTree")
               .AppendLine("WHERE DocumentID IN(SELECT ID FROM DOCUMENTS WHERE DOCUMENTS.ISFILE=1)")
               .AppendLine("UNION ALL")
               .AppendLine("SELECT cteR.DocumentID, DocumentTree.ParentID")
               .AppendLine("FROM cteR JOIN DocumentTree ON cteR.ParentID = DocumentTree.DocumentID")
               .AppendLine(")")
               .AppendLine("SELECT DISTINCT cter.DocumentID, cter.PARENTID AS FOLDERID")
               .AppendLine("FROM Documents JOIN cteR ON Documents.ID = cteR.DocumentID WHERE Documents.ISFILE=1")
               .ToString();

                    // Grouping by FOLDERID gathers, for each ancestor, all file ids beneath it at
                    // any depth; a folder with no files below it gets no key, so
                    // GetDownloadDocumentStatus judges it by its own id alone.
                    var groups = persistence.RunQuery(folderQuery).GroupBy(r => Convert.ToInt32(r["FOLDERID"].ToString()));
                    folderDictionary = groups.ToDictionary(x => x.Key, x => x.Select(y => Convert.ToInt32(y["DocumentID"])).ToHashSet());
                }


                return folderDictionary;
            }
        }

        private Dictionary<int, int> LogoDictionary
        {
            get
            {
                if (logoDictionary == null)
                {
                    // Each document maps to at most one logo; two DOCUMENTLOGOS rows for the same
                    // document would make ToDictionary throw.
                    logoDictionary = persistence.RunQuery("SELECT DOCUMENTID, LOGOID FROM DOCUMENTLOGOS")
                        .ToDictionary(x => Convert.ToInt32(x["DocumentID"].ToString()), x => Convert.ToInt32(x["LogoID"].ToString()));
                }

                return logoDictionary;
            }
        }

        public ALContentService(IDSPersistence persistence, ApplicationData applicationData)
        {
            this.persistence = persistence;
            this.applicationData = applicationData;
            this.parentIdsDictionary = new Dictionary<int, IEnumerable<int>>();
        }

        public void Initialize()
        {
            // Reading the property forces the recursive folder query to run now rather than on the
            // first status lookup; the ContainsKey result is discarded.
            this.FolderDictionary.ContainsKey(0);
        }

        public ReferenceItem GetContentItems(DocumentType documentType)
        {
            // The Description strings are the ContentPath roots that GetTitleByContentPath maps
            // back to these same titles; every type other than AviationLibrary gets the TSOTOP
            // item.
            return documentType == DocumentType.AviationLibrary ?
                        new ReferenceItem()
                        {
                            Text = "Aviation Library",
                            Description = "AVTOP",
                            Icon = "AV"
                        }
                        :
                        new ReferenceItem()
                        {
                            Text = "ACs, ADs, TSOs, etc...",
                            Description = "TSOTOP",
                            Icon = "TSO"
                        };
        }

        public List<Document> UpdateDocumentDownloadStatus(List<Document> documents)
        {
            // The document folder is scanned once for the whole list, and each Document is changed
            // in place; the returned list is the same instance that was passed in.
            var downloadedDocuments = GetDownloadedDocuments();

            foreach (var document in documents)
            {
                document.DocumentDownloadStatus = GetDownloadDocumentStatus(document.Id, downloadedDocuments);
            }
            return documents;
        }

        /// <summary>
        /// AC and any type not listed share the TSOTOP root, matching GetContentItems.
        /// </summary>
        private string GetTopNameByDocumentType(DocumentType documentType)
        {
            switch (documentType)
            {
                case DocumentType.AviationLibrary:
                    return "AVTOP";

                case DocumentType.AC:
                default:
                    return "TSOTOP";
            }
        }


        public IEnumerable<Document> GetDocuments(ContentPath contentPath, DocumentType documentType)
        {
            // The path's depth, cast to ALContentPath, tells whether the caller is at the top
            // level; there node 0 is listed, otherwise the last path element is read as the node
            // id.
            ALContentPath currentLevel = (ALContentPath)contentPath.Count;
            if (currentLevel == ALContentPath.Root)
            {
                return GetALRootDocuments(contentPath, documentType);
            }
            else
            {
                return GetChapterDocuments(contentPath, documentType);
            }
        }

        private IEnumerable<Document> GetChapterDocuments(ContentPath contentPath, DocumentType documentType)
        {
            var id = Convert.ToInt32(contentPath.Last());
            return GetALDocuments(contentPath, id, documentType);
        }

        private IEnumerable<Document> GetALRootDocuments(ContentPath contentPath, DocumentType documentType)
        {
            return GetALDocuments(contentPath, 0, documentType);
        }

        /// <summary>
        /// Builds one Document per id from a query that returns one row per document-property pair,
        /// so grouping by ID brings each document's properties together. When id has children, the
        /// query lists those children; otherwise it returns the node with that id itself. Only
        /// READYSTATUS = 1 rows come back, and the type clause narrows them further.
        /// </summary>
        private IEnumerable<Document> GetALDocuments(ContentPath contentPath, int id, DocumentType documentType = DocumentType.All)
        {
            var documentsQuery = new StringBuilder()
              .AppendLine("SELECT DOCUMENTS.ID, PROPERTYID, PROPERTYVALUE FROM DOCUMENTDATA")
              .AppendLine("JOIN DOCUMENTS ON DOCUMENTS.ID = DOCUMENTDATA.DOCUMENTID")
              .AppendLine("JOIN DOCUMENTTREE ON DOCUMENTTREE.DOCUMENTID = DOCUMENTDATA.DOCUMENTID")
              .AppendLine("WHERE READYSTATUS = 1")
              .AppendLine($"AND {(ParentIdSet.Contains(id) ? "DOCUMENTTREE.PARENTID=" : "DOCUMENTTREE.DOCUMENTID=")}{id}")
              .AppendLine(GetDocumentTypeAndClause(documentType))
              .ToString();

            var groups = persistence.RunQuery(documentsQuery)
                .GroupBy(r => Convert.ToInt32(r["ID"].ToString()));
            var downloadedDocuments = GetDownloadedDocuments();

            var documents = new List<Document>();
            foreach (var group in groups)
            {
                // For a PathString P and document id 15 the Description is "P/15"; with no path,
                // as from GetDocumentById, it is empty.
                var description = contentPath != null ? $"{contentPath.PathString}/{group.Key}" : string.Empty;

                // GetPropertyValue returns an empty string for a missing property, so these fields
                // come out empty rather than null. CONTENT has runs of <br> shortened: five in a
                // row become three after the first Replace and two after the third; eight become
                // four, then two.
                var document = new Document()
                {
                    Id = group.Key,
                    Description = description,
                    Name = (GetPropertyValue(group, "TITLE") ?? string.Empty).RemoveHtmlLinebreaks(), //Title
                    ChapterTitle = GetPropertyValue(group, "CHAPTERTITLE"),
                    Code = GetPropertyValue(group, "DOCCODE"),
                    PublicationDate = GetPropertyValue(group, "PUBDATE"),
                    ChangeDate = GetPropertyValue(group, "MODDATE"),
                    Url = GetPropertyValue(group, "URL"),
                    Size = GetDocumentSize(group.Key),
                    Note = GetPropertyValue(group, "NOTE"),
                    Abbreviation = GetPropertyValue(group, "ABBREVIATION"),
                    ChapterText = GetPropertyValue(group, "CHAPTERTEXT"),
                    Applicability = GetPropertyValue(group, "APPLICABILITY"),
                    Office = GetPropertyValue(group, "OFFICE"),
                    Content = GetPropertyValue(group, "CONTENT")?.Replace("<br><br><br><br>", "<br><br>")?.Replace("<br><br><br><br>", "<br><br>")?.Replace("<br><br><br>", "<br><br>"),
                    RelatedRegulations = GetPropertyValue(group, "Related Regulation(s)"),
                    Cancels = GetPropertyValue(group, "Cancels"),
                    SectionNumbers = GetPropertyValue(group, "Section Number(s)"),
                    ChangeDescription = GetPropertyValue(group, "Change Description"),
                    DocumentDownloadStatus = GetDownloadDocumentStatus(group.Key, downloadedDocuments)
                };
                // Documents without a DOCUMENTLOGOS row get LogoId 0.
                document.LogoId = LogoDictionary.ContainsKey(document.Id) ? LogoDictionary[document.Id] : 0;
                documents.Add(document);
            }

            return documents;
        }

        /// <summary>
        /// Documents with no recorded size give an empty string, not a zero size.
        /// </summary>
        private string GetDocumentSize(int key)
        {
            if (!DocSizeDictionary.ContainsKey(key))
            {
                return string.Empty;
            }

            return DocSizeDictionary[key].BytesToString();
        }

        public Document GetDocumentById(int id)
        {
            // A null path leaves Description empty and DocumentType.All adds no DOCTYPE filter;
            // null is returned when no ready row matches.
            return GetALDocuments(null, id).FirstOrDefault();
        }

        public IEnumerable<Document> GetDocumentsByIds(HashSet<int> selectedDocumentIds)
        {
            // The ids are written straight into the IN list, so the set {3, 8} becomes "IN (3,8)".
            var ids = string.Join(",", selectedDocumentIds);
            // Unlike the folder query, this recursion walks down: it starts at the chosen rows and
            // adds every descendant, so choosing a folder brings in all files below it. The final
            // filter keeps only rows of ISFILE documents.
            var query = new StringBuilder()
               .AppendLine("WITH cteR AS")
               .AppendLine("(")
               .AppendLine("SELECT DocumentID, ParentID")
               .AppendLine("FROM DocumentTree")
               .AppendLine($"WHERE DocumentID IN ({ids})")
               .AppendLine("UNION ALL")
               .AppendLine("SELECT DocumentTree.DocumentID, DocumentTree.ParentID")
               .AppendLine("FROM cteR JOIN DocumentTree ON cteR.DocumentID = DocumentTree.ParentID")
               .AppendLine(")")
               .AppendLine("SELECT DISTINCT DocumentData.DocumentID, PropertyID, PropertyValue")
               .AppendLine("FROM(Documents JOIN DocumentData ON Documents.ID = DocumentData.DocumentID) JOIN cteR ON Documents.ID = cteR.DocumentID WHERE Documents.ISFILE=1")
               .ToString();

            var groups = persistence.RunQuery(query)
                .GroupBy(r => Convert.ToInt32(r["DocumentID"].ToString()));

            var documents = new List<Document>();
            foreach (var group in groups)
            {
                // Description, Abbreviation, download status and logo are not filled here, and
                // CONTENT is kept as stored.
                var document = new Document()
                {
                    Id = group.Key,
                    Name = (GetPropertyValue(group, "TITLE") ?? string.Empty).RemoveHtmlLinebreaks(),
                    ChapterTitle = GetPropertyValue(group, "CHAPTERTITLE"),
                    Code = GetPropertyValue(group, "DOCCODE"),
                    PublicationDate = GetPropertyValue(group, "PUBDATE"),
                    ChangeDate = GetPropertyValue(group, "MODDATE"),
                    Url = GetPropertyValue(group, "URL"),
                    Size = GetDocumentSize(group.Key),
                    Note = GetPropertyValue(group, "NOTE"),
                    ChapterText = GetPropertyValue(group, "CHAPTERTEXT"),
                    Applicability = GetPropertyValue(group, "APPLICABILITY"),
                    Office = GetPropertyValue(group, "OFFICE"),
                    Content = GetPropertyValue(group, "CONTENT"),
                    RelatedRegulations = GetPropertyValue(group, "Related Regulation(s)"),
                    Cancels = GetPropertyValue(group, "Cancels"),
                    SectionNumbers = GetPropertyValue(group, "Section Number(s)"),
                    ChangeDescription = GetPropertyValue(group, "Change Description")
                };

                if (document.HasFile)
                    documents.Add(document);
            }

            return documents;
        }

        /// <summary>
        /// The returned text is appended as its own line after the WHERE clause, so it must begin
        /// with AND or be empty.
        /// </summary>
        private string GetDocumentTypeAndClause(DocumentType documentType)
        {
            switch (documentType)
            {
                case DocumentType.AviationLibrary:
                    return $"AND DOCTYPE={(int)documentType}";

                case DocumentType.AC:
                    // The library type is stored as a single DOCTYPE value, while the AC list
                    // spans the AC, AD and TSO types; All adds no filter.
                    return $"AND (DOCTYPE={(int)DocumentType.AC} OR DOCTYPE={(int)DocumentType.AD} OR DOCTYPE={(int)DocumentType.TSO})";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// A folder's status is the combined state of every file below it: with files {5, 6} and
        /// downloaded {5} the result is PartiallyDownloaded, and with both downloaded it is
        /// Downloaded. An id not in FolderDictionary, whether a file or a folder with no files
        /// below it, is judged by its own id alone.
        /// </summary>
        private DocumentDownloadStatus GetDownloadDocumentStatus(int documentId, HashSet<int> downloadedDocuments)
        {
            if (FolderDictionary.ContainsKey(documentId))
            {
                var set = FolderDictionary[documentId];

                if (set.All(x => downloadedDocuments.Contains(x)))
                {
                    return DocumentDownloadStatus.Downloaded;
                }
                else if (set.Any(x => downloadedDocuments.Contains(x)))
                {
                    return DocumentDownloadStatus.PartiallyDownloaded;
                }
                else
                {
                    return DocumentDownloadStatus.NotDownloaded;
                }
            }
            else
            {
                if (!downloadedDocuments.Contains(documentId))
                {
                    return DocumentDownloadStatus.NotDownloaded;
                }
                else
                {
                    return DocumentDownloadStatus.Downloaded;
                }
            }
        }

        private HashSet<int> GetDownloadedDocuments()
        {
            // A document counts as downloaded when the root holds a non-empty subfolder named
            // after its id, so a subfolder named 123 with any entry adds 123. Every subfolder name
            // must parse as an integer, or Convert.ToInt32 throws.
            return Directory.GetDirectories(applicationData.DocumentRootFolder).Where(p => Directory.EnumerateFileSystemEntries(p).Any()).Select(x => Convert.ToInt32(new DirectoryInfo(x).Name)).ToHashSet();
        }


        /// <summary>
        /// Finds the property id by upper-cased name, then takes the first row of the group with
        /// that id. An empty string is returned both for an unknown name and for a document lacking
        /// the property, so callers cannot tell the two apart.
        /// </summary>
        private string GetPropertyValue(IGrouping<int, DSGenericRecord> group, string propertyName)
        {
            propertyName = propertyName.ToUpperInvariant();

            if (!PropertyDictionary.ContainsKey(propertyName))
            {
                return string.Empty;
            }
            var record = group.Where(x => Convert.ToInt32(x["PropertyID"].ToString()) == PropertyDictionary[propertyName]).FirstOrDefault();
            if (record == null)
            {
                return string.Empty;
            }

            return record["PropertyValue"].ToString();
        }

        public string GetTitleByContentPath(ContentPath contentPath)
        {
            // At the top level the title comes from the root name; deeper levels read property id
            // 1 of the last path element, passed as a query parameter rather than written into the
            // text.
            if ((ALContentPath)contentPath.Count == ALContentPath.Root)
            {
                switch (contentPath.Root)
                {
                    case "AVTOP":
                        return "Aviation Library";

                    case "TSOTOP":
                        return "ACs, ADs, TSOs, etc...";

                    default:
                        return string.Empty;
                }
            }
            else
            {
                var id = contentPath.Last();

                var query = "SELECT PROPERTYVALUE FROM DOCUMENTDATA WHERE DOCUMENTID=? AND PROPERTYID=1";
                var record = persistence.RunQuery(query, id).FirstOrDefault();
                if (record == null)
                {
                    return string.Empty;
                }

                return record["PropertyValue"].ToString();
            }
        }

        /// <summary>
        /// Returns the ancestors of documentId from the top-most down, followed by documentId
        /// itself, and caches that list per id. The query self-joins DocumentTree eight times, so
        /// at most eight ancestors are found, and LEFT JOIN yields null for levels beyond the top.
        /// </summary>
        public IEnumerable<int> GetParentIdsByDocumentId(int documentId)
        {
            if (parentIdsDictionary.ContainsKey(documentId))
            {
                return parentIdsDictionary[documentId];
            }

            var ancestorsQuery = new StringBuilder()
                .AppendLine("SELECT q1.DocumentID Parent1, q2.DocumentID Parent2, q3.DocumentID Parent3,")
                .AppendLine("q4.DocumentID Parent4, q5.DocumentID Parent5, q6.DocumentID Parent6,")
                .AppendLine("q7.DocumentID Parent7, q8.DocumentID Parent8")
                .AppendLine("FROM DocumentTree q0")
                .AppendLine("LEFT JOIN DocumentTree q1 ON q0.ParentID = q1.DocumentID")
                .AppendLine("LEFT JOIN DocumentTree q2 ON q1.ParentID = q2.DocumentID")
                .AppendLine("LEFT JOIN DocumentTree q3 ON q2.ParentID = q3.DocumentID")
                .AppendLine("LEFT JOIN DocumentTree q4 ON q3.ParentID = q4.DocumentID")
                .AppendLine("LEFT JOIN DocumentTree q5 ON q4.ParentID = q5.DocumentID")
                .AppendLine("LEFT JOIN DocumentTree q6 ON q5.ParentID = q6.DocumentID")
                .AppendLine("LEFT JOIN DocumentTree q7 ON q6.ParentID = q7.DocumentID")
                .AppendLine("LEFT JOIN DocumentTree q8 ON q7.ParentID = q8.DocumentID")
                .AppendLine($"WHERE q0.DocumentID = {documentId} LIMIT 1")
                .ToString();

            // Example: 30 under 20 under 10, where 10's own parent has no DocumentTree row.
            // Parent1 is 20, Parent2 is 10 and the rest are null; dropping nulls and reversing the
            // Parent1 to Parent8 order gives [10, 20], and then 30 is added.
            var result = persistence.RunQuery(ancestorsQuery).FirstOrDefault().Values.Where(v => v != null).Select(v => Convert.ToInt32(v)).Reverse().ToList();
            result.Add(documentId);

            if (!parentIdsDictionary.ContainsKey(documentId))
            {
                parentIdsDictionary.Add(documentId, result);
            }
            return result;
        }
    }
}
