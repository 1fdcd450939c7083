/*
 * Tests the core data layer directly through a CoreData, with no window involved. The main content
 * database is replaced only when its stored VERSION date is older than the packaged one. The user
 * database holds bookmarks and settings and outlives that replacement. The update service reports
 * a download that fails to unpack and leaves the content in place. The automatic update check
 * comes due once per configured period. Each test opens its own CoreData in a using block and
 * reads the tables back through its Persistence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FastFAR.Core;
using FastFAR.Core.Repositories;
using FastFAR.Core.Services.Update;
using FastFAR.Core.Utility;
using Xunit;

namespace FastFAR.Tests
{
    public class DataRulesTests
    {
        [Fact]
        public void MainDatabaseIsKeptWhileRecentAndReplacedWhenOlder_UserDatabaseIsNeverReplaced()
        {
            using (var data = new CoreData())
            {
                // The bookmark is written before the main database is replaced, so the last
                // assertion can show that user data outlives the replacement.
                data.Bookmarks.ToggleBookmark("91.119", "FARTOP/1/91/9119");
                // A fresh CoreData starts with its main database at the same version as the one
                // packaged with the program.
                Assert.Equal(data.DataManager.GetPackageDbVersion(), data.DataManager.GetMainDbVersion());

                // A second DataManager on the same persistence runs the version check again; with
                // the version still current, the content table keeps its two rows.
                new DataManager(data, data.Persistence).Connect();
                Assert.Equal(2, data.Persistence.GetScalar<int>("SELECT COUNT(*) FROM FAR_SECTION"));

                // Backdating VERSION makes the stored main database older than the packaged one,
                // which is what IsMainDbRecent reports as false.
                data.Persistence.ExecuteNonQuery("UPDATE VERSION SET VERSION = '1/1/2001 00:00:00'");
                Assert.False(data.DataManager.IsMainDbRecent);
                // This Connect sees the older version and replaces the main database; the one it
                // ends up with has no FAR_SECTION rows, unlike the two the test started with, and
                // counts as recent again.
                new DataManager(data, data.Persistence).Connect();
                Assert.Equal(0, data.Persistence.GetScalar<int>("SELECT COUNT(*) FROM FAR_SECTION"));
                Assert.True(data.DataManager.IsMainDbRecent);

                // A VERSION value that does not parse as a date reads back as version 0, and
                // version 0 is not recent.
                data.Persistence.ExecuteNonQuery("UPDATE VERSION SET VERSION = 'not a date'");
                Assert.Equal(0, data.DataManager.GetMainDbVersion());
                Assert.False(data.DataManager.IsMainDbRecent);

                // Bookmarks sit in the user database, so the one toggled on at the start is still
                // listed after the main database was swapped out.
                Assert.Single(data.Bookmarks.GetBookmarks());
            }
        }

        [Fact]
        public void SettingsSurviveANewRepositoryOnTheSameFile()
        {
            using (var data = new CoreData())
            {
                // Defaults before any write: font size 3, bookmark-mode navigation on, a monthly
                // update period.
                Assert.Equal(3, data.Settings.FontSize);
                Assert.True(data.Settings.NavigateInBookmarkMode);
                Assert.Equal(AutoUpdate.Month, data.Settings.AutoUpdatePeriod);

                // Writing the same setting twice checks that the second write overwrites the
                // first; the row count at the end expects a single FONT_SIZE row.
                data.Settings.FontSize = 5;
                data.Settings.FontSize = 6;
                data.Settings.NavigateInBookmarkMode = false;
                data.Settings.FontFamily = "Georgia";
                data.Settings.AutoUpdatePeriod = AutoUpdate.Day;

                // A new repository on the same persistence starts without the first one's
                // in-memory values, so what it reads back must come from storage.
                var again = new UserSettingRepository(data.Persistence);
                Assert.Equal(6, again.FontSize);
                Assert.False(again.NavigateInBookmarkMode);
                Assert.Equal("Georgia", again.FontFamily);
                Assert.Equal(AutoUpdate.Day, again.AutoUpdatePeriod);
                // The query goes to the USER context by name, where settings rows live, and finds
                // one FONT_SIZE row after two writes.
                Assert.Equal(1, data.Persistence.Context["USER"].GetScalar<int>("SELECT COUNT(*) FROM SETTING WHERE NAME = 'FONT_SIZE'"));
            }
        }

        [Fact]
        public void ToggleBookmarkAddsThenRemoves()
        {
            using (var data = new CoreData())
            {
                // ToggleBookmark returns true when it adds; the first argument becomes the
                // bookmark's Name and the path its Description.
                Assert.True(data.Bookmarks.ToggleBookmark("91.119", "FARTOP/1/91/9119"));
                Assert.True(data.Bookmarks.IsSectionBookmarked("FARTOP/1/91/9119"));
                // A different section under the same part stays unbookmarked.
                Assert.False(data.Bookmarks.IsSectionBookmarked("FARTOP/1/91/9103"));
                var bookmark = data.Bookmarks.GetBookmarks().Single();
                Assert.Equal("91.119", bookmark.Name);
                Assert.Equal("FARTOP/1/91/9119", bookmark.Description);

                // Toggling the same pair again removes it and returns false, which leaves the list
                // empty.
                Assert.False(data.Bookmarks.ToggleBookmark("91.119", "FARTOP/1/91/9119"));
                Assert.Empty(data.Bookmarks.GetBookmarks());
            }
        }
    
        [Fact]
        public async Task AnUpdateArchiveThatDoesNotUnpackIsReportedAndTheContentDatabaseIsKept()
        {
            using (var data = new CoreData())
            {
                // The update host, reached through the proxy setting, answers with a file that is not gzip.
                var host = new TcpListener(IPAddress.Loopback, 0);
                // Port 0 lets the system pick a free port, read back from LocalEndpoint for the
                // proxy address.
                host.Start();
                // The default proxy is process-wide, so it is saved here and restored in the
                // finally block even when an assertion fails.
                var previousProxy = WebRequest.DefaultWebProxy;
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)host.LocalEndpoint).Port);
                // Accepts exactly one connection on a background task and answers it with a fixed
                // reply.
                var answered = Task.Run(() =>
                {
                    using (var client = host.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var request = new StreamReader(stream);
                        // Reads the request headers up to the blank line that ends them; ReadLine
                        // returns an empty string there, or null at end of stream, and both end
                        // the loop.
                        while (!string.IsNullOrEmpty(request.ReadLine())) { }
                        // Content-Length 14 matches the 14 ASCII characters of the body;
                        // Connection: close ends the exchange after the body.
                        var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 14\r\nConnection: close\r\n\r\nnot an archive");
                        stream.Write(reply, 0, reply.Length);
                    }
                });
                try
                {
                    var statuses = new List<UpdateStatus>();
                    // Only the status of each progress report is kept; the last one decides the
                    // outcome.
                    await new UpdateService(data.DataManager, data.Settings, null).UpdateAsync((status, message, progress) => statuses.Add(status));
                    // Awaiting the listener task ensures the request really went through the proxy
                    // and surfaces any exception thrown on that task.
                    await answered;
                    Assert.Equal(UpdateStatus.Failed, statuses.Last());
                    // Still two rows: the body that failed to unpack did not replace the content
                    // database.
                    Assert.Equal(2, data.Persistence.GetScalar<int>("SELECT COUNT(*) FROM FAR_SECTION"));
                }
                finally
                {
                    WebRequest.DefaultWebProxy = previousProxy;
                    host.Stop();
                }
            }
        }

        [Fact]
        public void AutomaticUpdateCheckIsDueOncePerPeriod()
        {
            using (var data = new CoreData())
            {
                // With the settings a new CoreData starts with, no check is due.
                var updates = new UpdateService(data.DataManager, data.Settings, null);
                Assert.False(updates.ShouldCheckForUpdates());

                data.Settings.AutoUpdatePeriod = AutoUpdate.Day;
                data.Settings.LastCheckForUpdate = DateTime.Today.AddDays(-1);
                // Daily period with the last check yesterday is due; the immediate second call is
                // not, so a true answer is given once per period rather than on every call.
                Assert.True(updates.ShouldCheckForUpdates());
                Assert.False(updates.ShouldCheckForUpdates());

                data.Settings.AutoUpdatePeriod = AutoUpdate.Month;
                // Monthly period: 30 days back is not yet due, 31 days back is.
                data.Settings.LastCheckForUpdate = DateTime.Today.AddDays(-30);
                Assert.False(updates.ShouldCheckForUpdates());
                data.Settings.LastCheckForUpdate = DateTime.Today.AddDays(-31);
                Assert.True(updates.ShouldCheckForUpdates());
            }
        }
    }
}
