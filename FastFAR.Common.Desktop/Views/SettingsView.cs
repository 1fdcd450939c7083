/*
 * Binds the settings page to the stored user settings. Loading sends the current values, and each
 * handler writes a single setting back to the repository. The two font handlers also send the
 * changed font value in a contentView_UpdateFont call.
 */
using DSWebAppFramework.Common;
using DSWebAppFramework.Win;
using FastFAR.Core.Repositories;
using FastFAR.Core.Utility;
using TinyIoC;

namespace FastFAR.Common.Desktop.Views
{
    public class SettingsView : DSView
    {
        private UserSettingRepository userSettingRepository;

        public SettingsView(IDSWindowController wc)
            : base(wc)
        {
            userSettingRepository = TinyIoCContainer.Current.Resolve<UserSettingRepository>();
        }

        public void SettingsView_Loaded()
        {
            // Array.IndexOf gives -1 when the stored family is not in Constants.FontFamilies.
            DSCallConfig.SetMethod("settingsView_Initialize")
                .AddParam("fontIndex", System.Array.IndexOf(Constants.FontFamilies, userSettingRepository.FontFamily))
                .AddParam("fontFamily", userSettingRepository.FontFamily)
                .AddParam("fontSize", userSettingRepository.FontSize)
                .AddParam("navigateInBookmarkMode", userSettingRepository.NavigateInBookmarkMode)
                .AddParam("highlightSearch", userSettingRepository.HighlightSearch)
                .AddParam("pdfAutoDownload", userSettingRepository.PdfAutoDownload)
                .AddParam("checkForUpdates", this.userSettingRepository.CheckForUpdates)
                .AddParam("autoUpdatePeriod", (int)this.userSettingRepository.AutoUpdatePeriod)
                .Run(this);
        }

        /// <summary>
        /// The index must match the one sent at load. A value outside the array throws
        /// IndexOutOfRangeException before anything is stored.
        /// </summary>
        public void SettingsView_FontChanged(int fontIndex)
        {
            this.userSettingRepository.FontFamily = Constants.FontFamilies[fontIndex];

            // Only the changed property is sent, not both font values.
            DSCallConfig.SetMethod("contentView_UpdateFont")
                .AddParam("fontFamily", this.userSettingRepository.FontFamily)
                .Run(this);
        }

        public void SettingsView_FontSizeChanged(int fontSize)
        {
            this.userSettingRepository.FontSize = fontSize;

            DSCallConfig.SetMethod("contentView_UpdateFont")
                .AddParam("fontSize", this.userSettingRepository.FontSize)
                .Run(this);
        }

        public void SettingsView_ShowUpdateView()
        {
            new UpdatesView(FFWindow.ViewManager).ShowModal(640, 450);
        }

        /// <summary>
        /// The page sends no value. Each of these toggles flips the stored flag, so the page's
        /// checkbox must stay in step with it.
        /// </summary>
        public void SettingsView_NavigateInBookmarkModeChanged()
        {
            this.userSettingRepository.NavigateInBookmarkMode = !this.userSettingRepository.NavigateInBookmarkMode;
        }

        public void SettingsView_HighlightSearchChanged()
        {
            this.userSettingRepository.HighlightSearch = !this.userSettingRepository.HighlightSearch;
        }

        public void SettingsView_PdfAutoDownloadChanged()
        {
            this.userSettingRepository.PdfAutoDownload = !this.userSettingRepository.PdfAutoDownload;
        }

        public void SettingsView_CheckForUpdatesChanged()
        {
            this.userSettingRepository.CheckForUpdates = !this.userSettingRepository.CheckForUpdates;
        }

        public void SettingsView_AutoUpdatePeriodChanged(int periodVariant)
        {
            // The int is cast to AutoUpdate, mirroring the int sent when the page loads.
            this.userSettingRepository.AutoUpdatePeriod = (AutoUpdate)periodVariant;
        }

        public void SettingsView_Close()
        {
            this.Close();
        }
    }
}
