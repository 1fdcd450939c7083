/*
 * Handles the actions of the cloud account page and keeps the login settings in the shared user
 * setting repository resolved from the container. Loaded sends the stored email, password, login
 * state and auto-sync flag to the page's initialize function. Saving first checks the credentials
 * locally and then stores them. It then validates the account asynchronously. On success it syncs
 * user data, marks the user logged in, runs ViewUpdater and closes. On failure it marks the user
 * logged out and shows the message. Logging out clears the stored credentials. The page-opening
 * actions go through the main window's Instance.
 */
using DSWebAppFramework.Common;
using FastFAR.Core.Repositories;
using FastFAR.Core.Utility;
using TinyIoC;
using FastFAR.Core.Services;
using CommonLibrary.Extensions;
using System;
using CommonLibrary.Exceptions;

namespace FastFAR.Common.Desktop.Views
{
    public class CloudAccountView : DSView
    {
        AccountService accountService;
        UserSettingRepository userSettingsRepository;
        SyncCloudService syncCloudService;
        /// <summary>
        /// Optional callback that the owner sets to refresh itself; it runs after a successful
        /// login and after logout and is skipped when null.
        /// </summary>
        public Action ViewUpdater { get; set; }
        private readonly string gatewayUrl = "http://www.vendor.example/script/cloudsync/accountgateway.aspx?action=getuserinfo";

        public CloudAccountView(IDSWindowController wc) : base(wc)
        {
            userSettingsRepository = TinyIoCContainer.Current.Resolve<UserSettingRepository>();
            accountService = TinyIoCContainer.Current.Resolve<AccountService>();
            syncCloudService = TinyIoCContainer.Current.Resolve<SyncCloudService>();

        }

        public void CloudAccountView_Loaded()
        {
            // The isAutoSync parameter carries the negation of the repository value, not the value
            // itself.
            DSCallConfig.SetMethod("cloudAccountView_Initialize").AddParam("email", userSettingsRepository.Email).AddParam("password", userSettingsRepository.Password).AddParam("isLoggedIn", userSettingsRepository.IsLoggedIn).AddParam("isAutoSync", !userSettingsRepository.IsAutoSync).Run(this);
        }

        /// <summary>
        /// Being async void, it hands the caller no task, so the caller cannot await the save or
        /// observe its failure.
        /// </summary>
        public async void CloudAccountView_Save(string email, string password)
        {
            // On a failed local check, the error text is formatted with ToHtmlNewLine and shown,
            // and nothing is stored.
            var result = accountService.IsValidCredentials(email, password);
            if (result.IsSuccess == false)
            {
                ShowMessage("FastFAR", result.Error.ToHtmlNewLine(), "Close");
                return;
            }

            // The credentials are stored before the remote check and are kept even if it fails;
            // only IsLoggedIn records the outcome.
            userSettingsRepository.Email = email;
            userSettingsRepository.Password = password;
            ShowProgressDialog("Please wait...");
            (await accountService.IsAccountValidAsync())
            .OnSuccess(async user =>
            {
                // The progress dialog stays up through the whole sync, and IsLoggedIn becomes true
                // only after the sync completes.
                await syncCloudService.SyncUserDataAsync();
                HideProgressDialog();
                userSettingsRepository.IsLoggedIn = true;
                ViewUpdater?.Invoke();
                Close();
            })
            .OnFailure(message =>
            {
                userSettingsRepository.IsLoggedIn = false;
                HideProgressDialog();
                ShowMessage("FastFAR", message, "Close");
            });
        }


        public void CloudAccountView_DontKnowCredentials()
        {
            // The credentials action and the lost-password action open the same account gateway
            // address in a new window.
            FFWindow.Instance.OpenSystemFeature(SystemFeature.NewWindow, new object[] { gatewayUrl });
        }

        public void CloudAccountView_LostPassword()
        {
            FFWindow.Instance.OpenSystemFeature(SystemFeature.NewWindow, new object[] { gatewayUrl });
        }

        public void CloudAccountView_PrivacyPolicy()
        {
            FFWindow.Instance.OpenSystemFeature(SystemFeature.NewWindow, new object[] { "http://www.vendor.example/privacypolicy" });
        }

        public async void CloudAccountView_Sync()
        {
            ShowProgressDialog("Please wait...");
            // A manual sync shows the same progress dialog as login and hides it once the sync
            // task completes.
            await syncCloudService.SyncUserDataAsync();
            HideProgressDialog();
        }

        public void CloudAccountView_LogOut()
        {
            // Clearing the credentials as well as the flag means the next Loaded sends an empty
            // email and password.
            userSettingsRepository.IsLoggedIn = false;
            userSettingsRepository.Email = string.Empty;
            userSettingsRepository.Password = string.Empty;
            ShowMessage("FastFAR", Constants.LogoutSuccessfull, "Close");
            ViewUpdater?.Invoke();
        }

        public void CloudAccountView_AutoSyncChanged()
        {
            // Flips the stored flag instead of taking a value from the page, so each call must
            // match exactly one change on the page.
            userSettingsRepository.IsAutoSync = !userSettingsRepository.IsAutoSync;
        }

        public void CloudAccountView_Close()
        {
            Close();
        }
    }
}
