/*
 * Gives each test a throwaway data folder with the shipped databases connected and a small set of
 * known rows. The constructor makes the folders, connects the DataManager, and builds both
 * repositories on the same DSPersistence before inserting the rows. Parallel tests are turned off
 * for the whole assembly because AppSession resets static state that every test shares:
 * DSPersistence.dbPathHolder, DSResources.BaseDataPath and DSPage's streams.
 */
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
        /// <summary>
        /// The GUID in "N" form keeps each instance in a folder of its own, and Dispose deletes
        /// that folder whole.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "fastfar-tests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The same DSPersistence backs the DataManager and both repositories, so they all see the
        /// rows inserted below.
        /// </summary>
        public readonly DSPersistence Persistence = new DSPersistence();
        public readonly DataManager DataManager;
        public readonly UserSettingRepository Settings;
        public readonly BookmarkRepository Bookmarks;

        public CoreData()
        {
            // Both folders exist before the DataManager is built; it receives this object as its
            // ApplicationData and so uses these paths.
            Directory.CreateDirectory(TemporaryRootFolder);
            Directory.CreateDirectory(DocumentRootFolder);
            DataManager = new DataManager(this, Persistence);
            // The rows are inserted only after Connect, and the repositories are built only after
            // it too.
            DataManager.Connect();
            Settings = new UserSettingRepository(Persistence);
            Bookmarks = new BookmarkRepository(Persistence);
            AddContentRows(Persistence);
        }

        /// <summary>
        /// Static so that AppSession can run it on its copy of main.db. The values are positional,
        /// so they follow the column order of the shipped tables. Part 91 sits in chapter 1, both
        /// sections sit in part 91, and term 7 is linked to definition 1 from source 1.
        /// </summary>
        public static void AddContentRows(DSPersistence persistence)
        {
            persistence.ExecuteNonQuery("INSERT INTO FAR_CHAPTER VALUES (1, 'I', 'Federal Aviation Administration')");
            persistence.ExecuteNonQuery("INSERT INTO FAR_PART VALUES (91, 1, 91, 'General operating and flight rules')");
            // The body goes in as a bound parameter. Its "(a)" and "(b)" lines give the formatter
            // markers to work on, and it holds the word "altitudes" that the searches look for.
            persistence.ExecuteNonQuery("INSERT INTO FAR_SECTION VALUES (9119, 91, '91.119', 'Minimum safe altitudes: General', ?, 1)",
                "Except when necessary for takeoff or landing, no person may operate an aircraft below the following altitudes:\n(a) Anywhere.\n(b) Over congested areas.");
            persistence.ExecuteNonQuery("INSERT INTO FAR_SECTION VALUES (9103, 91, '91.103', 'Preflight action', 'Each pilot in command shall become familiar with all available information.', 1)");
            persistence.ExecuteNonQuery("INSERT INTO tblDefSources VALUES (1, 'FAA Glossary')");
            persistence.ExecuteNonQuery("INSERT INTO tblDefinitions VALUES (1, 1, 'The height of a level above the mean sea level.')");
            persistence.ExecuteNonQuery("INSERT INTO tblTerms VALUES (7, 'Altitude')");
            persistence.ExecuteNonQuery("INSERT INTO tblTermsDefinitions VALUES (7, 1)");
        }

        /// <summary>
        /// A folder of two handbooks in the library, an AC and a TSO, with a thumbnail, a logo and full text.
        /// </summary>
        public static void AddLibraryRows(DSPersistence persistence)
        {
            // This already includes the content rows, so a caller needs only this method.
            AddContentRows(persistence);
            persistence.ExecuteNonQuery("INSERT INTO DOCUMENTS VALUES (100,1,0,1,NULL),(101,1,1,1,2048),(102,1,1,1,NULL),(200,2,1,1,NULL),(300,4,1,1,NULL)");
            // Documents 101 and 102 hang under 100. Documents 100, 200 and 300 have parent 0 and
            // so sit at the top level.
            persistence.ExecuteNonQuery("INSERT INTO DOCUMENTTREE VALUES (100,0),(101,100),(102,100),(200,0),(300,0)");
            persistence.ExecuteNonQuery("INSERT INTO DOCUMENTDATA VALUES (100,1,'Handbooks'),(101,1,'Pilot Handbook<br>of Knowledge'),(101,6,'http://www.faa.example/phak.pdf')," +
                "(102,1,'Flying Handbook'),(102,6,'http://www.faa.example/afh.pdf'),(200,1,'Aviation Weather'),(200,2,'00-6B'),(200,6,'http://www.faa.example/ac.pdf')," +
                "(300,1,'Locator Transmitters'),(300,2,'TSO-C126'),(300,6,'http://www.faa.example/tso.pdf')");
            persistence.ExecuteNonQuery("INSERT INTO DOCUMENTIMAGES VALUES (101, ?)", new byte[] { 0xFF, 0xD8, 0xFF });
            persistence.ExecuteNonQuery("INSERT INTO LOGOS VALUES (1, 'faa.png', ?)", new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            persistence.ExecuteNonQuery("INSERT INTO DOCUMENTLOGOS VALUES (200, 1)");
            // This full text also contains "altitude", so library text can match that search word.
            persistence.ExecuteNonQuery("INSERT INTO DOCUMENTFULLTEXT VALUES (101, 12, 'Density altitude is pressure altitude corrected for temperature.')");
        }

        public override string ApplicationName => "FastFAR";

        public override string ApplicationVersion => "1.0.0.0";

        public override string DataRootFolder => root;

        /// <summary>
        /// Both folders lie under root, so Dispose removes them along with everything else.
        /// </summary>
        public override string TemporaryRootFolder => Path.Combine(root, "tmp");

        public override string DocumentRootFolder => Path.Combine(root, "doc");

        /// <summary>
        /// Assets are read from the test output folder, the same Assets folder AppSession copies
        /// main.db from.
        /// </summary>
        public override string GetFullPathInAssetsFolder(string relativePath)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", relativePath);
        }

        /// <summary>
        /// Left empty because the fixture keeps no cached values to clear.
        /// </summary>
        public override void ResetMemoization()
        {
        }

        /// <summary>
        /// The fixture always reports the application as not unlocked.
        /// </summary>
        public override bool IsUnlocked => false;

        public void Dispose()
        {
            Directory.Delete(root, true);
        }
    }
}
