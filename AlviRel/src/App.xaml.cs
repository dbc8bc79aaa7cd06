/*
 * Runs the app's lifecycle: the constructor sets colours, fonts, certificate checking and one
 * shared navigation page for the helper views, and OnStart then builds the legacy folders before
 * any store or manager reads them. OnStart next picks the trial or main screen and, on the main
 * path only, migrates mixes. Background work then refreshes downloads, shows the startup notice,
 * checks for a newer version and shows push popups. OnSleep and OnResume stop and restart
 * monitoring and crash tracing around the shared IsInForeground flag, which also decides whether a
 * push message gets a popup.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using CalneZa.View;
using Newtonsoft.Json;
using AlviRel.Services;
using AlviRel.View.Basic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using AlviRel.Helpers;
using AlviRel.Data.MusicLibrary;
using AlviRel.Data.API.Service;
using Plugin.FirebasePushNotification;
using CalneZa.Model;
using AlviRel.Model.Legacy.Mixes;
using AlviRel.Model.Legacy.Playlists;
using AlviRel.Data.API;

namespace AlviRel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// The four legacy paths are null until OnStart fills them, so any code that reads them,
        /// OnResume included, depends on OnStart having run.
        /// </summary>
        public string LegacyPlaylistsDirectoryPath { get; set; }
        public string LegacyWowMixesDirectoryPath { get; set; }
        public string LegacyCacheDirectoryPath { get; set; }
        public string LegacyDatabaseDirectoryPath { get; set; }
        public bool IsOnWifi { get; set; }
        /// <summary>
        /// CheckNewVersion sets this to the platform's download link, and nothing here clears it,
        /// so once set it stays set for later checks.
        /// </summary>
        public string NewVersionUriString { get; set; }
        /// <summary>
        /// Raised with null event args, and only after the new-version dialog call has finished.
        /// </summary>
        public event EventHandler NewVersionDetected;
        /// <summary>
        /// Set true in OnStart and OnResume and false in OnSleep; push messages that arrive while
        /// it is false get no popup.
        /// </summary>
        public bool IsInForeground { get; set; }


        public App()
        {
            Device.SetFlags(new[] {
                 "Shapes_Experimental"
            });
            // Records this launch's version for Xamarin.Essentials version history.
            VersionTracking.Track();
            InitializeComponent();
            DSColorScheme.DefaultDarkBackgroundColor = Color.FromRgb(10, 60, 130);
            DSColorScheme.DefaultLightBackgroundColor = Color.FromHex("#265ed9");
            DSColorScheme.DefaultForegroundColor = Color.White;
            DSColorScheme.DefaultButtonTextColor = Color.White;

            ServicePointManager.ServerCertificateValidationCallback += ServicePointManager_ServerCertificateValidationCallback;
            // A single MainPage instance serves both as the root page and as the default host for
            // progress, loading and alert views, so those overlays all appear on the same
            // navigation stack.
            var mainPage = new MainPage();
            MainPage = mainPage;
            DSProgressView.DefaultNavigationPage = mainPage;
            DSLoadingView.DefaultNavigationPage = mainPage;
            DSAlertView.DefaultNavigationPage = mainPage;

            // The cast through OnPlatform<string> resolves the BookFont resource to the current
            // platform's font string.
            DSLoadingView.DefaultFontFamily = (string)(OnPlatform<string>)Resources["BookFont"];
            DSAlertView.DefaultFontFamily = (string)(OnPlatform<string>)Resources["BookFont"];
            DSProgressView.DefaultFontFamily = (string)(OnPlatform<string>)Resources["BookFont"];

        }

        public void ImportUri(Uri uri)
        {
            // Posts the import to the main thread without awaiting it, so the caller returns at
            // once and any failure is left to TaskUtilities.
            TaskUtilities.FireAndForgetAsync(Device.InvokeOnMainThreadAsync(async () =>
            {
                await CustomImportService.ImportUri(uri);
            }));
        }

        protected override void OnStart()
        {
            // Each folder is created if absent before the metadata store, mix manager and playlist
            // manager below load from it.
            this.LegacyPlaylistsDirectoryPath = Path.Combine(AlviRel.Helpers.FileSystemLocations.DocumentsDirectory, "Playlists");
            if (!Directory.Exists(this.LegacyPlaylistsDirectoryPath))
            {
                Directory.CreateDirectory(this.LegacyPlaylistsDirectoryPath);
            }

            this.LegacyWowMixesDirectoryPath = Path.Combine(AlviRel.Helpers.FileSystemLocations.DocumentsDirectory, "WOWMusicMixes");
            if (!Directory.Exists(this.LegacyWowMixesDirectoryPath))
            {
                Directory.CreateDirectory(this.LegacyWowMixesDirectoryPath);
            }

            this.LegacyCacheDirectoryPath = Path.Combine(AlviRel.Helpers.FileSystemLocations.LibraryDirectory, "Caches");
            if (!Directory.Exists(this.LegacyCacheDirectoryPath))
            {
                Directory.CreateDirectory(this.LegacyCacheDirectoryPath);
            }

            this.LegacyDatabaseDirectoryPath = AlviRel.Helpers.FileSystemLocations.LibraryDirectory;
            if (!Directory.Exists(this.LegacyDatabaseDirectoryPath))
            {
                Directory.CreateDirectory(this.LegacyDatabaseDirectoryPath);
            }

            // The metadata store lives under Library/Caches, not Documents.
            AlviRel.Model.Metadata.MetadataStore.Instance = new AlviRel.Model.Metadata.MetadataStore(LegacyCacheDirectoryPath);

            LegacyMixManager.Instance.LoadMixes(LegacyWowMixesDirectoryPath);
            LegacyPlaylistManager.Instance.LoadPlaylists(LegacyPlaylistsDirectoryPath);

            IsInForeground = true;
            AlviRel.Services.BPMProviderService.Instance.DatabaseDirectoryPath = LegacyDatabaseDirectoryPath;
            // Blocks OnStart until the music groups are reloaded, so the screen chosen below
            // starts with groups already loaded.
            AlviRel.Data.MusicManager.Instance.ReloadGroups().Wait();
            AlviRel.Model.WMMediaPlayer.WMMediaPlayer.Instance.StorageAdapter = new AlviRel.Model.WMMediaPlayer.LegacyMediaPlayerAdapter();
            AlviRel.Services.MonitorService.Instance.Start();

            if (Device.RuntimePlatform == Device.iOS)
            {
                TaskUtilities.FireAndForgetAsync(DialogService.Instance.ShowWelcomeScreen());
            }

            // Trial-eligible users see only the trial screen and skip both migration paths below.
            if (PurchaseService.Instance.Status.HasFlag(SubscriptionStatus.TrialEligible))
            {
                NavigationService.Instance.Trial();
            }
            else
            {
                NavigationService.Instance.Root();
                // Either a full migration runs or, when migration is not possible, lost mixes are
                // reassigned; the two never both run here.
                if (MigrationService.CanMigrate())
                {
                    TaskUtilities.FireAndForgetAsync(AlviRel.Services.MigrationService.MigrateAsync());
                }
                else
                {
                    TaskUtilities.FireAndForgetAsync(AlviRel.Services.MigrationService.ReassignLostMixesIfNecessary());
                }
            }
            // Background sequence: the startup notice is posted to the main thread first, then the
            // download list is refreshed. Migrated mixes get new ids only when the list loaded
            // (Downloads not null). After a 3 second wait, the version check and push popup are
            // posted.
            Task.Run(async () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    TaskUtilities.FireAndForgetAsync(CheckStartupMessage());
                });
                await DownloadListService.Instance.Update();
                if (DownloadListService.Instance.Downloads != null && await AlviRel.Services.MigrationService.MigratedMixesNeedIdUpdate())
                {
                    await AlviRel.Services.MigrationService.UpdateMigratedMixes();
                }
                await Task.Delay(3000);
                Device.BeginInvokeOnMainThread(() =>
                {
                    TaskUtilities.FireAndForgetAsync(CheckNewVersion());
                });
                Device.BeginInvokeOnMainThread(() =>
                {
                    TaskUtilities.FireAndForgetAsync(AlviRel.Services.DialogService.Instance.ShowPushPopupIfNecessaryAsync());
                });
            });

            // Subscribed at the end of OnStart, so pushes received before this point are not
            // handled by this method.
            AlviRel.Data.API.Service.PushService.Instance.PushNotificationReceivedEvent += PushNotificationReceivedEvent;

        }

        /// <summary>
        /// Ignores the push payload itself and only asks the dialog service whether a popup is due,
        /// and only while in the foreground.
        /// </summary>
        private void PushNotificationReceivedEvent(object sender, FirebasePushNotificationDataEventArgs e)
        {
            if (IsInForeground)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await AlviRel.Services.DialogService.Instance.ShowPushPopupIfNecessaryAsync();
                });
            }
        }

        /// <summary>
        /// Mirrors OnResume: the foreground flag is cleared, and monitoring, crash tracing and
        /// exception handling are stopped.
        /// </summary>
        protected override void OnSleep()
        {
            IsInForeground = false;
            AlviRel.Services.MonitorService.Instance.Stop();
            CrashTracer.SharedInstance.Stop();
            ExceptionHandler.Stop();
        }

        protected override void OnResume()
        {
            IsInForeground = true;
            AlviRel.Services.MonitorService.Instance.Start();
            ExceptionHandler.Start();
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The crash tracer is restarted under Caches/CrashTracer, and stored reports are
                // checked once it has started.
                CrashTracer.SharedInstance.Start(Path.Combine(LegacyCacheDirectoryPath, "CrashTracer"));
                await CrashTracer.SharedInstance.CheckCrashReports();
            });

            // Repeats OnStart's download refresh and migrated-mix id update each time the app
            // returns to the foreground.
            Task.Run(async () =>
            {
                await DownloadListService.Instance.Update();
                if (DownloadListService.Instance.Downloads != null && await AlviRel.Services.MigrationService.MigratedMixesNeedIdUpdate())
                {
                    await AlviRel.Services.MigrationService.UpdateMigratedMixes();
                }
            });
            MusicLibraryManager.Instance.Reload();
            Device.BeginInvokeOnMainThread(() =>
            {
                TaskUtilities.FireAndForgetAsync(AlviRel.Services.DialogService.Instance.ShowPushPopupIfNecessaryAsync());
            });
        }

        private bool ServicePointManager_ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a server certificate only when there are no policy errors; any error is
            // logged with the certificate subject and the connection is refused.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }
            Console.WriteLine("X509Certificate [{0}] Policy Error: '{1}'",
                certificate.Subject,
                certificate.ToString());
            return false;
        }

        /// <summary>
        /// Returns true when a modal is shown or the container can go back, even in the case where
        /// a modal is shown but the page cannot go back and nothing is popped. It returns false
        /// when MainPage is not a DSNavigationPage or there is nothing to go back from.
        /// </summary>
        public bool GoBack()
        {
            if (MainPage is DSNavigationPage navigationPage)
            {
                if (navigationPage.HasModalView || navigationPage.Container.CanGoBack)
                {
                    if (navigationPage.HasModalView && navigationPage.CanGoBack)
                    {
                        TaskUtilities.FireAndForgetAsync(navigationPage.PopModalView(true));
                    }
                    else if (!navigationPage.HasModalView && navigationPage.Container.CanGoBack)
                    {
                        // The search view is always popped without animation; other views use the
                        // container's back-animation setting.
                        navigationPage.Container.Pop((navigationPage.Container.CurrentView is AlviRel.View.SearchView) ? false : navigationPage.Container.BackAnimationEnabled);
                    }
                    return true;
                }
            }
            return false;
        }


        public bool IsTablet()
        {
            // True when one side is over 1000 and the other over 600 in either orientation:
            // 1024×768 gives true, 800×1280 gives true, 1080×500 gives false.
            return ((MainPage.Width > 1000 && MainPage.Height > 600) || (MainPage.Height > 1000 && MainPage.Width > 600));
        }

        public async Task CheckNewVersion()
        {
            try
            {
                var versionUriString = "https://updates.example/player/version.json";
                using var webClient = new WebClient();
                var response = await webClient.DownloadStringTaskAsync(versionUriString);
                if (response != null)
                {
                    // The anonymous template fixes the expected JSON shape, with ios and droid
                    // objects that each hold a version and a link.
                    var definition = new { ios = new { version = "", link = "" }, droid = new { version = "", link = "" } };
                    var parsedObject = JsonConvert.DeserializeAnonymousType(response, definition);
                    // The check goes ahead only if both platforms list a version, even though only
                    // the running platform's entry is used.
                    if (!string.IsNullOrEmpty(parsedObject.ios?.version) && !string.IsNullOrEmpty(parsedObject.droid?.version))
                    {
                        // A negative comparison of the installed version string against the
                        // published one selects that platform's link.
                        if (Device.RuntimePlatform == Device.Android && AppInfo.VersionString.CompareVersionString(parsedObject.droid?.version) < 0)
                        {
                            NewVersionUriString = parsedObject.droid?.link;
                        }
                        else if (Device.RuntimePlatform == Device.iOS && AppInfo.VersionString.CompareVersionString(parsedObject.ios?.version) < 0)
                        {
                            NewVersionUriString = parsedObject.ios?.link;
                        }
                        if (NewVersionUriString != null)
                        {
                            await DialogService.Instance.ShowNewVersionDialogIfConvenientAsync();
                            NewVersionDetected?.Invoke(this, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Network and parse failures are logged and otherwise ignored, so a failed check
                // never interrupts startup.
                ExceptionHandler.LogException(ex, false);
            }
        }

        public async Task CheckStartupMessage()
        {
            try
            {
                var versionUriString = "https://updates.example/player/startupMessage.json";
                using var webClient = new WebClient();
                var response = await webClient.DownloadStringTaskAsync(versionUriString);
                if (response != null)
                {
                    // The template's access = true is used as the default when the JSON has no
                    // access field.
                    var definition = new { title = "", message = "", access = true };
                    var parsedObject = JsonConvert.DeserializeAnonymousType(response, definition);
                    if (!string.IsNullOrEmpty(parsedObject.title) && !string.IsNullOrEmpty(parsedObject.message))
                    {
                        string[] actions = null;
                        // With access true the notice gets one OK button; with access false
                        // actions stays null and the dialog gets no action buttons.
                        if (parsedObject.access)
                        {
                            actions = new[] { "OK".Translate() };
                        }
                        var result = await WowDialog.ShowActionsAlertAsync(parsedObject.title, parsedObject.message, actions, (string)(OnPlatform<string>)Current.Resources["BookBoldFont"], (string)(OnPlatform<string>)Current.Resources["BookFont"], false, TextAlignment.Center);

                        // When access is false, the process is killed after the dialog call
                        // returns, which closes the app.
                        if (!parsedObject.access)
                        {
                            System.Diagnostics.Process.GetCurrentProcess().Kill();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogException(ex, false);
            }
        }
    }
}
