/*
 * Runs an import from a custom URI behind a progress view whose cancel action stops it, then
 * reloads music groups, closes the view and shows a top toast if the import failed. Cancellation
 * and known issues produce no toast.
 */
using Acr.UserDialogs;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.API.Service;
using AlviRel.Data.Import;
using AlviRel.Helpers;
using AlviRel.Model;
using AlviRel.View.Basic;
using Xamarin.Forms;

namespace AlviRel.Services
{
    public class CustomImportService
    {
        public static async Task ImportUri(Uri uri)
        {
            DownloadListService listService = DownloadListService.Instance;
            WowShopImportView progressView = await WowShopImportView.Show(API.UserEmail, null);
            string subTitle = "Import".Translate();
            bool error = false;
            string errorMessage = null;

            // The view's cancel action and the general catch block both cancel this token source.
            CancellationTokenSource cts = new CancellationTokenSource();

            try
            {
                progressView.Subtitle = subTitle;
                progressView.CancelAction = () => cts.Cancel();
                await MusicMixImporter.ImportFromCustomUrl(uri,
                    progressView.ProgressHandler, cts.Token, (name) => progressView.CurrentProductTitle = name).ConfigureAwait(false);
            }
            catch (WebException ex)
            {
                // A cancelled request is not an error; any other status shows the generic download
                // message, because errorMessage stays null.
                error = ex.Status != WebExceptionStatus.RequestCanceled;
            }
            catch (WowException ex)
            {
                // Known issues are passed to the handler and leave error false, so no toast is
                // shown.
                ExceptionHandler.HandleKnownIssue(ex);
            }
            catch (Exception ex)
            {
                // An exception after cancellation is taken as a result of cancelling and is not
                // reported.
                if (!cts.IsCancellationRequested)
                {
                    error = true;
                    errorMessage = ex.Message;
                    cts.Cancel();
                }
            }
            finally
            {
                // Groups are reloaded even after a failure or cancel, so items already imported
                // appear.
                await MusicManager.Instance.ReloadGroups().ConfigureAwait(false);

                if (progressView.NavigationPage != null)
                    await progressView.DismissAsync();
            }

            if (error)
            {
                ToastConfig toast =
                    new ToastConfig(errorMessage != null ? errorMessage.Translate() : "DownloadErrorMessage".Translate());
                toast.BackgroundColor = Color.FromHex("#77000000");
                toast.MessageTextColor = Color.White;
                toast.Position = ToastPosition.Top;
                UserDialogs.Instance.Toast(toast);
            }
        }
    }
}
