/*
 * Drives the running program through an AppSession, sending the same event strings its page sends
 * and reading back page calls, dialogs and messages. A HostServer started with one option serves
 * either a data update, an account or documents, and every web request goes to it through the
 * proxy setting. Offer builds an update database from the shipped main.db with a new version date
 * and one extra volume. BookmarkNames asks for the bookmark list and sorts it. RunProgram starts
 * the built program as a separate process on a fresh home folder and answers its dialogs on
 * standard input. HostServer is disposed before assertions that need no host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FastFAR.Core.Persistence;
using FastFAR.Core.Services;
using FastFAR.Core.Utility;
using Newtonsoft.Json.Linq;
using TinyIoC;
using Xunit;

namespace FastFAR.Tests
{
    /// <summary>
    /// What reaches the hosts, through the running program and the hosts' stand-in server.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// Events are the event name followed by a JSON array of arguments; the path is spliced
        /// into the array, so the paths used here contain no quotes.
        /// </summary>
        private static string Open(string path) => "ContentView_OnNodeSelected [\"" + path + "\"]";

        private static string SignIn(string email, string password) => "CloudAccountView_Save [\"" + email + "\", \"" + password + "\"]";

        /// <summary>
        /// The page's bookmark link carries the BOOKMARK/ prefix in front of the section path.
        /// </summary>
        private static string Bookmark(string path) => "ContentView_BookmarkSection [\"BOOKMARK/" + path + "\", false]";

        /// <summary>
        /// Sends the refresh event and reads the reply; the bookmarks field is itself a JSON
        /// string, hence the second parse, and the names are sorted so comparisons don't depend on
        /// listing order.
        /// </summary>
        private static string[] BookmarkNames(AppSession app)
        {
            app.Send("ContentView_UpdateBookmarks");
            return JArray.Parse((string)app.NextPage("contentView_UpdateBookmarks")["bookmarks"]).Select(b => (string)b["name"]).OrderBy(n => n).ToArray();
        }

        /// <summary>
        /// A content database of the given release with one more volume, offered as the data update.
        /// </summary>
        private static string Offer(string folder, string version)
        {
            // Copying with overwrite lets a second call replace the first offer in place under the
            // same name.
            var offer = Path.Combine(folder, "offer.db");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "main.db"), offer, true);
            var persistence = new DSPersistence();
            // The copy is opened under its own context name, OFFER, so these writes go to the
            // offer and not to the program's databases.
            persistence.SetDB(offer, "OFFER");
            persistence.Context["OFFER"].ExecuteNonQuery("UPDATE VERSION SET VERSION = ?", version);
            // Chapter 3 with part 400 gives the volume list an entry that only an applied update
            // can produce.
            persistence.Context["OFFER"].ExecuteNonQuery("INSERT INTO FAR_CHAPTER VALUES (3, 'III', 'Commercial Space Transportation')");
            persistence.Context["OFFER"].ExecuteNonQuery("INSERT INTO FAR_PART VALUES (400, 3, 400, 'Basis and scope')");
            return offer;
        }

        [Fact]
        public void DataUpdates_UpToDateForAnOlderOffer_ANewerOneReplacesTheContentDatabase()
        {
            using (var app = new AppSession())
            {
                // An offer dated earlier than the installed content is answered as up to date.
                var offer = Offer(app.BaseDataPath, "6/30/2025 00:00:00");
                using (new HostServer("--update-db", offer))
                {
                    app.Send(Open("UPDATES"));
                    Assert.Contains("Your FastFAR data is up to date!", (string)app.NextObject("confirm")["message"]);
                    // Button 0 closes the confirmation, and the updates view closes with it.
                    app.Send("UpdatesView_OKCallback [0]");
                    app.Next("view UpdatesView closed");

                    // Rewrites the same file the server was started with, now with a later date,
                    // so the next check sees a newer offer.
                    Offer(app.BaseDataPath, "6/30/2026 00:00:00");
                    app.Send(Open("UPDATES"));
                    Assert.Equal("UpdatesView_UpdatesAvailableCallback", (string)app.NextObject("confirm")["callback"]);
                    // Button 0 accepts the offer, which starts the download shown by the status
                    // message.
                    app.Send("UpdatesView_UpdatesAvailableCallback [0]");
                    Assert.StartsWith("Downloading file...", (string)app.NextPage("updatesView_SetStatus")["message"]);
                    Assert.Equal("Excellent! Updates were successfully downloaded and applied.", (string)app.NextObject("confirm")["message"]);
                }

                app.Send(Open("FARTOP"));
                var volumes = (string)app.NextPage("contentView_UpdateContent")["content"];
                Assert.Contains("Volume III - Commercial Space Transportation (Parts 400 to 400)", volumes);
                Assert.DoesNotContain("Volume I -", volumes);
            }
        }

        [Fact]
        public void DataUpdates_AFailedDownloadIsReported_AndTheContentDatabaseIsKept()
        {
            using (var app = new AppSession())
            {
                var offer = Offer(app.BaseDataPath, "6/30/2026 00:00:00");
                // The content database's bytes are kept to compare after the failed attempt.
                var contentDb = Path.Combine(app.DataFolder, Constants.MainDbName);
                var before = File.ReadAllBytes(contentDb);
                using (new HostServer("--update-db", offer))
                {
                    app.Send(Open("UPDATES"));
                    Assert.Equal("UpdatesView_UpdatesAvailableCallback", (string)app.NextObject("confirm")["callback"]);
                    // Deleting the offer between the check and the acceptance makes the download
                    // itself fail, which the server answers with a 404 that reaches the message.
                    File.Delete(offer);
                    app.Send("UpdatesView_UpdatesAvailableCallback [0]");
                    var failed = app.NextObject("confirm");
                    Assert.Contains("404", (string)failed["message"]);
                    // The failure dialog's callback is the plain OK callback, not the one that
                    // applies an update.
                    Assert.Equal("UpdatesView_OKCallback", (string)failed["callback"]);
                }
                // Byte for byte unchanged: a failed download leaves the content database
                // untouched.
                Assert.Equal(before, File.ReadAllBytes(contentDb));
            }
        }

        [Fact]
        public void CloudAccount_AWrongPasswordKeepsTheUserOut_ARightOneSignsInAndSyncsBookmarksBetweenDataFolders()
        {
            // The server knows one account, given as its argument; the first session uses a data
            // folder of its own.
            using (new HostServer("--account", "pilot@example.com:secret:Amelia:Earhart"))
            using (var first = new AppSession())
            {
                // A section bookmark made on the first folder before signing in.
                first.Send(Bookmark("FARTOP/1/91/9119"));
                first.Send(Open("DSCLOUD"));
                first.Send(SignIn("pilot@example.com", "wrong"));
                Assert.Equal("The email address or password is not correct.", (string)first.NextObject("message")["message"]);
                // Loaded asks the view for its state again, which shows the wrong password left
                // the user signed out.
                first.Send("CloudAccountView_Loaded");
                Assert.False((bool)first.NextPage("cloudAccountView_Initialize")["isLoggedIn"]);
                // The right password signs in and closes the account view.
                first.Send(SignIn("pilot@example.com", "secret"));
                Assert.True((bool)first.NextPage("contentView_RaldaviaCloud")["isLoggedIn"]);
                first.Next("view CloudAccountView closed");
                // The first session is closed before the second starts and restarted afterwards on
                // the same folder.
                first.Close();

                using (var second = new AppSession())
                {
                    // The second folder bookmarks a dictionary term; after signing in it lists
                    // both that term and the first folder's section, so bookmarks from both
                    // folders were merged through the account.
                    second.Send(Bookmark("DEFTOP/1/A/7"));
                    second.Send(Open("DSCLOUD"));
                    second.Send(SignIn("pilot@example.com", "secret"));
                    Assert.Equal("pilot@example.com", (string)second.NextPage("contentView_RaldaviaCloud")["email"]);
                    Assert.Equal(new[] { "91.119", "Altitude" }, BookmarkNames(second));
                }

                // Signed in, with auto-sync on, the first folder syncs at start.
                first.Restart();
                // Both names show without signing in again on this folder.
                Assert.Equal(new[] { "91.119", "Altitude" }, BookmarkNames(first));

                first.Send(Open("DSCLOUD"));
                // Logging out reports the logout message and the signed-out state to the main
                // page.
                first.Send("CloudAccountView_LogOut");
                Assert.Equal(Constants.LogoutSuccessfull, (string)first.NextObject("message")["message"]);
                Assert.False((bool)first.NextPage("contentView_RaldaviaCloud")["isLoggedIn"]);
            }
        }

        [Fact]
        public void CloudAccount_AnUnreachableHostGivesTheCloudMessage()
        {
            // No HostServer runs here, so the sign-in request reaches no host.
            using (var app = new AppSession())
            {
                app.Send(Open("DSCLOUD"));
                app.Send(SignIn("pilot@example.com", "secret"));
                Assert.Equal(Constants.CloudReachabilityMessage, (string)app.NextObject("message")["message"]);
            }
        }

        [Fact]
        public async Task Documents_DownloadShowsDownloaded_RemoveAgain_ExportWritesTheFilesToAFolder()
        {
            // AddLibraryRows seeds the document library rows this test downloads from.
            using (var app = new AppSession(CoreData.AddLibraryRows))
            {
                var served = Path.Combine(app.BaseDataPath, "served");
                Directory.CreateDirectory(served);
                // The served file's text is compared with the downloaded copy later.
                File.WriteAllText(Path.Combine(served, "phak.pdf"), "%PDF-1.4 handbook");
                using (new HostServer("--documents", served))
                {
                    app.Send(Open("AVTOP/100"));
                    app.NextPage("contentView_UpdateDocuments");
                    // Only document 101 is checked, so after the download the first entry is
                    // Downloaded and the second still NotDownloaded.
                    app.Send("ContentView_DocumentCheckboxClicked [101, true]");
                    app.Send("ContentView_DownloadDocuments");
                    var downloaded = JArray.Parse((string)app.NextPage("contentView_UpdateDocuments")["documents"]);
                    Assert.Equal(new[] { DocumentDownloadStatus.Downloaded, DocumentDownloadStatus.NotDownloaded }, downloaded.Select(d => (DocumentDownloadStatus)(int)d["documentDownloadStatus"]).ToArray());
                    Assert.Contains("Download complete", app.Next("message "));
                    // Downloads land under doc, then the document id, then its name with .pdf,
                    // inside the data folder.
                    var local = Path.Combine(app.DataFolder, "doc", "101", "Pilot Handbook of Knowledge.pdf");
                    Assert.Equal("%PDF-1.4 handbook", File.ReadAllText(local));

                    // Checking the same document and removing it sets its status back and deletes
                    // the file.
                    app.Send("ContentView_DocumentCheckboxClicked [101, true]");
                    app.Send("ContentView_RemoveDocuments");
                    var removed = JArray.Parse((string)app.NextPage("contentView_UpdateDocuments")["documents"]);
                    Assert.Equal((int)DocumentDownloadStatus.NotDownloaded, (int)removed[0]["documentDownloadStatus"]);
                    Assert.False(File.Exists(local));

                    // The folder dialog is modal, so the export goes through the service the view calls;
                    // the handbook the server lacks is left out.
                    var export = Path.Combine(app.BaseDataPath, "export");
                    Directory.CreateDirectory(export);
                    // Id 100 is the folder; the export writes only the file the server actually
                    // holds.
                    await TinyIoCContainer.Current.Resolve<DocumentService>().ExportDocumentsAsync(new HashSet<int> { 100 }, export, (total, current) => { });
                    Assert.Equal(new[] { "Pilot Handbook of Knowledge.pdf" }, Directory.GetFiles(export).Select(Path.GetFileName).ToArray());

                    // Saving a handbook the server lacks elsewhere reports the failure.
                    app.Send("ContentView_SavePdfForExternalView [102]");
                    // The save dialog opens first; answering Save starts the download, whose 404
                    // is reported as a message.
                    app.Next("dialog ");
                    app.Send("Save");
                    Assert.Contains("404", (string)app.NextObject("message")["message"]);
                }
            }
        }

        [Fact]
        public void AppUpdate_TheUpdaterBesideTheProgramIsAskedAtStart()
        {
            // The offered version is written beside the built program, where the updater run by
            // the program reads it.
            var offered = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "available-version.txt");
            try
            {
                File.WriteAllText(offered, "0.9.0.0");
                Assert.DoesNotContain("Software update", RunProgram(""));

                File.WriteAllText(offered, "2.0.0.0");
                // Answering No to the Yes/No dialog lets the program go on to show its main view.
                var declined = RunProgram("No\n");
                Assert.Contains("dialog {\"caption\":\"Software update\",\"buttons\":[\"Yes\",\"No\"]}", declined);
                Assert.Contains("view ContentView shown", declined);
                // Answering Yes hands over to the updater with the current and offered versions.
                Assert.Contains("wyUpdate: would update FastFAR 1.0.0.0 to 2.0.0.0", RunProgram("Yes\n"));
            }
            finally
            {
                // Deleted in finally so a leftover offer cannot affect later runs.
                File.Delete(offered);
            }
        }

        /// <summary>
        /// FastFAR.Win.exe as the user starts it, beside the updater, on a data folder of its own.
        /// </summary>
        private static string RunProgram(string input)
        {
            // A new home folder per run gives the program an empty data folder; it is deleted once
            // the run ends.
            var home = Path.Combine(Path.GetTempPath(), "fastfar-tests", Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FastFAR.Win.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["HOME"] = home;
            // Without XDG_CONFIG_HOME the program's configuration folders are taken from the new
            // HOME rather than from the inherited environment.
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (var program = Process.Start(start))
            {
                // Closing standard input after the answers lets any further read see end of input.
                program.StandardInput.Write(input);
                program.StandardInput.Close();
                // Output is read asynchronously before waiting, so a full output pipe cannot hold
                // the program while this waits for it to exit.
                var output = program.StandardOutput.ReadToEndAsync();
                // A run that has not ended after 60 seconds is killed; the output task then
                // completes once the stream closes.
                if (!program.WaitForExit(60000))
                    program.Kill();
                output.Wait();
                Directory.Delete(home, true);
                return output.Result;
            }
        }
    }
}
