/*
 * Pushes the local user database to the cloud and replaces it with the database the cloud sends
 * back. SyncUserDataAsync checks the API preconditions, then GetAllFromCloud zips the local
 * database into a temporary folder, uploads it, writes the response to another archive, unzips and
 * validates it, and only then copies it over the local database. Each step returns a Result, so a
 * failure skips the steps after it, and Cleanup deletes the temporary files afterwards.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using CommonLibrary;
using CommonLibrary.Compression;
using CommonLibrary.Exceptions;
using CommonLibrary.FileSystem;

using FastFAR.Core.Persistence.Validation;
using FastFAR.Core.Utility;

namespace FastFAR.Core.Services
{
    public class SyncCloudService
    {
        private readonly DataManager           dataManager;
        private readonly ApplicationData       applicationData;
        private readonly ApiCloudService       apiCloudService;
        private readonly UserDbValidator       userDbValidator;

        /// <summary>
        /// Every temporary file sits under applicationData.TemporaryRootFolder; the Exists
        /// properties query the disk on each read, so Cleanup sees the current state of the folder.
        /// </summary>
        private string SyncDbName           => System.IO.Path.Combine(applicationData.TemporaryRootFolder, "sync.db");
        private bool   ExistsSyncDb         => DSFile.Exists(SyncDbName);
        private string SyncDbZippedName     => System.IO.Path.Combine(applicationData.TemporaryRootFolder, "sync.gz");
        private bool   ExistsSyncDbZipped   => DSFile.Exists(SyncDbZippedName);
        private string UserDbZippedName     => System.IO.Path.Combine(applicationData.TemporaryRootFolder, "user.gz");
        private bool   ExistsUserDbZipped   => DSFile.Exists(UserDbZippedName);

        private string UnzippedUserDbName   => System.IO.Path.Combine(applicationData.TemporaryRootFolder, Constants.UserDbName);
        private bool   ExistsUnzippedUserDb => DSFile.Exists(UnzippedUserDbName);


        public SyncCloudService(DataManager dataManager,
                                ApplicationData applicationData,
                                ApiCloudService apiCloudService, 
                                UserDbValidator userDbValidator)
        {
            this.dataManager = dataManager;
            this.applicationData = applicationData;
            this.apiCloudService = apiCloudService;
            this.userDbValidator = userDbValidator;
        }

        /// <summary>
        /// Runs the synchronous chain on a thread-pool thread; OnBoth is chained so Cleanup follows
        /// both success and failure of the preceding steps.
        /// </summary>
        public async Task<Result> SyncUserDataAsync()
        {
            return await Task.Run(() => apiCloudService.CheckPreconditions()
                                                       .OnSuccess(() => GetAllFromCloud())
                                                       .OnBoth(() => Cleanup()));
        }

        /// <summary>
        /// Validation comes before the copy, so a download that fails validation does not overwrite
        /// the working user database; Ensure turns a zip that reported success but produced no file
        /// into Constants.CloudSyncError.
        /// </summary>
        private Result GetAllFromCloud() =>
            Compression.ZipFile(dataManager.UserDbName, UserDbZippedName)
                       .Ensure(() => ExistsUserDbZipped, Constants.CloudSyncError)
                       .OnSuccess(() => GetCloudUserDb(UserDbZippedName))
                       .OnSuccess((syncDbZippedName) => Compression.UnzipFile(syncDbZippedName, UnzippedUserDbName))
                       .OnSuccess(() => userDbValidator.ValidateDb(UnzippedUserDbName))
                       .OnSuccess(() => DSFile.Copy(UnzippedUserDbName, dataManager.UserDbName, overwrite: true));

        /// <summary>
        /// Blocks until the async upload finishes so it can sit in the synchronous Result chain.
        /// </summary>
        private Result<string> GetCloudUserDb(string filePath)
        {
            return Task.Run(async () => await GetCloudUserDbAsync(filePath)).Result;
        }

        private async Task<Result<string>> GetCloudUserDbAsync(string filePath)
        {
            return await apiCloudService.CallApiAsync(filePath,
                                                      CloudAction.Sync,
                                                      (response) => {
                                                          // A non-200 status becomes a failure whose error
                                                          // text is the response body, so the server's message
                                                          // reaches the caller.
                                                          if (response.StatusCode != HttpStatusCode.OK)
                                                              return Result.Fail<string>(Task.Run(async () => await response?.Content?.ReadAsStringAsync()).Result);
                                                          byte[] receiveBytes = Task.Run(async () => await response.Content.ReadAsByteArrayAsync()).Result;
                                                          // The returned path is the archive just written,
                                                          // which the next step unzips into the temporary user
                                                          // database.
                                                          DSFile.WriteAllBytes(SyncDbZippedName, receiveBytes);
                                                          return Result.Ok(SyncDbZippedName); });
        }

        /// <summary>
        /// Deletes only the temporary files that exist, so it works after a failure at any step,
        /// including one before any file was written.
        /// </summary>
        private void Cleanup()
        {
            if (ExistsSyncDb)
                DSFile.Delete(SyncDbName);
            if (ExistsSyncDbZipped)
                DSFile.Delete(SyncDbZippedName);
            if (ExistsUserDbZipped)
                DSFile.Delete(UserDbZippedName);
            if (ExistsUnzippedUserDb)
                DSFile.Delete(UnzippedUserDbName);
        }
    }
}
