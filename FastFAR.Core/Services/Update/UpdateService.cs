/*
 * Asks a web endpoint whether newer content data exists, and downloads and installs a replacement
 * main database. ShouldCheckForUpdates decides from the user's auto-update period whether a check
 * is due and records the check date. IsUpdatesAvailable asks the server about changes since the
 * last update. UpdateAsync downloads a zipped database through DownloadFile, unzips it, copies it
 * over the main database and deletes the temporary files, reporting each phase through a callback
 * of status, message and percent, with -1 as the percent outside the download.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using CommonLibrary.Compression;
using CommonLibrary.Extensions;
using CommonLibrary.FileSystem;

using FastFAR.Core.Repositories;
using FastFAR.Core.Utility;

using Action = System.Action;

namespace FastFAR.Core.Services.Update
{
    public class UpdateService
    {
        private UserSettingRepository userSettingRepository;
        private DataManager dataManager;
        private ContentService contentService;
        /// <summary>
        /// Size in bytes of the read buffer: each Read in DownloadFile pulls at most 16 KB, and
        /// progress is reported once per chunk.
        /// </summary>
        private const int ChunkSize = 16384;

        public UpdateService(DataManager dataManager, UserSettingRepository userSettingRepository, ContentService contentService)
        {
            this.userSettingRepository = userSettingRepository;
            this.dataManager = dataManager;
            this.contentService = contentService;
        }

        public async Task<bool> IsUpdatesAvailable()
        {
            // Changes are requested since the last update date, formatted with the second entry of
            // Constants.AppDateReleaseDateFormat.
            string url = $"{Constants.OrelRootUrl}getupdates.asp" +
                         "?sqlite=1" +
                         "&checkupdates=1" +
                         $"&lu={userSettingRepository.LastUpdateDate.Value.ToString(Constants.AppDateReleaseDateFormat[1])}";
            try
            {
                using (var hc = new HttpClient())
                {
                    hc.Timeout = new TimeSpan(0, 0, 20);
                    string response = await hc.GetStringAsync(url);
                    // A reply containing YES in any letter case counts as available; a timeout,
                    // network error or error status lands in the catch and yields false, so
                    // callers cannot tell a failure from no updates.
                    return response.Trim().ToUpperInvariant().Contains("YES");
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports outcomes only through progressAction: Failed with a message, Completed at the
        /// end, or nothing when cancellation stops the download.
        /// </summary>
        public async Task UpdateAsync(Action<UpdateStatus, string, int> progressAction = null, CancellationToken cancelationToken = default(CancellationToken))
        {
            await Task.Run(() =>
            {
                try
                {
                    // download the latest database file
                    DownloadFile(Constants.UpdateDbUrl, dataManager.UpdateZipName, cancelationToken, (total, current) =>
                    {
                        // Both arguments are doubles, so the division keeps the fraction: 8192 of
                        // 16384 bytes gives 0.5, times 100, cast to 50.
                        var progress = (int)((current / total) * 100);
                        var message = $"Downloading file...   {current.BytesToMegabytes():F} / {total.BytesToMegabytes():F} Mb";
                        progressAction?.Invoke(UpdateStatus.Working, message, progress);
                    });

                    // decompress database file
                    progressAction?.Invoke(UpdateStatus.Working, "Replacing database...", -1);
                    var unzipResult = Compression.UnzipFile(dataManager.UpdateZipName, dataManager.UpdateDbName);
                    if (unzipResult.IsFailure)
                    {
                        progressAction?.Invoke(UpdateStatus.Failed, unzipResult.Error, -1);
                        return;
                    }
                }
                catch (Exception e)
                {
                    // Cancellation ends the update silently, and the main database is left
                    // untouched because the copy below is not reached.
                    if (!(e is OperationCanceledException))
                        progressAction?.Invoke(UpdateStatus.Failed, e.Message, -1);
                    return;
                }

                // The main database is replaced only if unzipping produced the update file.
                if (DSFile.Exists(dataManager.UpdateDbName))
                {
                    // Replace the main database file with the updated file
                    progressAction?.Invoke(UpdateStatus.Working, "Replacing database...", -1);
                    DSFile.Copy(dataManager.UpdateDbName, dataManager.MainDbName, overwrite: true);
                }

                try
                {
                    // Remove temporary files
                    progressAction?.Invoke(UpdateStatus.Working, "Removing temporary files ...", -1);
                    // A failure while deleting the unzipped database or the downloaded archive is
                    // reported as Failed even though the main database may already have been
                    // replaced.
                    if (DSFile.Exists(dataManager.UpdateDbName))
                    {
                        DSFile.Delete(dataManager.UpdateDbName);
                    }
                    if (DSFile.Exists(dataManager.UpdateZipName))
                    {
                        DSFile.Delete(dataManager.UpdateZipName);
                    }
                }
                catch (Exception e)
                {
                    progressAction?.Invoke(UpdateStatus.Failed, e.Message, -1);
                    return;
                }

                progressAction?.Invoke(UpdateStatus.Completed, "Excellent! Updates were successfully downloaded and applied.", -1);
            });
        }

        /// <summary>
        /// Returns true when a check is due and then stores today as the last check. With Day, one
        /// or more days back is due; with Month, more than 30 days is needed, so 31 days ago is due
        /// and 30 is not; any other period returns false. A check already made today returns false
        /// at once.
        /// </summary>
        public bool ShouldCheckForUpdates()
        {
            if (userSettingRepository.LastCheckForUpdate.Value == DateTime.Today)
            {
                userSettingRepository.LastCheckForUpdate = DateTime.Today; //always update last check date
                return false;
            }

            bool result = false;
            if (userSettingRepository.AutoUpdatePeriod == AutoUpdate.Day)
            {
                result = (DateTime.Today - userSettingRepository.LastCheckForUpdate.Value).Days >= 1;
            }
            else if (userSettingRepository.AutoUpdatePeriod == AutoUpdate.Month)
            {
                result = (DateTime.Today - userSettingRepository.LastCheckForUpdate.Value).Days > 30;
            }

            //save date of the last check for update
            if (result)
                userSettingRepository.LastCheckForUpdate = DateTime.Today; //always update last check date

            return result;
        }

        /// <summary>
        /// The output file is created or truncated before the request is sent, so a failed or
        /// cancelled download leaves a partial or empty file behind.
        /// </summary>
        public void DownloadFile(string fileUrlString,
                                 string resultFilePath,
                                 CancellationToken cancelationToken,
                                 Action<double, double> setStatusAction = null,
                                 int timeout = -1)
        {
            using (var resultStream = File.Create(resultFilePath))
            {
                var webRequest = WebRequest.Create(fileUrlString);
                webRequest.Method = "GET";
                webRequest.ContentLength = 0;
                // A timeout of -1 keeps WebRequest's default; any other value is applied as the
                // request timeout in milliseconds.
                if (timeout != -1)
                    webRequest.Timeout = timeout;

                using (var webResponse = webRequest.GetResponse())
                {
                    int totalBytes = (int)webResponse.ContentLength;
                    using (Stream stream = webResponse.GetResponseStream())
                    {
                        int bytesRead = 0;
                        byte[] buffer = new byte[ChunkSize];
                        long totalBytesRead = 0;
                        while ((bytesRead = stream.Read(buffer, 0, ChunkSize)) != 0)
                        {
                            // Cancellation is checked after each chunk is read and before it is
                            // written, so a request takes effect only once the next read returns.
                            cancelationToken.ThrowIfCancellationRequested();
                            totalBytesRead += bytesRead;
                            resultStream.Write(buffer, 0, bytesRead);
                            setStatusAction?.Invoke(totalBytes, totalBytesRead);
                        }
                    }
                }
            }
        }
    }
}
