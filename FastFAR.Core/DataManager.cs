/*
 * Keeps the main and user databases in the data folder, seeding each from the assets folder and
 * registering it with the persistence layer under a named context. Connect handles main first,
 * then user. The main database is replaced whenever it is missing or older than the packaged copy,
 * judged by the VERSION table text of each file turned into an integer. The user database is
 * copied only when absent, so its contents survive.
 */
using CommonLibrary.FileSystem;
using FastFAR.Core.Contracts.Persistence;
using FastFAR.Core.Utility;
using System;
using System.Globalization;

namespace FastFAR.Core
{
    public class DataManager
    {
        private ApplicationData applicationData;
        private IDSPersistence persistence;

        public DataManager(ApplicationData applicationData, IDSPersistence persistence)
        {
            this.applicationData = applicationData;
            this.persistence = persistence;
        }

        public void Connect()
        {
            ConnectMainDb();
            ConnectUserDb();
        }

        #region MainDB

        public string MainDbName
        {
            get
            {
                return applicationData.GetFullPathInDataFolder(Constants.MainDbName);
            }
        }

        public bool ExistsMainDb
        {
            get
            {
                return DSFile.Exists(MainDbName);
            }
        }

        /// <summary>
        /// False whenever either version comes back 0, for a missing file or unparsable VERSION
        /// text, so ConnectMainDb then overwrites with the packaged copy; equal versions count as
        /// recent.
        /// </summary>
        public bool IsMainDbRecent
        {
            get
            {
                bool _isMainDbRecent = false;

                if (ExistsMainDb)
                {
                    int mainDbVersion = GetMainDbVersion();
                    int assetDbVersion = GetPackageDbVersion();

                    if (mainDbVersion != 0 && assetDbVersion != 0)
                    {
                        _isMainDbRecent = mainDbVersion >= assetDbVersion;
                    }
                }

                return _isMainDbRecent;
            }
        }

        private void ConnectMainDb()
        {
            if (!ExistsMainDb || !IsMainDbRecent)
            {
                // overwrite is true because this path also runs when an outdated main database
                // already exists.
                DSFile.Copy(applicationData.GetFullPathInAssetsFolder("main.db"), MainDbName, overwrite: true);
            }
            // Runs on every connect, not only after a copy.
            applicationData.SpecialTreatmentForFileCreatedInDataFolder(MainDbName);

            persistence.SetDB(MainDbName, Constants.DbDefaultContext);
        }

        /// <summary>
        /// Registers the default context on demand so the version can be read before Connect has
        /// run; returns 0 when the file does not exist.
        /// </summary>
        public int GetMainDbVersion()
        {
            if (ExistsMainDb)
            {
                if (!persistence.HasDB(Constants.DbDefaultContext))
                {
                    persistence.SetDB(MainDbName, Constants.DbDefaultContext);
                }

                string dateString = persistence.GetScalar<string>("SELECT VERSION FROM VERSION");

                return GetDbVersion(dateString);
            }

            return 0;
        }

        public int GetPackageDbVersion()
        {
            string file = applicationData.GetFullPathInAssetsFolder("main.db");

            // The packaged file gets its own context name, and its version is queried through
            // Context by that name rather than through the main database's context.
            persistence.SetDB(file, "MAIN_PACKAGE");

            string dateString = persistence.Context["MAIN_PACKAGE"].GetScalar<string>("SELECT VERSION FROM VERSION");

            return GetDbVersion(dateString);
        }

        /// <summary>
        /// Tries every format in AppDateReleaseDateFormat with the invariant culture; null or
        /// unmatched text gives 0. A match is reformatted as yyyyMMddHH and parsed, so minutes and
        /// seconds are dropped and two releases in the same hour compare equal. The ten-digit
        /// result fits in Int32 only for years below 2148; beyond that TryParse fails and the
        /// version is 0.
        /// </summary>
        private int GetDbVersion(string dateString)
        {
            int version = 0;

            DateTime shortDate;
            if (!DateTime.TryParseExact(dateString, Constants.AppDateReleaseDateFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out shortDate))
            {
                shortDate = DateTime.MinValue;
            }

            if (shortDate != DateTime.MinValue)
            {
                if (!Int32.TryParse(shortDate.ToString("yyyyMMddHH"), out version))
                {
                    version = 0;
                }
            }

            return version;
        }

        #endregion MainDB

        #region UserDB

        public string UserDbName
        {
            get
            {
                return applicationData.GetFullPathInDataFolder(Constants.UserDbName);
            }
        }

        public bool ExistsUserDb
        {
            get
            {
                return DSFile.Exists(UserDbName);
            }
        }

        private void ConnectUserDb()
        {
            if (!ExistsUserDb)
            {
                // The existence check and overwrite false keep an existing user database untouched
                // across connects and package updates.
                DSFile.Copy(applicationData.GetFullPathInAssetsFolder("user.db"), UserDbName, false);
            }
            applicationData.SpecialTreatmentForFileCreatedInDataFolder(UserDbName);
            persistence.SetDB(UserDbName, Constants.DbUserContext);
        }

        #endregion UserDB

        #region Update

        public string UpdateDbName
        {
            get
            {
                return applicationData.GetFullPathInTemporaryFolder(Constants.UpdateDbName);
            }
        }

        public string UpdateZipName
        {
            get
            {
                return applicationData.GetFullPathInTemporaryFolder(Constants.UpdateZipName);
            }
        }

        #endregion Update

        public byte[] BytesFromResource(String name)
        {
            return applicationData.BytesFromResource(name);
        }

        public string StringFromResource(String name)
        {
            return applicationData.StringFromResource(name);
        }
    }
}
