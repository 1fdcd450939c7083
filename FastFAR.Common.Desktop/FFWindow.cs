/*
 * Builds the program's main window and keeps it reachable process-wide. The constructor configures
 * the framework with the content holder page and runs startup. It then stores itself in a static
 * field used by Instance and ViewManager, sets size, title and icon, and hooks loading and
 * closing. It checks for an update before it returns. Loading turns on sync-on-startup and shows
 * the content view full screen, and closing asks the user to confirm. The update check runs an
 * updater executable from the program's folder and reads its exit code. Accepting an update starts
 * the updater and kills the current process.
 */
using System;
using FastFAR.Common.Desktop;
using DSWebAppFramework.Common;
using System.IO;
using DSWebAppFramework;
using FastFAR.Common.Desktop.Views;
using FastFAR.Win.Properties;
using Res = FastFAR.Win.Properties.Resources;
using TinyIoC;
using FastFAR.Core;
using FastFAR.Core.Services;
using FastFAR.Core.Repositories;
using FastFAR.Common.Desktop.Helpers;
using System.Windows.Forms;
using System.Diagnostics;

namespace FastFAR.Common.Desktop
{
    public class FFWindow : DSWindow
    {
        /// <summary>
        /// Set by the constructor. Until the first window is built, Instance returns null and
        /// reading ViewManager throws.
        /// </summary>
        private static FFWindow ffWindow;

        UserSettingRepository userSettingRepository;

        public static FFWindow Instance
        {
            get { return ffWindow; }
        }

        public static IDSWindowController ViewManager
        {
            get
            {
                return ffWindow.BaseWindow;
            }
        }


        public FFWindow()
        {
            DSAppConfiguration config = new DSAppConfiguration();
            // The content holder page is looked for under Assets in the program's base directory,
            // so that folder must ship beside the executable.
            config.ContentHolderViewPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "dauntless", "ContentHolder.html");
            this.SetupConfiguration(config);
            // Startup runs before ffWindow is assigned, so code it runs still sees the previous
            // Instance, which is null for the first window.
            new ApplicationHelper().StartUp();
            ffWindow = this;
            this.Width = 1400;
            this.Height = 900;
            this.MinimumSize = new System.Drawing.Size(1220, 600);
            this.Title = "FastFAR.example - FAR + AIM + PCG + Aviation Library";
            (this as IDSWindow).Loading += new EventHandler(AppWindow_Loading);
            (this as IDSWindow).Closing += new EventHandler(AppWindow_Closing);
            userSettingRepository = TinyIoCContainer.Current.Resolve<UserSettingRepository>();
            this.Icon = Res.icon;
            // Runs last and synchronously in the constructor. The check can block for up to ten
            // seconds, and if the user accepts, the process is killed before the constructor
            // returns.
            CheckForUpdates();
        }

        private void AppWindow_Loading(object sender, EventArgs e)
        {
            userSettingRepository.SyncOnStartup = true;
            new ContentView(ViewManager).ShowFullscreen();
        }
        private void AppWindow_Closing(object sender, EventArgs e)
        {
            var applicationName = "FastFAR";
            // Close is called only when the user answers Yes.
            if (System.Windows.Forms.MessageBox.Show("Are you sure you want to exit this app?", applicationName, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
            {
                this.Close();
            }
        }

        public void TerminateApplication()
        {
            // Kills the process outright, so the closing handler and its confirmation prompt never
            // run.
            Process.GetCurrentProcess().Kill();
        }

        string WyUpdatePath
        {
            get
            {
                // The updater is looked for next to the running executable, not in the data
                // folders.
                return Path.Combine(new FileInfo(System.Windows.Forms.Application.ExecutablePath).DirectoryName, "wyUpdate.exe");
            }
        }
        void CheckForUpdates()
        {
            try
            {
                // Any exception from checking, prompting or starting the update is swallowed, so a
                // failed check never stops the window from being built.
                if (IsUpdateAvailable())
                {
                    var updateCaption = "Software update";
                    if (System.Windows.Forms.MessageBox.Show("A new version of FastFAR is available. Would you like to download it now?", updateCaption, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        StartUpdate();
                    }
                }
            }
            catch (Exception) { }
        }

        public bool IsUpdateAvailable()
        {
            try
            {
                // Waits at most 10 seconds; a checker still running then is stopped, and reading
                // ExitCode throws or gives its killed code, so no update is reported.
                using (var p = new Process { StartInfo = new ProcessStartInfo(WyUpdatePath, "-quickcheck -justcheck -noerr") })
                {
                    p.Start();
                    if (!p.WaitForExit(10000))
                        p.Kill();
                    int exitCode = p.ExitCode;
                    p.Close();

                    // Only exit code 2 counts as an update being available; every other code,
                    // including one left by Kill, returns false.
                    if (exitCode == 2)
                    {
                        return true;
                    }

                    return false;
                }
            }
            catch
            {
                // Any failure, for example Start throwing because the updater file is absent,
                // reports no update.
                return false;
            }
        }

        public void StartUpdate()
        {
            // The updater is started without arguments, and the process is killed right after,
            // without waiting for it.
            Process.Start(WyUpdatePath);
            TerminateApplication();
        }
    }

}
