/*
 * Backs the main page of a desktop view. The page calls the public ContentView_* methods, and each
 * one answers by building a DSCallConfig that names a page function, adds parameters and runs it
 * against this view. Loading first initialises the content service and sends the reference tree,
 * the user settings and the welcome HTML; only after that can a cloud sync and an update check
 * start. Selecting a path fills the current path, root, content and document fields, which Back,
 * Print, bookmarking and the document list read later. The set of selected document ids drives the
 * bulk remove, export and download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using CommonLibrary.Extensions;
using DSWebAppFramework.Common;
using DSWebAppFramework.Win;
using FastFAR.Common.Desktop.Helpers;
using FastFAR.Core;
using FastFAR.Core.Classes;
using FastFAR.Core.Repositories;
using FastFAR.Core.Services;
using FastFAR.Core.Services.Content;
using FastFAR.Core.Services.Update;
using FastFAR.Core.Utility;
using Newtonsoft.Json;
using TinyIoC;

namespace FastFAR.Common.Desktop.Views
{
    public class ContentView : DSView
    {
        #region Fields

        /// <summary>
        /// HTML of the last selected node. It is emptied for document roots and for the cloud and
        /// updates nodes, and Print does nothing while it is empty.
        /// </summary>
        private string currentContent;
        /// <summary>
        /// Documents shown for the current node. Each selection replaces the list, and it is
        /// refreshed after a bulk download or removal.
        /// </summary>
        private List<Document> currentDocuments;
        /// <summary>
        /// Root segment of the last selected path, which the next and previous section switches
        /// read.
        /// </summary>
        private string currentRoot;
        private ContentPath currentContentPath;
        /// <summary>
        /// Paths left by Back. Forward pops from this stack, and the page empties it through
        /// ContentView_ClearForward.
        /// </summary>
        private Stack<string> forwardStack = new Stack<string>();
        /// <summary>
        /// Ids of the checked documents. Remove, export and download act on this set, and a
        /// document list refresh with a status update empties it.
        /// </summary>
        private HashSet<int> selectedDocumentIds;

        /// <summary>
        /// Off-screen browser reused by every print. Its DocumentCompleted handler opens the print
        /// dialog once the HTML has loaded.
        /// </summary>
        private WebBrowser printBrowser = new WebBrowser();

        private ContentService contentService;
        private ALContentService alContentService;
        private UpdateService updateService;
        private SyncCloudService syncCloudService;
        private DocumentService documentService;

        private ApplicationData applicationData;
        private BookmarkRepository bookmarkRepository;
        private UserSettingRepository userSettingsRepository;

        /// <summary>
        /// Search mode passed to summary requests. It keeps the enum default until the page reports
        /// a change.
        /// </summary>
        private SearchVariant searchVariant;

        /// <summary>
        /// Set once the thumbnail and logo collections have been sent, so later list updates skip
        /// fetching them again.
        /// </summary>
        private bool isThumbnailsLoaded;

        #endregion

        /// <summary>
        /// Resolves each service from the current TinyIoC container, so all of them must be
        /// registered before any ContentView is built.
        /// </summary>
        public ContentView(IDSWindowController wc)
            : base(wc)
        {
            contentService = TinyIoCContainer.Current.Resolve<ContentService>();
            updateService = TinyIoCContainer.Current.Resolve<UpdateService>();
            applicationData = TinyIoCContainer.Current.Resolve<ApplicationData>();
            bookmarkRepository = TinyIoCContainer.Current.Resolve<BookmarkRepository>();
            userSettingsRepository = TinyIoCContainer.Current.Resolve<UserSettingRepository>();
            syncCloudService = TinyIoCContainer.Current.Resolve<SyncCloudService>();
            documentService = TinyIoCContainer.Current.Resolve<DocumentService>();
            alContentService = TinyIoCContainer.Current.Resolve<ALContentService>();

            this.selectedDocumentIds = new HashSet<int>();
        }

        /// <summary>
        /// The content setup and the initial page call run on a worker task. The sync and the
        /// update check are started only after that task completes, so the page already has its
        /// data when they begin.
        /// </summary>
        public async void ContentView_Loaded()
        {
            await Task.Run(() =>
            {
                // Runs before any content query below, including the reference items sent in the
                // same call.
                this.contentService.Initialize();

                DSCallConfig.SetMethod("contentView_Initialize")
                    .AddParam("referenceItems", this.contentService.GetReferenceItems().ToJson())
                    .AddParam("isLoggedIn", this.userSettingsRepository.IsLoggedIn)
                    .AddParam("email", this.userSettingsRepository.Email)
                    .AddParam("fontFamily", this.userSettingsRepository.FontFamily)
                    .AddParam("fontSize", this.userSettingsRepository.FontSize)
                    .AddParam("yearIconName", this.GetYearIconName())
                    .AddParam("showNavigation", this.userSettingsRepository.PdfShowNavigation)
                    .AddParam("welcomeHtml", this.GetWelcomePageContent())
                    .Run(this);
            });

            // sync user data over cloud
            this.SyncUserDataIfNeeded();

            // check for updates
            this.CheckForUpdatesIfNeeded();
        }

        /// <summary>
        /// Does nothing unless the update service reports that a check is due. If one is due, the
        /// update modal opens after the delay rather than during load.
        /// </summary>
        private async void CheckForUpdatesIfNeeded()
        {
            if (updateService.ShouldCheckForUpdates())
            {
                // wait for 3 seconds
                await Task.Delay(3000);
                ShowUpdatesView();
            }
        }

        private void ShowUpdatesView()
        {
            new UpdatesView(FFWindow.ViewManager).ShowModal(640, 450);
        }

        /// <summary>
        /// Needs both the startup flag and auto-sync to be set. The flag is cleared before the
        /// await, so a second load during the sync does not start another one.
        /// </summary>
        private async void SyncUserDataIfNeeded()
        {
            if (this.userSettingsRepository.SyncOnStartup && this.userSettingsRepository.IsAutoSync)
            {
                this.userSettingsRepository.SyncOnStartup = false;
                this.ShowProgressDialog("Please wait...");
                await syncCloudService.SyncUserDataAsync();
                this.HideProgressDialog();
            }
        }

        #region Search

        /// <summary>
        /// A blank or whitespace term returns without a request or a progress dialog. The summary
        /// uses whatever searchVariant was last set.
        /// </summary>
        public async void ContentView_Search(string searchTerm)
        {
            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                return;
            }

            this.ShowProgressDialog("Please wait...");
            var searchSummary = await contentService.GetSearchSummaryAsync(searchTerm, this.searchVariant);

            DSCallConfig.SetMethod("contentView_UpdateSearchSummary")
                .AddParam("searchTerm", searchTerm)
                .AddParam("searchSummary", searchSummary.ToJson())
                .Run(this);

            this.HideProgressDialog();
        }

        /// <summary>
        /// The page passes the content variant as an int, which is cast straight to ContentVariant.
        /// The result for that variant and page replaces the page's search content.
        /// </summary>
        public async void ContentView_ChangeSearchContentVariant(string searchTerm, int contentVariant, int pageNumber)
        {
            this.ShowProgressDialog("Please wait...");
            var searchResult = await this.contentService.GetSearchContentAsync(searchTerm, (ContentVariant)contentVariant, pageNumber);

            DSCallConfig.SetMethod("contentView_UpdateSearchContent")
                .AddParam("searchResult", searchResult.ToJson())
                .Run(this);

            this.HideProgressDialog();
        }

        /// <summary>
        /// Parses the path, tells the page an update has started, resets the content state and then
        /// loads by root. The content type reported by the service, not the switch, decides whether
        /// HTML, a single document or a list is shown. For example, a FARTOP path that the service
        /// marks for jumping loads its HTML and then scrolls to the section segment.
        /// </summary>
        public void ContentView_OnNodeSelected(string path)
        {
            this.currentContentPath = new ContentPath(path);

            DSCallConfig.SetMethod("contentView_ContentStartUpdate")
                .AddParam("currentPath", this.currentContentPath.PathString)
                .Run(this);

            // Both fields are reset, so a root that loads neither content nor documents leaves
            // them empty for Print and the list code.
            this.currentDocuments = new List<Document>();
            this.currentContent = string.Empty;
            var jumpId = string.Empty;

            this.currentRoot = this.currentContentPath.Root;
            switch (this.currentContentPath.Root)
            {
                case "FARTOP":
                    // The section segment of the path is the anchor to scroll to after the content
                    // is rendered.
                    if (this.contentService.ShouldJumpToSection(this.currentContentPath))
                    {
                        jumpId = this.currentContentPath[Constants.FARSectionIndex];
                    }

                    this.currentContent = this.contentService.GetContentForPath(this.currentContentPath);
                    break;

                // AVTOP and TSOTOP differ only in the document type they query.
                case "AVTOP":
                    this.currentDocuments = this.contentService.GetDocumentsForPath(this.currentContentPath, DocumentType.AviationLibrary).ToList();
                    break;

                case "TSOTOP":
                    this.currentDocuments = this.contentService.GetDocumentsForPath(this.currentContentPath, DocumentType.AC).ToList();
                    break;

                // The cloud and updates roots open modals and leave the content and documents
                // empty.
                case "DSCLOUD":
                    this.ShowCloudView();
                    break;

                case "UPDATES":
                    this.ShowUpdatesView();
                    break;

                default:
                    this.currentContent = this.contentService.GetContentForPath(this.currentContentPath);
                    break;
            }

            // Type detection is separate from the root switch, so a root's loading branch and its
            // rendering are decided independently.
            var contentType = this.contentService.GetContentType(this.currentContentPath);

            if (contentType == ContentType.Html)
            {
                DSCallConfig.SetMethod("contentView_UpdateContent")
                    .AddParam("content", this.currentContent)
                    .AddParam("title", this.contentService.GetTitleByDescription(this.currentContentPath))
                    .Run(this);

                // The jump is sent after the content update so that the target anchor already
                // exists in the page.
                if (!string.IsNullOrWhiteSpace(jumpId))
                {
                    DSCallConfig.SetMethod("contentView_JumpToSection")
                        .AddParam("id", jumpId)
                        .Run(this);
                }
            }
            else if (contentType == ContentType.Documents)
            {
                // With a local copy available, the first document is shown directly. With one to
                // fetch, the in-app download runs, including its unlock check. Otherwise the list
                // is rendered. First() throws on an empty list, so these two branches depend on
                // the service checks passing only when documents exist.
                if (this.contentService.ShouldShowLocalDocument(this.currentDocuments))
                {
                    var document = this.currentDocuments.First();

                    var documentPath = this.documentService.GetDocumentPath(document);
                    this.ShowLocalDocument(documentPath, document.Name);
                }
                else if (this.contentService.ShouldShowDownloadDocument(this.currentDocuments))
                {
                    this.ContentView_DownloadDocumentInApp(this.currentDocuments.First().Id);
                }
                else
                {
                    this.UpdateDocumentsList(false);
                }
            }
        }

        /// <summary>
        /// Pushes the current path for Forward, then selects the path without its last segment.
        /// When nothing is left after dropping it, the home path is used. A node must have been
        /// selected first, because currentContentPath is read directly.
        /// </summary>
        public void ContentView_BackButtonClicked()
        {
            this.forwardStack.Push(this.currentContentPath.PathString);

            var previousPath = this.currentContentPath.DropLast();
            var backPath = previousPath.Count() == 0 ? "GOHOME" : string.Join("/", previousPath);
            this.ContentView_OnNodeSelected(backPath);
        }

        /// <summary>
        /// Re-selecting does not touch the stack, so the count sent afterwards is what remains.
        /// With two entries, one path is popped and a count of 1 is sent. On an empty stack, only
        /// the count of 0 is sent.
        /// </summary>
        public void ContentView_ForwardButtonClicked()
        {
            if (this.forwardStack.Count > 0)
            {
                var path = this.forwardStack.Pop();
                this.ContentView_OnNodeSelected(path);
            }

            DSCallConfig.SetMethod("contentView_UpdateForwardButton")
                .AddParam("count", this.forwardStack.Count)
                .Run(this);
        }

        public void ContentView_ClearForward()
        {
            this.forwardStack.Clear();
        }

        /// <summary>
        /// Sends the document list with the current settings. With updateDownloadStatus true, it
        /// first clears the selection and refreshes each document's download state. The first call
        /// also fetches the thumbnail and logo collections behind a progress dialog.
        /// </summary>
        private async void UpdateDocumentsList(bool updateDownloadStatus = false)
        {
            // Taken from the first document before any status refresh. FirstOrDefault passes null
            // when the list is empty.
            var thumbnail = this.documentService.GetThumbnailImage(this.currentDocuments.FirstOrDefault());
            if (updateDownloadStatus)
            {
                this.selectedDocumentIds.Clear();
                this.currentDocuments = this.alContentService.UpdateDocumentDownloadStatus(this.currentDocuments);
            }

            // An empty thumbnail stays empty. Any other value becomes a scheme URL. The title
            // falls back from the service title to the first document's name and then to an empty
            // string.
            var callConfig = DSCallConfig.SetMethod("contentView_UpdateDocuments")
                .AddParam("pdfAutoDownload", this.userSettingsRepository.PdfAutoDownload)
                .AddParam("documents", this.currentDocuments.ToJson())
                .AddParam("thumbnailImage", thumbnail == string.Empty ? string.Empty : thumbnail.ToSchemeUrl(Constants.SchemeName))
                .AddParam("title", this.contentService.GetTitleByDescription(this.currentContentPath) ?? this.currentDocuments.FirstOrDefault()?.Name ?? string.Empty)
                .AddParam("documentViewVariant", (int)this.userSettingsRepository.DocumentViewVariant)
                .AddParam("showNavigation", this.userSettingsRepository.PdfShowNavigation)
                .AddParam("breadcrumbHtml", this.contentService.GetBreadcrumb(this.currentContentPath))
                .AddParam("showGridListSwitch", this.currentContentPath.Root == "AVTOP");

            // Fetched only once per view. Later calls send the list without the two collections.
            if (!this.isThumbnailsLoaded)
            {
                this.ShowProgressDialog("Please wait...");
                var thumbnailsCollection = await this.documentService.GetThumbnailsCollectionAsync(Constants.SchemeName);
                var logosCollection = await this.documentService.GetLogosCollectionAsync(Constants.SchemeName);
                this.HideProgressDialog();
                callConfig.AddParam("thumbnailsCollection", JsonConvert.SerializeObject(thumbnailsCollection));
                callConfig.AddParam("logosCollection", JsonConvert.SerializeObject(logosCollection));
                this.isThumbnailsLoaded = true;
            }

            callConfig.Run(this);
        }

        public void ContentView_PdfAutoDownloadChanged()
        {
            // The page sends no value, so this toggle relies on the page and the stored state
            // staying in step.
            this.userSettingsRepository.PdfAutoDownload = !this.userSettingsRepository.PdfAutoDownload;
        }

        public void ContentView_OpenLinkInBrowser(string url)
        {
            FFWindow.Instance.OpenSystemFeature(SystemFeature.Url, url);
        }

        /// <summary>
        /// Strips the bookmark prefix to get the section, toggles its bookmark and reports the new
        /// state. The description sent back always carries the prefix, even if the input did not.
        /// </summary>
        public void ContentView_BookmarkSection(string description, bool shouldUpdateBookmarks)
        {
            var section = description.Replace(Constants.BookmarkPrefix, string.Empty);
            var title = this.contentService.GetTitleByDescription(section);
            var bookmarked = this.bookmarkRepository.ToggleBookmark(title, section);
            DSCallConfig.SetMethod("contentView_ToogleBookmark")
                .AddParam("bookmarked", bookmarked)
                .AddParam("description", Constants.BookmarkPrefix + section)
                .Run(this);

            // The full bookmark list is reloaded only when the caller asks for it.
            if (shouldUpdateBookmarks)
            {
                this.ContentView_UpdateBookmarks();
            }
        }

        /// <summary>
        /// Fetches the bookmarks behind a progress dialog, then sends them as JSON.
        /// </summary>
        public void ContentView_UpdateBookmarks()
        {
            this.ShowProgressDialog("Please wait...");
            var data = this.contentService.GetBookmarks();
            this.HideProgressDialog();

            DSCallConfig.SetMethod("contentView_UpdateBookmarks")
               .AddParam("bookmarks", data.ToJson())
               .Run(this);
        }

        /// <summary>
        /// Runs when the print browser finishes loading the HTML, and opens the print dialog for
        /// it.
        /// </summary>
        private void WebBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            ((WebBrowser)sender).ShowPrintDialog();
        }

        /// <summary>
        /// Loads the current HTML into the off-screen browser on the main thread. The completion
        /// handler then opens the print dialog.
        /// </summary>
        public void ContentView_Print()
        {
            // A document list or modal root leaves the content empty, and there is nothing to print.
            if (string.IsNullOrEmpty(this.currentContent))
            {
                return;
            }

            FFWindow.Instance.InvokeOnMainThread(() =>
            {
                this.printBrowser.DocumentText = this.currentContent;
                // Removing the handler before adding it keeps exactly one handler attached,
                // however many times Print runs.
                this.printBrowser.DocumentCompleted -= this.WebBrowser_DocumentCompleted;
                this.printBrowser.DocumentCompleted += this.WebBrowser_DocumentCompleted;
            });

        }

        public void ContentView_ShowSettingsView()
        {
            new SettingsView(FFWindow.ViewManager).ShowModal(640, 500);
        }

        /// <summary>
        /// Checking copies the ids of all current documents into a new set. Unchecking empties the
        /// set.
        /// </summary>
        public void ContentView_SelectAllClicked(bool isChecked)
        {
            if (isChecked)
            {
                this.selectedDocumentIds = new HashSet<int>(this.currentDocuments.Select(d => d.Id));
            }
            else
            {
                this.selectedDocumentIds.Clear();
            }
        }

        /// <summary>
        /// Checking adds the id and unchecking removes it. A repeated click with the same state
        /// leaves the set unchanged.
        /// </summary>
        public void ContentView_DocumentCheckboxClicked(int documentId, bool isChecked)
        {
            if (isChecked && !this.selectedDocumentIds.Contains(documentId))
            {
                this.selectedDocumentIds.Add(documentId);
            }
            else if (!isChecked && this.selectedDocumentIds.Contains(documentId))
            {
                this.selectedDocumentIds.Remove(documentId);
            }
        }

        /// <summary>
        /// A locked app gets a confirmation dialog whose result goes to
        /// ContentView_UnlockDialogCallback. An unknown id returns silently. Otherwise the file is
        /// downloaded with byte progress shown, and then displayed from the returned local path.
        /// </summary>
        public async void ContentView_DownloadDocumentInApp(int documentId)
        {
            if (!this.applicationData.IsUnlocked)
            {
                this.ShowConfirmationDialog("FastFAR", "This app in demo/locked mode. Please register/unlock this app to use this functionality.", this.ContentView_UnlockDialogCallback, "Close", "Unlock");
                return;
            }

            var document = this.alContentService.GetDocumentById(documentId);
            if (document == null)
            {
                return;
            }

            this.ShowProgressDialog("Please wait...");
            var path = await this.documentService.DownloadDocumentAsync(document, string.Empty, (fileLength, currentLength) =>
            {
                // update UI progress on document loading
                this.UpdateDownloadStatus(fileLength, currentLength);
            });

            this.HideProgressDialog();

            this.ShowLocalDocument(path, document.Name);
        }

        /// <summary>
        /// A variant of 1 opens the unlock view and 2 calls RestorePurchase. Any other value does
        /// nothing.
        /// </summary>
        public void ContentView_UnlockDialogCallback(int variant)
        {
            switch (variant)
            {
                case 1:
                    this.ShowUnlockView();
                    break;

                case 2:
                    this.RestorePurchase();
                    break;
            }
        }

        /// <summary>
        /// Returns when nothing is selected. After removal, the list is refreshed with a status
        /// update, which also clears the selection.
        /// </summary>
        public async void ContentView_RemoveDocuments()
        {
            if (this.selectedDocumentIds == null || this.selectedDocumentIds.Count == 0)
            {
                return;
            }

            this.ShowProgressDialog("Please wait...");
            await this.documentService.RemoveDocumentsAsync(this.selectedDocumentIds, this.UpdateStatus);
            this.HideProgressDialog();
            this.UpdateDocumentsList(true);
            this.ShowMessage("FastFAR", "Remove complete", "Close");
        }

        /// <summary>
        /// Needs a selection. Export runs only when the folder dialog returns OK with a non-blank
        /// path, and the dialog is disposed when the block ends.
        /// </summary>
        public async void ContentView_ExportDocuments()
        {
            if (this.selectedDocumentIds == null || this.selectedDocumentIds.Count == 0)
            {
                return;
            }

            using (var fbd = new FolderBrowserDialog())
            {
                var result = fbd.ShowDialog();

                if (result == DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                {
                    await this.ExportDocumentsAsync(fbd.SelectedPath);
                }
            }
        }

        /// <summary>
        /// Unlike remove and download, export does not refresh the list, so the selection stays as
        /// it was.
        /// </summary>
        private async Task ExportDocumentsAsync(string selectedPath)
        {
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                return;
            }
            this.ShowProgressDialog("Please wait...");
            await this.documentService.ExportDocumentsAsync(this.selectedDocumentIds, selectedPath, this.UpdateStatus);
            this.HideProgressDialog();
            this.ShowMessage("FastFAR", "Export complete", "Close");
        }

        /// <summary>
        /// Downloads all selected documents with count progress, then refreshes the list and
        /// statuses, which clears the selection.
        /// </summary>
        public async void ContentView_DownloadDocuments()
        {
            if (this.selectedDocumentIds == null || this.selectedDocumentIds.Count == 0)
            {
                return;
            }

            this.ShowProgressDialog("Please wait...");
            await this.documentService.DownloadDocumentsAsync(this.selectedDocumentIds, this.UpdateStatus);
            this.HideProgressDialog();
            this.UpdateDocumentsList(true);
            this.ShowMessage("FastFAR", "Download complete", "Close");
        }

        /// <summary>
        /// Shows byte progress in megabytes. The "F" format uses the culture's default number of
        /// decimals, giving text such as "1.50 of 3.00 Mb" where that default is two.
        /// </summary>
        private void UpdateDownloadStatus(double fileLength, double currentLength)
        {
            var progressText = currentLength.BytesToMegabytes().ToString("F") + " of " + fileLength.BytesToMegabytes().ToString("F") + " Mb";
            DSCallConfig.SetMethod("contentView_UpdateDownloadStatus")
                .AddParam("statusText", progressText)
                .Run(this);
        }

        /// <summary>
        /// Shows item progress as a count, such as "3 of 10" for the third of ten documents.
        /// </summary>
        private void UpdateStatus(int total, int current)
        {            
            var progressText = $"{current} of {total}";
            DSCallConfig.SetMethod("contentView_UpdateDownloadStatus")
                .AddParam("statusText", progressText)
                .Run(this);
        }

        /// <summary>
        /// The title falls back to the document name when the path has no title. The file path is
        /// turned into a URL on the app's scheme so the page can load the PDF.
        /// </summary>
        public void ShowLocalDocument(string documentPath, string documentName)
        {
            DSCallConfig.SetMethod("contentView_ShowPdf")
                .AddParam("title", this.contentService.GetTitleByDescription(this.currentContentPath) ?? documentName)
                .AddParam("breadcrumbHtml", this.contentService.GetBreadcrumb(this.currentContentPath))
                .AddParam("documentName", documentPath.ToSchemeUrl(Constants.SchemeName))
                .AddParam("pdfShowNavigation", this.userSettingsRepository.PdfShowNavigation)
                .Run(this);
        }

        /// <summary>
        /// Stores the chosen layout, then re-renders the list without refreshing download status.
        /// </summary>
        public void ContentView_ViewVariantChanged(int viewVariant)
        {
            this.userSettingsRepository.DocumentViewVariant = (DocumentViewVariant)viewVariant;
            this.UpdateDocumentsList();
        }

        public void ContentView_SearchVariantChanged(int variant)
        {
            this.searchVariant = (SearchVariant)variant;
        }

        public void ContentView_TooglePdfNavigation()
        {
            this.userSettingsRepository.PdfShowNavigation = !this.userSettingsRepository.PdfShowNavigation;
        }

        /// <summary>
        /// Saves the document's remote URL to a file the user picks, not the local copy. When the
        /// download succeeds, the saved file is opened with the system handler.
        /// </summary>
        public void ContentView_SavePdfForExternalView(int documentId)
        {
            var document = this.alContentService.GetDocumentById(documentId);
            if (document == null)
            {
                return;
            }

            // The suggested file name is the document name passed through CleanFileName.
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "PDF File|*.pdf",
                Title = @"Save a document",
                FileName = document.Name.CleanFileName()
            };

            var dialogResult = saveFileDialog.ShowDialog();

            if (dialogResult != DialogResult.OK || string.IsNullOrWhiteSpace(saveFileDialog.FileName))
            {
                return;
            }

            this.ShowProgressDialog("Please wait...");
            using (var webClient = new WebClient())
            {
                // Handlers are attached before DownloadFileAsync starts. The completed handler
                // also runs on failure: it then removes the partial file and shows the error.
                webClient.DownloadFileCompleted += (sender, e) =>
                {
                    this.HideProgressDialog();
                    if (e.Error != null)
                    {
                        if (File.Exists(saveFileDialog.FileName))
                        {
                            File.Delete(saveFileDialog.FileName);
                        }

                        this.ShowMessage(string.Empty, e.Error.Message, "Close");
                        return;
                    }

                    this.ShowMessage(string.Empty, Constants.DocumentSuccessfullyDownloaded, "Close");
                    FFWindow.Instance.OpenSystemFeature(SystemFeature.Url, saveFileDialog.FileName);
                };

                webClient.DownloadProgressChanged += (sender, e) =>
                {
                    this.UpdateDownloadStatus(e.TotalBytesToReceive, e.BytesReceived);
                };

                // The download uses the document's Url, which must be a valid absolute URI or the
                // Uri constructor throws.
                webClient.DownloadFileAsync(new Uri(document.Url), saveFileDialog.FileName);
            }
        }

        /// <summary>
        /// Opens the cloud account modal. It is given a callback that resends the login state and
        /// email to this page.
        /// </summary>
        private void ShowCloudView()
        {
            new CloudAccountView(FFWindow.ViewManager)
            {
                ViewUpdater = () => DSCallConfig.SetMethod("contentView_RaldaviaCloud").AddParam("isLoggedIn", this.userSettingsRepository.IsLoggedIn).AddParam("email", this.userSettingsRepository.Email).Run(this)
            }.ShowModal(640, 460);
        }

        public void ShowUnlockView()
        {
            new UnlockView(FFWindow.ViewManager).ShowModal(1024, 768);
        }

        public void RestorePurchase()
        {
        }

        /// <summary>
        /// Reads the welcome HTML asset and puts the store URL into its format placeholder. Because
        /// string.Format is used, any literal braces in the file must be doubled. The service CSS
        /// is prepended to the result.
        /// </summary>
        private string GetWelcomePageContent()
        {
            var file = new AssetHelper().GetFullPath(Path.Combine("raldavia", "Views", "WelcomeView", "WelcomeView.html"));
            var content = CommonLibrary.FileSystem.DSFile.ReadAllText(file);

            var storeUrl = "http://www.vendor.example/PRODUCTS/Safelog/";
            content = string.Format(content, storeUrl);

            return this.contentService.GetCSS() + content;
        }

        #endregion

        /// <summary>
        /// The left and right arrow keys go back and forward. The page performs the navigation so
        /// its history state stays in step.
        /// </summary>
        public override void KeyDown(int keyCode)
        {
            // Keys other than the left and right arrows are ignored.
            switch (keyCode)
            {
                case (int)Keys.Left:
                    this.PressBackButton();
                    break;
                case (int)Keys.Right:
                    this.PressForwardButton();
                    break;
            }
        }

        private void PressForwardButton()
        {
            DSCallConfig.SetMethod("contentView_PressForwardButton")
                .Run(this);
        }

        private void PressBackButton()
        {
            DSCallConfig.SetMethod("contentView_PressBackButton")
                .Run(this);
        }

        /// <summary>
        /// Moves forward through the roots in the order GOHOME, FARTOP, DEFTOP, AVTOP, TSOTOP.
        /// TSOTOP and any unknown root wrap to GOHOME.
        /// </summary>
        private void NavigateToNextSection()
        {
            var path = string.Empty;

            switch (this.currentRoot)
            {
                case "GOHOME":
                    path = "FARTOP";
                    break;
                case "FARTOP":
                    path = "DEFTOP";
                    break;
                case "DEFTOP":
                    path = "AVTOP";
                    break;
                case "AVTOP":
                    path = "TSOTOP";
                    break;
                default:
                    path = "GOHOME";
                    break;
            }

            DSCallConfig.SetMethod("contentView_NavigateToPath")
                .AddParam("path", path)
                .Run(this);
        }

        /// <summary>
        /// The reverse of the next-section order. GOHOME and any unknown root go to TSOTOP.
        /// </summary>
        private void NavigateToPreviousSection()
        {
            var path = string.Empty;

            switch (this.currentRoot)
            {
                case "GOHOME":
                    path = "TSOTOP";
                    break;
                case "FARTOP":
                    path = "GOHOME";
                    break;
                case "DEFTOP":
                    path = "FARTOP";
                    break;
                case "AVTOP":
                    path = "DEFTOP";
                    break;
                case "TSOTOP":
                    path = "AVTOP";
                    break;
                default:
                    path = "TSOTOP";
                    break;
            }

            DSCallConfig.SetMethod("contentView_NavigateToPath")
                .AddParam("path", path)
                .Run(this);
        }

        /// <summary>
        /// From the 15th of December, returns the next year alone. From the 15th of July to the
        /// 14th of December, returns a span such as "Y-Y+1". Before that, returns the current year.
        /// The &amp;&amp; binds before the ||, so any day from August to November gives the span.
        /// </summary>
        private string GetYearIconName()
        {
            var date = DateTime.Today;

            if (date.Month == 12 && date.Day >= 15)
            {
                return $"{date.Year + 1}";
            }

            if (date.Month > 7 || date.Month >= 7 && date.Day >= 15)
            {
                return $"{date.Year}-{date.Year + 1}";
            }

            return $"{date.Year}";
        }

        private void InitAppstore()
        {
        }
    }
}
