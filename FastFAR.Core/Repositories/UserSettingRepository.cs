/*
 * Reads and writes named user settings in the SETTING table of the "USER" database context, with
 * one typed property per setting. Most properties cache their value in a private field: the getter
 * loads it on first read and falls back to a default when the row is absent, and the setter
 * updates the cache and writes through. Ints and bools are stored as text, bools as 1 or 0, and
 * the GetSettingValue and SetSettingValue overloads chain down to the string versions that run the
 * SQL. The "USER" context must be registered with SetDB before any setting is touched.
 */
using System;
using System.Globalization;
using System.Linq;
using FastFAR.Core.Contracts.Persistence;
using FastFAR.Core.Utility;
using Constants = FastFAR.Core.Utility.Constants;

namespace FastFAR.Core.Repositories
{
    public class UserSettingRepository
    {
        /// <summary>
        /// Null means not loaded yet; the nullable fields let a stored false or 0 stay cached
        /// instead of triggering a reload.
        /// </summary>
        private int? fontSize, autoUpdatePeriod;
        private IDSPersistence persistence;
        private bool? navigateInBookmarkMode, highlightSearch, checkForUpdates;
        private string fontFamily;
        private string userEmail, userPassword;
        private bool? isLoggedIn, isAutoSync, syncOnStartup, pdfAutoDownload, pdfShowNavigation;
        private int? documentViewVariant;
        private DateTime? lastCheckForUpdate;

        public DateTime? LastUpdateDate
        {
            // Not cached: each read queries VERSION in the default context and parses it with the
            // app date formats. A failed parse leaves DateTime.MinValue, so this getter never
            // returns null.
            get
            {
                var date = DateTime.MinValue;
                DateTime.TryParseExact(
                    persistence.GetScalar<string>("SELECT VERSION FROM VERSION"),
                    Constants.AppDateReleaseDateFormat,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
                return date;
            }
        }

        public int FontSize
        {
            get
            {
                // Default 3 is used when no row exists or a non-numeric value is stored.
                if (!fontSize.HasValue) fontSize = GetSettingValue("FONT_SIZE", 3);
                return fontSize.Value;
            }
            set
            {
                fontSize = value;
                SetSettingValue("FONT_SIZE", value);
            }
        }

        public string FontFamily
        {
            get
            {
                // Strings are cached only when non-blank, here and in Email and Password, so a
                // stored empty or missing value is queried again on every read.
                if (string.IsNullOrWhiteSpace(fontFamily))
                    fontFamily = GetSettingValue("FONT_FAMILY", Constants.FontFamilies.First());
                return fontFamily;
            }
            set
            {
                fontFamily = value;
                SetSettingValue("FONT_FAMILY", value);
            }
        }

        public AutoUpdate AutoUpdatePeriod
        {
            get
            {
                // Stored as the enum's int value, so Month is 0 and Day is 1; any other stored int
                // is returned as that number cast to AutoUpdate.
                if (!autoUpdatePeriod.HasValue) autoUpdatePeriod = GetSettingValue("AUTO_UPDATE_PERIOD", (int)AutoUpdate.Month);
                return (AutoUpdate)autoUpdatePeriod.Value;
            }
            set
            {
                autoUpdatePeriod = (int)value;
                SetSettingValue("AUTO_UPDATE_PERIOD", autoUpdatePeriod.Value);
            }
        }

        public bool NavigateInBookmarkMode
        {
            get
            {
                // Booleans default to true unless a row says otherwise; IsLoggedIn and
                // PdfAutoDownload default to false instead.
                if (!navigateInBookmarkMode.HasValue)
                    navigateInBookmarkMode = GetSettingValue("NAVIGATE_IN_BOOKMARK_MODE", true);
                return navigateInBookmarkMode.Value;
            }
            set
            {
                navigateInBookmarkMode = value;
                SetSettingValue("NAVIGATE_IN_BOOKMARK_MODE", value);
            }
        }

        public bool HighlightSearch
        {
            get
            {
                if (!highlightSearch.HasValue)
                    highlightSearch = GetSettingValue("HIGHLIGHT_SEARCH", true);
                return highlightSearch.Value;
            }
            set
            {
                highlightSearch = value;
                SetSettingValue("HIGHLIGHT_SEARCH", value);
            }
        }

        public bool CheckForUpdates
        {
            get
            {
                if (!checkForUpdates.HasValue)
                    checkForUpdates = GetSettingValue("CHECK_FOR_UPDATES", true);
                return checkForUpdates.Value;
            }
            set
            {
                checkForUpdates = value;
                SetSettingValue("CHECK_FOR_UPDATES", value);
            }
        }

        public string Email
        {
            get
            {
                if (string.IsNullOrWhiteSpace(userEmail))
                    userEmail = GetSettingValue("USER_EMAIL", string.Empty);
                return userEmail;
            }
            set
            {
                userEmail = value;
                SetSettingValue("USER_EMAIL", value);
            }
        }

        public string Password
        {
            get
            {
                if (string.IsNullOrWhiteSpace(userPassword))
                    userPassword = GetSettingValue("USER_PASSWORD", string.Empty);
                return userPassword;
            }
            set
            {
                userPassword = value;
                SetSettingValue("USER_PASSWORD", value);
            }
        }

        public bool IsLoggedIn
        {
            get
            {
                if (!isLoggedIn.HasValue)
                    isLoggedIn = GetSettingValue("IS_LOGGED_IN", false);
                return isLoggedIn.Value;
            }
            set
            {
                isLoggedIn = value;
                SetSettingValue("IS_LOGGED_IN", value);
            }
        }

        public bool IsAutoSync
        {
            get
            {
                if (!isAutoSync.HasValue)
                    isAutoSync = GetSettingValue("IS_AUTO_SYNC", true);
                return isAutoSync.Value;
            }
            set
            {
                isAutoSync = value;
                SetSettingValue("IS_AUTO_SYNC", value);
            }
        }

        public bool SyncOnStartup
        {
            get
            {
                if (!syncOnStartup.HasValue)
                    syncOnStartup = GetSettingValue("SYNC_ON_STARTUP", true);
                return syncOnStartup.Value;
            }
            set
            {
                syncOnStartup = value;
                SetSettingValue("SYNC_ON_STARTUP", value);
            }
        }

        public bool PdfAutoDownload
        {
            get
            {
                if (!pdfAutoDownload.HasValue)
                    pdfAutoDownload = GetSettingValue("PDF_AUTO_DOWNLOAD", false);
                return pdfAutoDownload.Value;
            }
            set
            {
                pdfAutoDownload = value;
                SetSettingValue("PDF_AUTO_DOWNLOAD", value);
            }
        }

        public bool PdfShowNavigation
        {
            get
            {
                if (!pdfShowNavigation.HasValue)
                    pdfShowNavigation = GetSettingValue("PDF_SHOW_NAVIGATION", true);
                return pdfShowNavigation.Value;
            }
            set
            {
                pdfShowNavigation = value;
                SetSettingValue("PDF_SHOW_NAVIGATION", value);
            }
        }

        public DateTime? LastCheckForUpdate
        {
            get
            {
                // When nothing is cached, the fallback text is today's date in the first app
                // format, so a missing row yields today. A stored value that fits none of the
                // formats yields DateTime.MinValue, because TryParseExact overwrites value on
                // failure. Either result is cached.
                DateTime value = DateTime.Today;
                if (!lastCheckForUpdate.HasValue)
                {
                    DateTime.TryParseExact(
                        GetSettingValue(
                            "LAST_CHECK_FOR_UPDATE",
                            value.ToString(Constants.AppDateReleaseDateFormat.First(), CultureInfo.InvariantCulture)
                        ),
                        Constants.AppDateReleaseDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out value
                    );
                    lastCheckForUpdate = value;
                }
                return lastCheckForUpdate;
            }
            set
            {
                lastCheckForUpdate = value;
                // Assigning null sets the cache to null and then throws InvalidOperationException
                // from .Value. A date is written in the first app format.
                SetSettingValue(
                    "LAST_CHECK_FOR_UPDATE",
                    lastCheckForUpdate.Value.ToString(Constants.AppDateReleaseDateFormat.First(), CultureInfo.InvariantCulture)
                );
            }
        }

        public DocumentViewVariant DocumentViewVariant
        {
            get
            {
                // Stored as the enum's int, with Grid being 0.
                if (!documentViewVariant.HasValue)
                    documentViewVariant = GetSettingValue("DOCUMENT_VIEW_VARIANT", (int)DocumentViewVariant.Grid);
                return (DocumentViewVariant)documentViewVariant.Value;
            }
            set
            {
                documentViewVariant = (int)value;
                SetSettingValue("DOCUMENT_VIEW_VARIANT", documentViewVariant.Value);
            }
        }

        public UserSettingRepository(IDSPersistence persistence)
        {
            this.persistence = persistence;
        }

        /// <summary>
        /// Reads the text value and parses it. An empty or missing value and a non-integer such as
        /// "abc" both give defaultValue, while a stored "12" gives 12.
        /// </summary>
        public int GetSettingValue(string name, int defaultValue, string dbContext = "USER")
        {
            int value = defaultValue;
            var strValue = GetSettingValue(name, string.Empty);
            if (strValue != string.Empty)
            {
                if (!int.TryParse(strValue, out value))
                    value = defaultValue;
            }

            return value;
        }

        public string GetSettingValue(string name, string defaultValue, string dbContext = "USER")
        {
            var value = defaultValue;
            // Names are trimmed and upper-cased before lookup, and a blank name returns the
            // default without a query.
            name = name.Trim().ToUpperInvariant();
            if (name != string.Empty)
            {
                // LIKE makes the lookup case-insensitive for ASCII. A null result keeps the
                // default, while a found value is returned trimmed.
                var recordResult = persistence.Context[dbContext].GetScalar<string>(
                    "SELECT VALUE FROM SETTING WHERE NAME LIKE ?", name);
                if (recordResult != null) value = recordResult.Trim();
            }

            return value;
        }

        public bool GetSettingValue(string name, bool defaultValue)
        {
            // Booleans pass through the int reader as 1 or 0, and only exactly 1 is true: stored
            // "1" gives true, "2" gives false, and unparsable text falls back to the default.
            var value = GetSettingValue(name, defaultValue ? 1 : 0);
            return value == 1;
        }

        public void SetSettingValue(string name, string value, string dbContext = "USER")
        {
            name = name.Trim().ToUpperInvariant();
            if (name != string.Empty)
            {
                var database = persistence.Context[dbContext];
                // The upsert is a lookup followed by an UPDATE or an INSERT, run as separate
                // calls, each on its own connection.
                var recordResult = database.RunQuery("SELECT VALUE FROM SETTING WHERE NAME LIKE ?", name);
                if (recordResult.Any())
                    database.ExecuteNonQuery("UPDATE SETTING SET VALUE=? WHERE NAME LIKE ?", value, name);
                else
                    database.ExecuteNonQuery("INSERT INTO SETTING(NAME, VALUE) VALUES(?, ?)", name, value);
            }
        }

        public void SetSettingValue(string name, int value)
        {
            // The int is stored as its ToString text in the USER context.
            SetSettingValue(name, value.ToString());
        }

        public void SetSettingValue(string name, bool value)
        {
            // true becomes 1 and false becomes 0.
            SetSettingValue(name, value ? 1 : 0);
        }
    }
}
