/*
 * Collects the fixed values the core shares: file names, server addresses, navigation names, level
 * indexes, version date formats, persistence context names and message text. DataManager resolves
 * the database and update names against the data or temporary folder, parses VERSION text with
 * AppDateReleaseDateFormat and registers databases under DbDefaultContext and DbUserContext.
 * Members marked const are copied into each calling assembly at compile time, whereas static
 * readonly fields and properties are read at run time, so changing a const requires rebuilding
 * every assembly that uses it.
 */
namespace FastFAR.Core.Utility
{
    public class Constants
    {
        /// <summary>
        /// The host and the root address are separate literals, so a host change must be made in
        /// both.
        /// </summary>
        public const string FaaTestHost = "www.testprep.example";

        public const string FaaTestRootUrl = "http://www.testprep.example/";

        /// <summary>
        /// Name of the main database in the data folder. DataManager copies it from the asset
        /// main.db, so this name and the asset name are independent.
        /// </summary>
        public static readonly string MainDbName = "GridComCtd.ocx";

        /// <summary>
        /// Likewise for the user database, seeded from the asset user.db only when this file is
        /// absent.
        /// </summary>
        public static readonly string UserDbName = "GridComCtu.ocx";

        /// <summary>
        /// DataManager resolves this and UpdateZipName against the temporary folder, not the data
        /// folder.
        /// </summary>
        public static readonly string UpdateDbName = "update.db";

        public static readonly string UpdateZipName = "update.zip";

        public static readonly string ItemsName = "items.json";

        public static readonly string TempFolderName = "tmp";

        public static readonly string DocumentFolderName = "doc";

        public static readonly string GroupAbbreviation = "FFF";

        /// <summary>
        /// Tried in order by DateTime.TryParseExact in DataManager.GetDbVersion, and a VERSION
        /// string must match one of them exactly. All but the last use a 24-hour clock. The fifth
        /// accepts single-digit seconds, and the last uses a 12-hour clock with an AM/PM
        /// designator. Any change here alters which stored versions parse, and so which main
        /// database counts as recent.
        /// </summary>
        public static string[] AppDateReleaseDateFormat = new[] {
            "M/d/yyyy HH:mm:ss",
            "MM/dd/yyyy HH:mm:ss",
            "M/dd/yyyy HH:mm:ss",
            "MM/d/yyyy HH:mm:ss",
            "M/d/yyyy HH:mm:s",
            "MM/dd/yyyy hh:mm:ss tt"
        };

        public const int GroupId = 1;

        public const int VersionId = 12;

        /// <summary>
        /// UpdateDbUrl repeats this path as literal text rather than building on it, so the two
        /// must be edited together.
        /// </summary>
        public static readonly string OrelRootUrl = "http://www.testprep.example/orel12/app/";

        public const string SyncDbName = "sync.db";

        public const string SyncDbZipped = "sync.gz";

        public const string UserDbZipped = "user.gz";

        public static readonly string UpdateDbUrl = "http://www.testprep.example/orel12/app/getupdates.asp?initial=1&sqlite=1&zip=1";

        public static readonly string ConfettiUrl = "http://www.publisher.example/script/confetti.asp";

        public static readonly string BuyNowUrl = "http://www.publisher-shop.example/PRODUCTS/FastFAR/";

        public static readonly string HelpdeskUrl = "http://www.publisher-shop.example/helpdesk";

        public static readonly string SchemeName = "dswebapp";

        public static readonly string BookmarkPrefix = "BOOKMARK/";

        public const string HomeTopName = "GOHOME";

        public const string FARTopName = "FARTOP";

        public const string AIMTopName = "AIMTOP";

        public const string PCGTopName = "PCGTOP";

        public const string DEFTopName = "DEFTOP";

        public const string AviationLibraryName = "AVTOP";

        public const string TSOName = "TSOTOP";

        public const string RaldaviaCloudName = "DSCLOUD";

        public const string UpdatesName = "UPDATES";

        public const string SettingsName = "SETTINGS";

        /// <summary>
        /// Each content group numbers its levels from 1, in the order the names list them: FAR
        /// chapter, part, section; AIM contents, section, subsection; PCG letter, term; DEF source,
        /// letter, term.
        /// </summary>
        public const int FARChapterIndex = 1;

        public const int FARPartIndex = 2;

        public const int FARSectionIndex = 3;

        public const int AIMContentsIndex = 1;

        public const int AIMSectionIndex = 2;

        public const int AIMSubSectionIndex = 3;

        public const int PCGLetterIndex = 1;

        public const int PCGTermIndex = 2;

        public const int DEFSourceIndex = 1;

        public const int DEFLetterIndex = 2;

        public const int DEFTermIndex = 3;

        /// <summary>
        /// Context for the default unlock database
        /// </summary>
        public const string DbDefaultContext = "_DEFAULT_";

        /// <summary>
        /// Context for the user and password and personal info database
        /// </summary>
        public const string DbUserContext = "USER";

        /// <summary>
        /// Message texts are get-only properties returning literals, unlike NotValidConfettiAlert,
        /// which is a static readonly field.
        /// </summary>
        public static string LogoutSuccessfull
        {
            get
            {
                return "You have successfully logged out of Skyline Cloud Services";
            }
        }

        public static string CloudReachabilityMessage
        {
            get
            {
                return "Unfortunately, I was not able to reach the cloud servers.  Please check your internet connection.  If you're sure this device is connected to the internet, you may have a firewall or other security mechanisms preventing our app from seeing the web.   Finally, occasionally our cloud servers may be down briefly for maintenance.  Please try again a bit later if you think this is the case.  However, by far the most likely reason that you are seeing this message is that you are not currently connected to the internet.";
            }
        }

        public static string CloudSessionUserCredentials
        {
            get
            {
                return "In order to load or save sessions to our internet cloud for potential use on other devices, it's required that you identify yourself to the system.   Please register your details in order to enable this functionality.";
            }
        }

        public static string CloudSyncError
        {
            get
            {
                return "Unfortunately, I'm unable to synchronize your cloud sessions due to a permission issue on this device.  You may have 'security' or other apps interfering with the normal operation of this app.   Please check this and try again.  This is a highly unusual error and unlikely one that our support team will be able to help you with as it will be highly specific to your device.";
            }
        }

        /// <summary>
        /// Contains HTML paragraph tags, so it displays correctly only where HTML is rendered.
        /// </summary>
        public static readonly string NotValidConfettiAlert =
                    "<p>" +
                    " PLEASE READ THIS CAREFULLY!!! " +
                    "</p>" +
                    "<p>" +
                    " Whatever you just pasted into the 'confetti' box was NOT your unlock confetti. Please make sure that you are not pasting your unlock code / keycode, which is a different thing altogether, into the box.  If you have pasted this, then what you have done is gone through the unlock process too fast without reading the directions." +
                    @"Please SLOW DOWN and read the directions carefully and you should be fine." +
                    @"If you really can't figure it out, please contact us via the helpdesk on our website and EXPLAIN THE SITUATION IN " +
                    @" DETAIL and we'll be happy to help." +
                    "</p>";

        public static string SyncSuccessful
        {
            get
            {
                return "Success!  Synchronization complete.";
            }
        }

        public static string CloudSessionSignup
        {
            get
            {
                return "This feature requires cloud access.  Please sign in to or create a cloud account to use this feature.";
            }
        }

        public static string LoginSuccessfull
        {
            get
            {
                return "You have successfully logged in.";
            }
        }

        public static string DocumentNameShouldNotBeEmpty
        {
            get
            {
                return "Document name should not be empty.";
            }
        }

        public static string DocumentSuccessfullyDownloaded
        {
            get
            {
                return "Document successfully downloaded.";
            }
        }


        public static string HomeTitle
        {
            get
            {
                return "Home";
            }
        }

        /// <summary>
        /// readonly fixes only the array reference; its elements can still be reassigned.
        /// </summary>
        public static readonly string[] FontFamilies = new string[] { "OpenSans", "Georgia" };
    }

}
