using System;
using System.IO;
using FastFAR.Core;
using FastFAR.Core.Persistence;
using FastFAR.Core.Repositories;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FastFAR.Tests
{
    /// <summary>
    /// A data folder of its own with the shipped databases installed by DataManager and a few
    /// content rows: one volume, part and two sections, one dictionary term.
    /// </summary>
    public class CoreData : ApplicationData, IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "fastfar-tests", Guid.NewGuid().ToString("N"));

        public readonly DSPersistence Persistence = new DSPersistence();
        public readonly DataManager DataManager;
        public readonly UserSettingRepository Settings;
        public readonly BookmarkRepository Bookmarks;

        public CoreData()
        {
            Directory.CreateDirectory(TemporaryRootFolder);
            Directory.CreateDirectory(DocumentRootFolder);
            DataManager = new DataManager(this, Persistence);
            DataManager.Connect();
            Settings = new UserSettingRepository(Persistence);
            Bookmarks = new BookmarkRepository(Persistence);
            AddContentRows(Persistence);
        }

        public static void AddContentRows(DSPersistence persistence)
        {
            persistence.ExecuteNonQuery("INSERT INTO FAR_CHAPTER VALUES (1, 'I', 'Federal Aviation Administration')");
            persistence.ExecuteNonQuery("INSERT INTO FAR_PART VALUES (91, 1, 91, 'General operating and flight rules')");
            persistence.ExecuteNonQuery("INSERT INTO FAR_SECTION VALUES (9119, 91, '91.119', 'Minimum safe altitudes: General', ?, 1)",
                "Except when necessary for takeoff or landing, no person may operate an aircraft below the following altitudes:\n(a) Anywhere.\n(b) Over congested areas.");
            persistence.ExecuteNonQuery("INSERT INTO FAR_SECTION VALUES (9103, 91, '91.103', 'Preflight action', 'Each pilot in command shall become familiar with all available information.', 1)");
            persistence.ExecuteNonQuery("INSERT INTO tblDefSources VALUES (1, 'FAA Glossary')");
            persistence.ExecuteNonQuery("INSERT INTO tblDefinitions VALUES (1, 1, 'The height of a level above the mean sea level.')");
            persistence.ExecuteNonQuery("INSERT INTO tblTerms VALUES (7, 'Altitude')");
            persistence.ExecuteNonQuery("INSERT INTO tblTermsDefinitions VALUES (7, 1)");
        }

        public override string ApplicationName => "FastFAR";

        public override string ApplicationVersion => "1.0.0.0";

        public override string DataRootFolder => root;

        public override string TemporaryRootFolder => Path.Combine(root, "tmp");

        public override string DocumentRootFolder => Path.Combine(root, "doc");

        public override string GetFullPathInAssetsFolder(string relativePath)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", relativePath);
        }

        public override void ResetMemoization()
        {
        }

        public override bool IsUnlocked => false;

        public void Dispose()
        {
            Directory.Delete(root, true);
        }
    }
}
