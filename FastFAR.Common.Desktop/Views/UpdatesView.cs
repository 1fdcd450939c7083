/*
 * Drives the updates dialog. On load it asks UpdateService whether updates exist and shows either
 * a yes/no prompt or an up-to-date notice. Choosing yes starts UpdateAsync with SetStatus as the
 * progress callback and a fresh cancellation token that the cancel handler can trigger; choosing
 * no closes the view. Progress messages are pushed to the page through a named method call, and a
 * final status replaces them with an OK dialog whose callback closes the view.
 */
using CommonLibrary;
using DSWebAppFramework.Common;

using FastFAR.Common.Desktop.Helpers;
using FastFAR.Core;
using FastFAR.Core.Repositories;
using FastFAR.Core.Services.Update;
using FastFAR.Core.Utility;

using System;
using System.Threading;

namespace FastFAR.Common.Desktop.Views
{
    public class UpdatesView : DSView
    {
        private UpdateService updateService;
        private CancellationTokenSource cancellationTokenSource;
        
        public UpdatesView(IDSWindowController wc)
            : base(wc)
        {
            // Resolved from the container, so ApplicationHelper.StartUp must have registered
            // UpdateService before this view is constructed.
            updateService = TinyIoC.TinyIoCContainer.Current.Resolve<UpdateService>();
        }

        /// <summary>
        /// Because this method is async void, exceptions from IsUpdatesAvailable cannot be observed
        /// by the caller.
        /// </summary>
        public async void UpdatesView_Loaded()
        {
            if (await updateService.IsUpdatesAvailable())
            {
                base.ShowConfirmationDialog(
                    "Updates to FastFar are available.",
                    "Do you want to download and install these updates now?",
                    UpdatesView_UpdatesAvailableCallback,
                    "Yes", "No");
            }
            else
            {
                base.ShowConfirmationDialog(
                    "Updates",
                    "Good news!  Your FastFAR data is up to date!<br/><br/>There are no changes to the data available since your last update.",
                    UpdatesView_OKCallback,
                    "OK");
            }                              
        }

        /// <summary>
        /// variant is ignored; the single OK button always closes the view.
        /// </summary>
        public void UpdatesView_OKCallback(int variant)
        {
            base.Close();
        }

        public async void UpdatesView_UpdatesAvailableCallback(int variant)
        {
            // variant follows the button order passed to ShowConfirmationDialog ("Yes", "No"); any
            // other value does nothing.
            switch (variant)
            {
                case 0: //yes
                    cancellationTokenSource = new CancellationTokenSource();
                    // The view stays open while the update runs, until SetStatus shows a final
                    // dialog or the user cancels.
                    await updateService.UpdateAsync(SetStatus, cancellationTokenSource.Token);
                    break;

                case 1: //no
                    base.Close();
                    break;
            }
        }

        /// <summary>
        /// Set the status message during an update.
        /// </summary>
        /// <param name="status">The update status.</param>
        /// <param name="message">The message to be displayed.</param>
        private void SetStatus(UpdateStatus status, string message, int progressValue)
        {
            // Working messages go to the page method updatesView_SetStatus, and progressValue is
            // not forwarded. Failed and Completed both end in an OK dialog that closes the view.
            // Any other status is ignored.
            switch (status)
            {
                //during the update we just keep reporting a progressing status
                case UpdateStatus.Working:
                    DSCallConfig.SetMethod("updatesView_SetStatus")
                        .AddParam("message", message)
                        .Run(this);
                    break;

                //final status
                case UpdateStatus.Failed:
                case UpdateStatus.Completed:
                    base.ShowConfirmationDialog(
                        "Updates",
                        message,
                        UpdatesView_OKCallback,
                        "OK");
                    break;
            }
        }

        public void UpdatesView_CancelUpdate()
        {
            // cancellationTokenSource is only set once the user chooses "Yes", so cancelling before
            // that throws NullReferenceException.
            cancellationTokenSource.Cancel(true);
            // Closes right after requesting cancellation, without waiting for UpdateAsync to
            // finish.
            base.Close();
        }

        public void UpdatesView_Close()
        {
            base.Close();
        }

    }
}
