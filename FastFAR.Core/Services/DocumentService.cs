/*
 * Downloads document PDFs to local folders, reports whether a copy exists locally, removes local
 * copies, and writes stored thumbnail and logo images from the database out to temporary files.
 * Every local path comes from one rule: a folder named after the document's Id under
 * DocumentRootFolder, or a caller-chosen folder, holding the cleaned name plus ".pdf". Download,
 * lookup and removal rely on that rule matching. Batch methods get the documents for a set of ids
 * from alContentService and handle them one at a time, reporting total and position first. Image
 * methods return temporary file paths keyed by id, optionally turned into scheme URLs.
 */
using CommonLibrary.Extensions;
using CommonLibrary.FileSystem;
using CommonLibrary.Network;
using FastFAR.Core.Classes;
using FastFAR.Core.Persistence;
using FastFAR.Core.Services.Content;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FastFAR.Core.Services
{
    public class DocumentService
    {
        private readonly ApplicationData applicationData;
        private readonly DSPersistence persistence;
        private readonly ALContentService alContentService;

        public DocumentService(ApplicationData applicationData, DSPersistence persistence, ALContentService alContentService)
        {
            this.applicationData = applicationData;
            this.persistence = persistence;
            this.alContentService = alContentService;
        }

        /// <summary>
        /// Runs on a worker thread and returns the saved file's path. It returns an empty string
        /// when the download throws or leaves no file. A file left behind by a throwing download is
        /// deleted, so IsAvailableLocally will not report a broken copy. The target folder is
        /// created before the download starts.
        /// </summary>
        public async Task<string> DownloadDocumentAsync(Document document, string selectedPath = "", Action<double, double> setStatusAction = null, CancellationToken cancelationToken = default(CancellationToken))
        {
            return await Task.Run(() =>
            {
                string filePath = GetDocumentNameAndCreateFolder(document, selectedPath);
                try
                {
                    NetworkHelper.DownloadFile(document.Url, filePath, cancelationToken, setStatusAction, -1);
                }
                catch (Exception)
                {
                    if (DSFile.Exists(filePath))
                    {
                        DSFile.Delete(filePath);
                    }

                    return string.Empty;
                }

                return DSFile.Exists(filePath) ? filePath : string.Empty;
            });
        }

        /// <summary>
        /// Checks only the default location under DocumentRootFolder, so a copy exported to a
        /// selected path is not seen here.
        /// </summary>
        public bool IsAvailableLocally(Document document)
        {
            return DSFile.Exists(GetDocumentPath(document));
        }

        /// <summary>
        /// Builds the path without touching the disk. For example, Id 42 with no selected path
        /// gives DocumentRootFolder/42/ plus the cleaned name and ".pdf". It must stay in step with
        /// GetDocumentNameAndCreateFolder, or lookups and removals will miss downloaded files.
        /// </summary>
        public string GetDocumentPath(Document document, string selectedPath = "")
        {
            selectedPath = string.IsNullOrEmpty(selectedPath) ? Path.Combine(applicationData.DocumentRootFolder, string.Format("{0}", document.Id)) : selectedPath;
            return Path.Combine(selectedPath, document.Name.CleanFileName() + ".pdf");
        }

        /// <summary>
        /// Same path rule as GetDocumentPath, but it also creates the folder so the download has
        /// somewhere to write.
        /// </summary>
        private string GetDocumentNameAndCreateFolder(Document document, string selectedPath = "")
        {
            selectedPath = string.IsNullOrEmpty(selectedPath) ? Path.Combine(applicationData.DocumentRootFolder, string.Format("{0}", document.Id)) : selectedPath;
            DSDirectory.CreateDirectoryIfNotExists(selectedPath);
            return Path.Combine(selectedPath, document.Name.CleanFileName() + ".pdf");
        }

        /// <summary>
        /// Writes the document's stored image to "&lt;Id&gt;.jpg" in the temporary folder and
        /// returns that path. It returns empty for a null document, when no image row exists, or
        /// when writing fails.
        /// </summary>
        public string GetThumbnailImage(Document document)
        {
            if (document == null)
            {
                return string.Empty;
            }

            // If several image rows share the document id, only the first one returned is used.
            var record = persistence.RunQuery(string.Format("SELECT BINIMAGE FROM DOCUMENTIMAGES WHERE DOCUMENTID={0}", document.Id)).FirstOrDefault();
            if (record == null)
            {
                return string.Empty;
            }

            var imagePath = applicationData.GetFullPathInTemporaryFolder(string.Format("{0}.jpg", document.Id));
            try
            {
                // Any exception from the cast, the write or the follow-up treatment leaves an
                // empty path instead of propagating.
                DSFile.WriteAllBytes(imagePath, (byte[])record["BinImage"]);
                applicationData.SpecialTreatmentForFileCreatedInDataFolder(imagePath);
            }
            catch
            {
                imagePath = string.Empty;
            }

            return imagePath;
        }

        /// <summary>
        /// Returns image paths keyed by document id, and also by each parent id from DOCUMENTTREE,
        /// so a parent node can show a child's thumbnail. Rows whose image cannot be written are
        /// skipped entirely.
        /// </summary>
        public async Task<Dictionary<int, string>> GetThumbnailsCollectionAsync(string schemeName = "")
        {
            return await Task.Run(() =>
            {
                // The join drops images of documents that have no DOCUMENTTREE row, and yields one
                // row per parent link.
                var selectStatement = new StringBuilder()
                    .AppendLine("SELECT DOCUMENTIMAGES.DOCUMENTID, BINIMAGE, DOCUMENTTREE.PARENTID")
                    .AppendLine("FROM DOCUMENTIMAGES")
                    .AppendLine("JOIN DOCUMENTTREE ON DOCUMENTTREE.DOCUMENTID = DOCUMENTIMAGES.DOCUMENTID")
                    .ToString();

                var resultRecords = persistence.RunQuery(selectStatement);
                if (resultRecords == null)
                {
                    return new Dictionary<int, string>();
                }

                var thumbnailsCollection = new Dictionary<int, string>();
                foreach (var record in resultRecords)
                {
                    var imagePath = applicationData.GetFullPathInTemporaryFolder(string.Format("{0}.jpg", record["DocumentID"]));
                    try
                    {
                        DSFile.WriteAllBytes(imagePath, (byte[])record["BinImage"]);
                        applicationData.SpecialTreatmentForFileCreatedInDataFolder(imagePath);
                    }
                    catch
                    {
                        imagePath = string.Empty;
                    }

                    if (string.IsNullOrWhiteSpace(imagePath))
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(schemeName))
                    {
                        imagePath = imagePath.ToSchemeUrl(schemeName);
                    }

                    var parentDocumentId = Convert.ToInt32(record["ParentID"]);
                    // A parent takes only the first child image met, in query row order. For
                    // example, rows (doc 5, parent 1) then (doc 6, parent 1) give 1->5.jpg,
                    // 5->5.jpg and 6->6.jpg.
                    if (!thumbnailsCollection.ContainsKey(parentDocumentId))
                    {
                        thumbnailsCollection.Add(parentDocumentId, imagePath);
                    }

                    // A document's own image replaces one it took earlier as a parent; a document
                    // under more than one parent keeps the same image.
                    thumbnailsCollection[Convert.ToInt32(record["DocumentID"])] = imagePath;
                }

                return thumbnailsCollection;
            });
        }

        /// <summary>
        /// Writes each LOGOS row's image to the temporary folder under its stored FileName and
        /// returns the paths keyed by logo ID. Rows whose write fails are left out.
        /// </summary>
        public async Task<Dictionary<int, string>> GetLogosCollectionAsync(string schemeName = "")
        {
            return await Task.Run(() =>
            {
                var selectStatement = new StringBuilder()
                    .AppendLine("SELECT ID, FILENAME, BINIMAGE FROM LOGOS")
                    .ToString();

                var resultRecords = persistence.RunQuery(selectStatement);
                if (resultRecords == null)
                {
                    return new Dictionary<int, string>();
                }

                var logosCollection = new Dictionary<int, string>();
                foreach (var record in resultRecords)
                {
                    var imagePath = applicationData.GetFullPathInTemporaryFolder(string.Format("{0}", record["FileName"]));
                    try
                    {
                        DSFile.WriteAllBytes(imagePath, (byte[])record["BinImage"]);
                        applicationData.SpecialTreatmentForFileCreatedInDataFolder(imagePath);
                    }
                    catch
                    {
                        imagePath = string.Empty;
                    }

                    if (string.IsNullOrWhiteSpace(imagePath))
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(schemeName))
                    {
                        imagePath = imagePath.ToSchemeUrl(schemeName);
                    }

                    // Unlike the thumbnail map, this uses Add, so two rows with the same ID throw
                    // and end the task with that exception.
                    logosCollection.Add(Convert.ToInt32(record["ID"]), imagePath);
                }

                return logosCollection;
            });
        }

        /// <summary>
        /// Deletes default-location copies on a worker thread. Documents with no local copy still
        /// advance the progress count.
        /// </summary>
        public async Task RemoveDocumentsAsync(HashSet<int> selectedDocumentIds, Action<int, int> setStatusAction = null)
        {
            await Task.Run(() =>
            {
                var selectedDocuments = alContentService.GetDocumentsByIds(selectedDocumentIds);
                int total = selectedDocuments.Count();
                int currentDocument = 1;
                foreach (var document in selectedDocuments)
                {
                    // The status callback receives (total, position) before each document is
                    // handled, with position counting from 1. For example, three documents report
                    // 3,1 then 3,2 then 3,3.
                    setStatusAction?.Invoke(total, currentDocument++);
                    if (IsAvailableLocally(document))
                    {
                        string documentPath = GetDocumentPath(document);
                        DSFile.Delete(documentPath);
                        // Removes the Id-named folder that held the PDF. This non-recursive
                        // overload needs the folder to be empty, so any other file left in it
                        // makes the call throw.
                        Directory.Delete(Path.GetDirectoryName(documentPath));
                    }
                }

                return;
            });
        }

        /// <summary>
        /// Downloads to the default location, awaiting each document before starting the next. A
        /// failed download only yields an empty path, which is ignored, so the loop carries on.
        /// </summary>
        public async Task DownloadDocumentsAsync(HashSet<int> selectedDocumentIds, Action<int, int> setStatusAction = null)
        {
            var selectedDocuments = alContentService.GetDocumentsByIds(selectedDocumentIds);
            int total = selectedDocuments.Count();
            int currentDocument = 1;
            foreach (var document in selectedDocuments)
            {
                setStatusAction?.Invoke(total, currentDocument++);
                await DownloadDocumentAsync(document);
            }
        }

        /// <summary>
        /// Works like DownloadDocumentsAsync, but all files go straight into selectedPath with no
        /// Id folders. Two documents whose cleaned names match therefore write to the same file. An
        /// empty selectedPath falls back to the default location.
        /// </summary>
        public async Task ExportDocumentsAsync(HashSet<int> selectedDocumentIds, string selectedPath, Action<int, int> setStatusAction)
        {
            var selectedDocuments = alContentService.GetDocumentsByIds(selectedDocumentIds);
            int total = selectedDocuments.Count();
            int currentDocument = 1;
            foreach (var document in selectedDocuments)
            {
                setStatusAction?.Invoke(total, currentDocument++);
                await DownloadDocumentAsync(document, selectedPath);
            }
        }
    }
}
