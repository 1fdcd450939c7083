/*
 * Drives the running program's views through an AppSession by sending the page events its page
 * sends and asserting on the page calls, dialogs and messages it answers with. The tests cover the
 * start payload, the regulation and dictionary trees, the document library, search, bookmarks,
 * back and forward history, settings, locked downloads, the unlock view and exit. Tests that need
 * library rows pass a seeding method that runs on the persistence before the program starts. Each
 * test opens its own session in a using block.
 */
using System;
using System.IO;
using System.Linq;
using FastFAR.Core.Persistence;
using FastFAR.Core.Utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FastFAR.Tests
{
    /// <summary>
    /// The window and its views, sending page events to the running program as its page does.
    /// </summary>
    public class ViewTests
    {
        /// <summary>
        /// Same event format as in HostTests: the event name and a JSON array holding the path.
        /// </summary>
        private static string Open(string path) => "ContentView_OnNodeSelected [\"" + path + "\"]";

        [Fact]
        public void Start_InstallsTheDatabasesAndGivesTheTreeSettingsAndWelcomePage()
        {
            using (var app = new AppSession())
            {
                // The start payload carries the tree as a JSON string; the top level has seven
                // entries in this order.
                var tree = JArray.Parse((string)app.Start["referenceItems"]).Select(i => (string)i["description"]);
                Assert.Equal(new[] { "GOHOME", "FARTOP", "DEFTOP", "AVTOP", "TSOTOP", "DSCLOUD", "UPDATES" }, tree.ToArray());
                Assert.False((bool)app.Start["isLoggedIn"]);
                Assert.Equal("OpenSans", (string)app.Start["fontFamily"]);
                Assert.Equal(3, (int)app.Start["fontSize"]);
                Assert.Contains("Welcome to FastFAR", (string)app.Start["welcomeHtml"]);
                Assert.Contains("href='http://www.vendor.example/PRODUCTS/Safelog/'", (string)app.Start["welcomeHtml"]);
                // The user database is created in the data folder at start.
                Assert.True(File.Exists(Path.Combine(app.DataFolder, Constants.UserDbName)));
            }
        }

        [Fact]
        public void Regulations_VolumesPartsSectionsAndTheBookmarkModeJump()
        {
            using (var app = new AppSession())
            {
                app.Send(Open("FARTOP"));
                var root = app.NextPage("contentView_UpdateContent");
                // The root lists each volume with the range of its parts; Part 91 is the only part
                // here.
                Assert.Contains("Volume I - Federal Aviation Administration (Parts 91 to 91)", (string)root["content"]);
                Assert.Equal("Federal Aviation Regulations (CFR 14)", (string)root["title"]);

                app.Send(Open("FARTOP/1"));
                // The volume page links each part by its full path.
                Assert.Contains("href=\"FARTOP/1/91\"> Part 91</A> - General operating and flight rules", (string)app.NextPage("contentView_UpdateContent")["content"]);

                app.Send(Open("FARTOP/1/91"));
                var part = app.NextPage("contentView_UpdateContent");
                Assert.Equal("Part 91 - General operating and flight rules", (string)part["title"]);
                // The part page links back to its volume and lists each section with its number
                // and title, each carrying a bookmark link made from BOOKMARK/ and the section's
                // path.
                Assert.Contains("href='FARTOP/1'>Volume I - Federal Aviation Administration</a>", (string)part["content"]);
                Assert.Contains("91.103&nbsp;&nbsp;Preflight action", (string)part["content"]);
                Assert.Contains("<A class='btn-bookmark' href=\"BOOKMARK/FARTOP/1/91/9119\">", (string)part["content"]);

                // Opening a section returns the whole part's text, titled with the section number,
                // and then a jump to the last path segment, 9119.
                app.Send(Open("FARTOP/1/91/9119"));
                var section = app.NextPage("contentView_UpdateContent");
                Assert.Equal("91.119", (string)section["title"]);
                Assert.Contains("91.103&nbsp;&nbsp;Preflight action", (string)section["content"]);
                Assert.Equal("9119", (string)app.NextPage("contentView_JumpToSection")["id"]);
            }
        }

        [Fact]
        public void Dictionaries_SourcesLettersTermsAndTheAlphabetBreadcrumb()
        {
            using (var app = new AppSession())
            {
                app.Send(Open("DEFTOP"));
                var root = (string)app.NextPage("contentView_UpdateContent")["content"];
                // DEFTOP/0 is the all-terms entry; each source follows with its own number.
                Assert.Contains("href='DEFTOP/0'>(All Terms)", root);
                Assert.Contains("href=\"DEFTOP/1\">FAA Glossary", root);

                app.Send(Open("DEFTOP/0"));
                Assert.Contains("href=\"DEFTOP/0/A\">A Terms", (string)app.NextPage("contentView_UpdateContent")["content"]);

                // Under source 1, letter A lists each term linked by source, letter and term id.
                app.Send(Open("DEFTOP/1/A"));
                var letter = app.NextPage("contentView_UpdateContent");
                Assert.Contains("href=\"DEFTOP/1/A/7\" style='text-decoration:none'>Altitude</A>", (string)letter["content"]);
                // The breadcrumb highlights the current letter.
                Assert.Contains("class='content-reference-item breadcrumb-hightlight' href='DEFTOP/1/A'>A</a>", (string)letter["content"]);

                app.Send(Open("DEFTOP/1/A/7"));
                // The term page shows the definition and names its source.
                var term = app.NextPage("contentView_UpdateContent");
                Assert.Equal("Altitude", (string)term["title"]);
                Assert.Contains("The height of a level above the mean sea level.", (string)term["content"]);
                Assert.Contains("Source: FAA Glossary", (string)term["content"]);
            }
        }

        /// <summary>
        /// The library with a folder inside the handbooks holding one more handbook, and an image of
        /// the handbooks folder's own, stored after its first child's.
        /// </summary>
        private static void AddNestedLibraryRows(DSPersistence persistence)
        {
            // 103 is a folder under 100 holding 104, as the tree rows pair a child with its
            // parent; the path AVTOP/100/103/104 below follows that chain.
            CoreData.AddLibraryRows(persistence);
            persistence.ExecuteNonQuery("INSERT INTO DOCUMENTS VALUES (103,1,0,1,NULL),(104,1,1,1,NULL)");
            persistence.ExecuteNonQuery("INSERT INTO DOCUMENTTREE VALUES (103,100),(104,103)");
            persistence.ExecuteNonQuery("INSERT INTO DOCUMENTDATA VALUES (103,1,'Helicopters'),(104,1,'Helicopter Flying Handbook'),(104,6,'http://www.faa.example/hfh.pdf')");
            // The folder's own three-byte image is inserted after its child's, to check that the
            // folder still gets its own thumbnail.
            persistence.ExecuteNonQuery("INSERT INTO DOCUMENTIMAGES VALUES (100, ?)", new byte[] { 0xFF, 0xD8, 0xFE });
        }

        [Fact]
        public void DocumentLibrary_ListsThumbnailsLogosViewSwitchAndALocalDocument()
        {
            using (var app = new AppSession(AddNestedLibraryRows))
            {
                app.Send(Open("AVTOP"));
                var root = app.NextPage("contentView_UpdateDocuments");
                // The top level lists only folder 100 and shows the grid/list switch.
                Assert.Equal(new[] { 100 }, JArray.Parse((string)root["documents"]).Select(d => (int)d["id"]).ToArray());
                Assert.True((bool)root["showGridListSwitch"]);
                var thumbnails = JObject.Parse((string)root["thumbnailsCollection"]);
                // Thumbnails are keyed by id: the child document's goes through the dswebapp
                // scheme, the folder's is a file named after its id.
                Assert.StartsWith("dswebapp://", (string)thumbnails["101"]);
                Assert.EndsWith("100.jpg", (string)thumbnails["100"]);
                Assert.EndsWith("faa.png", (string)JObject.Parse((string)root["logosCollection"])["1"]);

                app.Send(Open("AVTOP/100"));
                var folder = app.NextPage("contentView_UpdateDocuments");
                var handbooks = JArray.Parse((string)folder["documents"]);
                // The nested folder is listed after the two handbooks.
                Assert.Equal(new[] { "Pilot Handbook of Knowledge", "Flying Handbook", "Helicopters" }, handbooks.Select(d => (string)d["name"]).ToArray());
                Assert.Equal("2 KB", (string)handbooks[0]["size"]);
                // The folder page's own thumbnail is its first child's image.
                Assert.EndsWith("101.jpg", (string)folder["thumbnailImage"]);

                app.Send(Open("TSOTOP"));
                var circulars = app.NextPage("contentView_UpdateDocuments");
                var documents = JArray.Parse((string)circulars["documents"]);
                // The second branch lists two documents, the first with logo 1, and has no
                // grid/list switch.
                Assert.Equal(new[] { 200, 300 }, documents.Select(d => (int)d["id"]).ToArray());
                Assert.Equal(1, (int)documents[0]["logoId"]);
                Assert.False((bool)circulars["showGridListSwitch"]);

                // Variant 1 comes back in the next document refresh.
                app.Send("ContentView_ViewVariantChanged [1]");
                Assert.Equal(1, (int)app.NextPage("contentView_UpdateDocuments")["documentViewVariant"]);

                // A document two folders down counts toward the top folder's state.
                var local = Path.Combine(app.DataFolder, "doc", "104", "Helicopter Flying Handbook.pdf");
                // Writing the file directly stands for a downloaded copy without any server.
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                File.WriteAllText(local, "%PDF-1.4");
                // Opening a document that has a local copy shows that file in the PDF view.
                app.Send(Open("AVTOP/100/103/104"));
                Assert.EndsWith("/doc/104/Helicopter Flying Handbook.pdf", (string)app.NextPage("contentView_ShowPdf")["documentName"]);
                app.Send(Open("AVTOP"));
                var partly = JArray.Parse((string)app.NextPage("contentView_UpdateDocuments")["documents"]).Single();
                // One downloaded file two levels down marks the top folder as partly downloaded.
                Assert.Equal((int)DocumentDownloadStatus.PartiallyDownloaded, (int)partly["documentDownloadStatus"]);

                // Removing the selected folder removes the files below it.
                app.Send("ContentView_DocumentCheckboxClicked [100, true]");
                app.Send("ContentView_RemoveDocuments");
                Assert.Contains("Remove complete", app.Next("message "));
                Assert.False(File.Exists(local));
            }
        }

        [Fact]
        public void Search_SummaryPerPartWithTheVariantFilter_AndAPageOfResults()
        {
            using (var app = new AppSession(CoreData.AddLibraryRows))
            {
                app.Send("ContentView_Search [\"altitude\"]");
                var summary = JArray.Parse((string)app.NextPage("contentView_UpdateSearchSummary")["searchSummary"]);
                // The summary has one count per part, in this order.
                Assert.Equal(new[] { "CFR 14:1", "Aviation Dictionaries:1", "Aviation Library:1" }, summary.Select(s => s["name"] + ":" + s["count"]).ToArray());

                // Variant DEF narrows the summary to the dictionaries.
                app.Send("ContentView_SearchVariantChanged [" + (int)SearchVariant.DEF + "]");
                app.Send("ContentView_Search [\"altitude\"]");
                Assert.Equal("Aviation Dictionaries", (string)JArray.Parse((string)app.NextPage("contentView_UpdateSearchSummary")["searchSummary"]).Single()["name"]);

                // Asks for page 0 of the regulation results for the same word.
                app.Send("ContentView_ChangeSearchContentVariant [\"altitude\", " + (int)ContentVariant.FAR + ", 0]");
                var page = JObject.Parse((string)app.NextPage("contentView_UpdateSearchContent")["searchResult"]);
                Assert.Contains("href='FARTOP/1/91/9119'", (string)page["content"]);
                // The highlight wraps only the matched text, leaving the trailing s of the longer
                // word outside the span.
                Assert.Contains("<span style='background-color:#f8e81c;padding:3px 1px;'>altitude</span>s", (string)page["content"]);
            }
        }

        [Fact]
        public void Bookmarks_ToggleOnASectionAndATerm_AndListThemWithBreadcrumbs()
        {
            using (var app = new AppSession())
            {
                // The toggle echoes the prefixed description and is followed by the refreshed
                // list.
                app.Send("ContentView_BookmarkSection [\"BOOKMARK/FARTOP/1/91/9119\", true]");
                var added = app.NextPage("contentView_ToogleBookmark");
                Assert.True((bool)added["bookmarked"]);
                Assert.Equal("BOOKMARK/FARTOP/1/91/9119", (string)added["description"]);
                var bookmark = JArray.Parse((string)app.NextPage("contentView_UpdateBookmarks")["bookmarks"]).Single();
                Assert.Equal("91.119", (string)bookmark["name"]);
                // The bookmark's breadcrumb runs from its part up to the top entry.
                Assert.Equal(new[] { "Part 91 - General operating and flight rules", "Volume I - Federal Aviation Administration", "Federal Aviation Regulations (CFR 14)" },
                    bookmark["breadcrumb"].Select(b => (string)b["name"]).ToArray());

                app.Send(Open("FARTOP/1/91"));
                // Once bookmarked, the section's link on the part page carries the bookmarked
                // class.
                Assert.Contains("<A class='btn-bookmark bookmarked' href=\"BOOKMARK/FARTOP/1/91/9119\">", (string)app.NextPage("contentView_UpdateContent")["content"]);

                // A dictionary term is bookmarked the same way, with false as the second argument.
                app.Send("ContentView_BookmarkSection [\"BOOKMARK/DEFTOP/1/A/7\", false]");
                Assert.True((bool)app.NextPage("contentView_ToogleBookmark")["bookmarked"]);
                // Toggling the section again removes it, leaving the term as the only bookmark.
                app.Send("ContentView_BookmarkSection [\"BOOKMARK/FARTOP/1/91/9119\", true]");
                Assert.False((bool)app.NextPage("contentView_ToogleBookmark")["bookmarked"]);
                Assert.Equal("Altitude", (string)JArray.Parse((string)app.NextPage("contentView_UpdateBookmarks")["bookmarks"]).Single()["name"]);
            }
        }

        [Fact]
        public void Navigation_BackOneLevelForwardClearForwardAndArrowKeys()
        {
            using (var app = new AppSession())
            {
                // Only FARTOP/1/91 is opened, yet each Back goes one level up its path; the first
                // reply is the opened page itself, then the three Backs reach GOHOME.
                app.Send(Open("FARTOP/1/91"));
                app.Send("ContentView_BackButtonClicked");
                app.Send("ContentView_BackButtonClicked");
                app.Send("ContentView_BackButtonClicked");
                Assert.Equal("FARTOP/1/91", (string)app.NextPage("contentView_ContentStartUpdate")["currentPath"]);
                Assert.Equal("FARTOP/1", (string)app.NextPage("contentView_ContentStartUpdate")["currentPath"]);
                Assert.Equal("FARTOP", (string)app.NextPage("contentView_ContentStartUpdate")["currentPath"]);
                Assert.Equal("GOHOME", (string)app.NextPage("contentView_ContentStartUpdate")["currentPath"]);

                // Forward returns to FARTOP and leaves two pages ahead, FARTOP/1 and FARTOP/1/91.
                app.Send("ContentView_ForwardButtonClicked");
                Assert.Equal("FARTOP", (string)app.NextPage("contentView_ContentStartUpdate")["currentPath"]);
                Assert.Equal(2, (int)app.NextPage("contentView_UpdateForwardButton")["count"]);
                // After ClearForward, a Forward click reports nothing ahead.
                app.Send("ContentView_ClearForward");
                app.Send("ContentView_ForwardButtonClicked");
                Assert.Equal(0, (int)app.NextPage("contentView_UpdateForwardButton")["count"]);

                // Key codes 37 and 39, the left and right arrows, press the page's Back and
                // Forward buttons.
                app.Send("KeyDown [37]");
                app.Next("page contentView_PressBackButton");
                app.Send("KeyDown [39]");
                app.Next("page contentView_PressForwardButton");
            }
        }

        [Fact]
        public void Settings_FontReachesTheMainPage_TogglesPersist_AndTheUpdatesViewOpens()
        {
            using (var app = new AppSession())
            {
                app.Send("ContentView_ShowSettingsView");
                // The settings view opens with the start font and search highlighting on.
                var settings = app.NextPage("settingsView_Initialize");
                Assert.Equal("OpenSans", (string)settings["fontFamily"]);
                Assert.True((bool)settings["highlightSearch"]);

                // Font index 1 and size 5 reach the main page at once.
                app.Send("SettingsView_FontChanged [1]");
                Assert.Equal("Georgia", (string)app.NextPage("contentView_UpdateFont")["fontFamily"]);
                app.Send("SettingsView_FontSizeChanged [5]");
                Assert.Equal(5, (int)app.NextPage("contentView_UpdateFont")["fontSize"]);
                // Index 2 is beyond the font list and comes back as an error line.
                app.Send("SettingsView_FontChanged [2]");
                Assert.StartsWith("error IndexOutOfRangeException", app.Next("error "));
                // The toggle takes no argument and flips highlighting from on to off.
                app.Send("SettingsView_HighlightSearchChanged");
                app.Send("SettingsView_AutoUpdatePeriodChanged [" + (int)AutoUpdate.Day + "]");
                app.Send("SettingsView_Close");
                app.Next("view SettingsView closed");

                app.Send("ContentView_ShowSettingsView");
                // Reopening the view shows the stored choices.
                var again = app.NextPage("settingsView_Initialize");
                Assert.Equal(1, (int)again["fontIndex"]);
                Assert.Equal(5, (int)again["fontSize"]);
                Assert.False((bool)again["highlightSearch"]);
                Assert.Equal((int)AutoUpdate.Day, (int)again["autoUpdatePeriod"]);

                app.Send("SettingsView_ShowUpdateView");
                app.Next("view UpdatesView shown");
            }
        }

        [Fact]
        public void LockedDocumentDownload_OffersTheUnlock_WhoseCallbackOpensTheUnlockView()
        {
            using (var app = new AppSession(CoreData.AddLibraryRows))
            {
                // A download of a locked document offers the unlock instead, with Close and Unlock
                // buttons.
                app.Send("ContentView_DownloadDocumentInApp [101]");
                var offer = app.NextObject("confirm");
                Assert.Equal("ContentView_UnlockDialogCallback", (string)offer["callback"]);
                Assert.Equal(new[] { "Close", "Unlock" }, offer["buttons"].Select(b => (string)b).ToArray());

                // With automatic download on, opening a single document makes the same offer.
                app.Send("ContentView_PdfAutoDownloadChanged");
                app.Send(Open("AVTOP/100/102"));
                Assert.Equal("ContentView_UnlockDialogCallback", (string)app.NextObject("confirm")["callback"]);

                // Button 1 is Unlock, which opens the unlock view.
                app.Send("ContentView_UnlockDialogCallback [1]");
                app.Next("view UnlockView shown");
                app.Next("page unlockView_Initialize");
                // No folder for document 101 was created, so nothing was downloaded.
                Assert.False(Directory.Exists(Path.Combine(app.DataFolder, "doc", "101")));
            }
        }

        [Fact]
        public void Unlock_AnInvalidConfettiGivesTheAlert_LockRelocks_LinksAndClose()
        {
            using (var app = new AppSession())
            {
                app.Send("ShowUnlockView");
                app.Next("page unlockView_Initialize");
                // A code that isn't valid gives the alert; the word LOCK relocks the program.
                app.Send("UnlockView_ProcessConfetti [\"FFF-1234-5678\"]");
                Assert.Equal(Constants.NotValidConfettiAlert, (string)app.NextObject("message")["message"]);
                app.Send("UnlockView_ProcessConfetti [\"LOCK\"]");
                Assert.Contains("Relock of app SUCCESSFUL", app.Next("message "));
                // Buy and help links open the addresses kept in Constants.
                app.Send("UnlockView_BuyNow");
                Assert.Equal("open Url " + Constants.BuyNowUrl, app.Next("open "));
                app.Send("UnlockView_OpenHelpdesk");
                Assert.Equal("open Url " + Constants.HelpdeskUrl, app.Next("open "));
                app.Send("UnlockView_Close");
                app.Next("view UnlockView closed");
            }
        }

        [Fact]
        public void Exit_AsksFirst_NoKeepsTheWindow_YesCloses()
        {
            using (var app = new AppSession())
            {
                // RequestClose runs on the window's thread through BeginInvoke and first asks with
                // a dialog.
                app.Window.BeginInvoke(new Action(app.Window.RequestClose));
                Assert.Contains("\"caption\":\"FastFAR\"", app.Next("dialog "));
                // No keeps the window: it still answers page events and the session has not ended.
                app.Send("No");
                app.Send(Open("GOHOME"));
                Assert.Equal("Home", (string)app.NextPage("contentView_UpdateContent")["title"]);
                Assert.False(app.Ended(TimeSpan.Zero));

                app.Window.BeginInvoke(new Action(app.Window.RequestClose));
                app.Next("dialog ");
                // Yes ends the session within ten seconds.
                app.Send("Yes");
                Assert.True(app.Ended(TimeSpan.FromSeconds(10)));
            }
        }
    }
}
