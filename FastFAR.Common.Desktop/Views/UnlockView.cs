/*
 * Drives the unlock page. Entered codes are relocking keywords, valid codes or rejected input. The
 * purchase and helpdesk links open in the system browser, and an optional ViewUpdater callback
 * runs on close.
 */
using DSWebAppFramework.Common;
using DSWebAppFramework.Win;
using FastFAR.Core.Unlock;
using FastFAR.Core.Utility;
using TinyIoC;

namespace FastFAR.Common.Desktop.Views
{
    public class UnlockView : DSView
    {
        private IUnlockService unlockService;

        /// <summary>
        /// Optional callback set by the opener. It runs just before the view closes.
        /// </summary>
        public System.Action ViewUpdater;

        public UnlockView(IDSWindowController wc)
            : base(wc)
        {
            unlockService = TinyIoCContainer.Current.Resolve<IUnlockService>();
        }

        public void UnlockView_Loaded()
        {
            DSCallConfig.SetMethod("unlockView_Initialize")
                .Run(this);
        }

        public void UnlockView_ProcessConfetti(string confetti)
        {
            // The two keywords relock the app without any validation. Only codes the service
            // accepts are processed, and the page is notified of success. Everything else gets the
            // invalid-code alert.
            if (confetti == "LOCK" || confetti == "RELOCK")
            {
                this.unlockService.Relock();
                this.ShowMessage("FastFAR", "Relock of app SUCCESSFUL", "Close");
            }
            else if (this.unlockService.IsValidConfetti(confetti))
            {
                this.unlockService.ProcessConfetti(confetti);
                DSCallConfig.SetMethod("unlockView_UnlockSuccessed").Run(this);
            }
            else
            {
                this.ShowMessage("FastFAR", Constants.NotValidConfettiAlert, "Close");
            }
        }

        public void UnlockView_BuyNow()
        {
            FFWindow.Instance.OpenSystemFeature(SystemFeature.Url, Constants.BuyNowUrl);
        }

        public void UnlockView_OpenHelpdesk()
        {
            FFWindow.Instance.OpenSystemFeature(SystemFeature.Url, Constants.HelpdeskUrl);
        }

        /// <summary>
        /// The updater runs before Close, so the opener can refresh while this view still exists.
        /// When it is unset, the view just closes.
        /// </summary>
        public void UnlockView_Close()
        {
            this.ViewUpdater?.Invoke();

            this.Close();
        }
    }
}
