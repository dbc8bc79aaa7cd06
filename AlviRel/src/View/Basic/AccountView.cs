/*
 * Builds and drives a modal account sheet that shows the user's email, the app version and
 * optional sections for an app update, push notification setup and a German-only subscription
 * area. The constructor decides which sections are visible from the App's update URI, the push
 * service, the UI culture and the PurchaseService subscription status. Each button handler posts
 * its work to the main thread, first awaits Dismiss so the sheet is closed, and only then
 * navigates, opens an external target, shows a dialog or logs out through the shared service
 * singletons.
 */
using System;
using System.Threading.Tasks;
using AlviRel.Helpers;
using AlviRel.Model.WMMediaPlayer;
using AlviRel.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlviRel.Services.Interface;
using AlviRel.Data.API.Service;
using System.Globalization;
using Xamarin.Essentials;
using Plugin.FirebasePushNotification;
using CalneZa.View;

namespace AlviRel.View.Basic
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountView : DSNavigationView
    {
        public AccountView()
        {
            InitializeComponent();

            this.TitleLabel.Text = API.UserEmail;

            this.VersionLabel.Text = "Version " + AppInfo.VersionString;

            // The update button and its separator line share one visibility, true only when the
            // App holds a non-null update URI.
            this.UpdateButton.IsVisible = this.UpdateLine.IsVisible = (Application.Current as App).NewVersionUriString != null;

            this.UpdateButton.Text = "NewVersionDownload".Translate().ToUpperInvariant();

            #region Push Info

            // If DependencyService has no IPushInfoService registered, Get returns null and the
            // call throws. The empty catch swallows that, and the push layout then keeps its XAML
            // visibility.
            try
            {
                var pushInfoService = DependencyService.Get<IPushInfoService>();

                // The push prompt is shown only when notifications are disabled, inviting the user
                // to turn them on.
                this.PushLayout.IsVisible = this.PushLine.IsVisible = !pushInfoService.GetPushNotificationsEnabled();
            }
            catch { }

            #endregion

            #region Abo Info

            // A null language name makes the expression null, and ?? false treats that as not
            // German. Any German culture, such as de-AT, yields "de" and shows the section.
            if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName?.ToLower().Equals("de") ?? false)
            {
                this.AboLine.IsVisible = true;
                // The start layout and the active label use opposite tests of the same flag, so a
                // subscriber sees the active label and a non-subscriber sees the start button.
                this.AboLayout.IsVisible = !PurchaseService.Instance.Status.HasFlag(SubscriptionStatus.Subscribed);
                this.AboStartButton.Text = "AboStartButton".Translate().ToUpperInvariant();
                this.AboActiveLabel.IsVisible = PurchaseService.Instance.Status.HasFlag(SubscriptionStatus.Subscribed);

                if (PurchaseService.Instance.Status.HasFlag(SubscriptionStatus.Subscribed))
                {
                    var timestamp = PurchaseService.Instance.GetTimestamp("SubscriptionTimestamp");
                    // With no stored timestamp, the active label keeps whatever text the XAML gave
                    // it.
                    if (timestamp != null)
                    {
                        var date = timestamp.ToDateTime();
                        this.AboActiveLabel.Text = "AboActiveUntil".Translate().ToUpperInvariant() + " " + date.ToShortDateString();
                    }
                }
            }
            else
            {
                this.AboLine.IsVisible = false;
                this.AboLayout.IsVisible = false;
                this.AboActiveLabel.IsVisible = false;
            }
            #endregion
        }

        private void ImportButton_Clicked(object sender, EventArgs e)
        {
            // Dismiss is awaited before navigating, so the modal is removed before the download
            // screen is pushed.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await this.Dismiss();
                NavigationService.Instance.WowDownload(true);
            });
        }

        private void LogoutButton_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Player items and collection info are cleared before the sheet closes. Then the
                // login and subscription are reset, navigation returns to root, and the logout
                // dialog appears last over the root page.
                WMMediaPlayer.Instance.RemoveAllItems();
                WMMediaPlayer.Instance.ClearCollectionInfo();

                await this.Dismiss();

                LoginService.Instance.Logout();
                PurchaseService.Instance.ClearSubscription();
                NavigationService.Instance.Root();

                await DialogService.Instance.ShowLogoutDialogAsync();
            });
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await this.Dismiss();
            });
        }

        private void UpdateButton_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await this.Dismiss();

                // The URI is read again at click time instead of relying on the value seen in the
                // constructor.
                if ((Application.Current as App).NewVersionUriString != null)
                {
                    await Launcher.OpenAsync((Application.Current as App).NewVersionUriString);
                }
            });
        }

        private void MailSupportButton_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await this.Dismiss();

                await Launcher.OpenAsync($"mailto:info@vendor.example");
            });
        }

        private void AboButton_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await this.Dismiss();

                await Launcher.OpenAsync($"https://vendor.example/account/abo");
            });
        }

        private void AboInfoButton_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await this.Dismiss();

                // The font resources are stored as OnPlatform<string>, and the cast to string
                // picks the value for the current platform.
                await WowDialog.ShowActionsAlertAsync(null, "SubscriptionInfoMessage".Translate(), new string[] { "OK".Translate() },
                    (string)(OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (string)(OnPlatform<string>)Application.Current.Resources["BookFont"]);
            });
        }

        private void PushButton_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await this.Dismiss();

                // Opens the system settings page for this app, where the user can enable
                // notifications.
                AppInfo.ShowSettingsUI();
            });
        }

        private void PushInfoButton_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await this.Dismiss();

                await WowDialog.ShowActionsAlertAsync(null, "ActivatePushMessage".Translate(), new string[] { "OK".Translate() },
                    (string)(OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (string)(OnPlatform<string>)Application.Current.Resources["BookFont"]);
            });
        }

        public async Task Dismiss()
        {
            // When NavigationPage is null, a completed task is awaited, so callers continue
            // without anything being dismissed.
            await (this.NavigationPage?.DismissModalView(this, true) ?? Task.CompletedTask);
        }
    }
}
