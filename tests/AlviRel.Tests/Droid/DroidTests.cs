// The Android head's jobs through WowApplication and MainActivity, driven as stubs/AndroidHost drives
// them (the system's Instrumentation calls), on the Android stand-in: the start with its storage
// folder, wow-download links, back, the media controls, sleep and resume, orientation and font scale.
// The app's internal storage is the tests' Library folder; external storage a folder of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.API.Service;
using AlviRel.Droid;
using AlviRel.Helpers;
using AlviRel.Model.WMMediaPlayer;
using AlviRel.View;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Media.Session;
using Android.Views;
using FormsPlatform;
using Xunit;
using static AlviRel.Tests.Screens.Screen;
using Application = Xamarin.Forms.Application;

namespace AlviRel.Tests.Droid
{
    public class DroidTests : IDisposable
    {
        const string Link = "wow-download://files.example/downloads/spin-class.mix";
        static readonly Instrumentation System = new Instrumentation();
        static readonly Lazy<WowApplication> Process = new Lazy<WowApplication>(() =>
        {
            var process = new WowApplication();
            process.OnCreate();
            return process;
        });

        static readonly string External = Path.Combine(TestSetup.Root, "sdcard");
        readonly string documents = FileSystemLocations.DocumentsDirectory;

        public DroidTests()
        {
            Android.Content.Context.DataDirectory = FileSystemLocations.LibraryDirectory;
            Android.Content.Context.ExternalStorageDirectory = External;
            var preferences = Path.Combine(FileSystemLocations.LibraryDirectory, "shared_prefs");
            if (Directory.Exists(preferences))
                Directory.Delete(preferences, true);
        }

        public void Dispose()
        {
            FileSystemLocations.DocumentsDirectory = documents;
            Display.Screen.SetTo(new Android.Util.DisplayMetrics { WidthPixels = 1080, HeightPixels = 2340, Density = 2.75f, ScaledDensity = 2.75f });
        }

        static MainPage Page => (MainPage)Application.Current.MainPage;

        static void Run(Func<Task> test) => Platform.Run(async () =>
        {
            Shop.Start();
            _ = Process.Value;
            await test();
        });

        // A launch: the activity made with its intent and created (the App is made and loaded).
        static MainActivity Launch(string link = null)
        {
            AppHost.Settle();
            var activity = new MainActivity { Intent = link == null ? new Intent(Intent.ActionMain) : new Intent(Intent.ActionView, Android.Net.Uri.Parse(link)) };
            System.CallActivityOnCreate(activity, null);
            return activity;
        }

        // Started and resumed as a new user's app (no properties, logged out, the licence status from them).
        static async Task Start(MainActivity activity)
        {
            Application.Current.Properties.Clear();
            LoginService.Instance.Logout();
            await (Task)typeof(PurchaseService).GetMethod("UpdateStatusAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(PurchaseService.Instance, null);
            System.CallActivityOnStart(activity);
            System.CallActivityOnResume(activity);
        }

        [Fact]
        public void Start_TakesTheExternalFilesFolder_StartsTheApp_AndShowsTheTrialScreen() => Run(async () =>
        {
            var activity = Launch();
            await Start(activity);
            await Until(() => Page.Container.CurrentView is TrialView);
            var folder = activity.GetExternalFilesDir(null).AbsolutePath;
            Assert.Equal(folder, FileSystemLocations.DocumentsDirectory);
            Assert.True(Directory.Exists(Path.Combine(folder, "Music")));
            Assert.True(((App)Application.Current).IsInForeground);
        });

        // The folder kept from an earlier start is reused if it can be written, else the external files
        // folder, else internal storage; a fallback is kept for the next start.
        [Theory]
        [InlineData("custom", true, "custom")]
        [InlineData("blocked", true, "external")]
        [InlineData(null, false, "internal")]
        public void Start_StorageFolder_SavedElseExternalElseInternal(string saved, bool hasExternal, string expected) => Run(() =>
        {
            File.WriteAllText(Path.Combine(TestSetup.Root, "a file"), "");
            var folders = new Dictionary<string, string>
            {
                ["custom"] = Path.Combine(TestSetup.Root, "Custom storage"),
                ["blocked"] = Path.Combine(TestSetup.Root, "a file", "storage"), // cannot be made
                ["external"] = Path.Combine(External, "Android", "data", "alvirel.droid", "files"),
                ["internal"] = FileSystemLocations.LibraryDirectory,
            };
            if (!hasExternal)
                Android.Content.Context.ExternalStorageDirectory = null;
            if (saved != null)
                new MainActivity().GetPreferences(FileCreationMode.Private).Edit().PutString("Android_Default_ExternalMemory", folders[saved]).Commit();

            Launch();
            Assert.Equal(folders[expected], FileSystemLocations.DocumentsDirectory);
            Assert.Equal(folders[expected], new MainActivity().GetPreferences(FileCreationMode.Private).GetString("Android_Default_ExternalMemory", null));
            return Task.CompletedTask;
        });

        // The second link comes while a screen is still moving (the screens' lock held for as long as an
        // import takes): its import dialog closes all the same once the screens are still.
        [Fact]
        public void WowDownloadLink_AtLaunchAndInANewIntent_ShowsTheRootAndImportsTheMix() => Run(async () =>
        {
            async Task Imported()
            {
                await Until(() => Page.Container.CurrentView is RootView && !Page.HasModalView && Page.Container.UiSemaphore.CurrentCount == 1
                    && MusicManager.Instance.MusicMixWithIdentifier("2001") != null);
                await MusicManager.Instance.DeleteMusicMix(MusicManager.Instance.MusicMixWithIdentifier("2001"));
            }
            if (MusicManager.Instance.MusicMixWithIdentifier("2001") is var mix && mix != null)
                await MusicManager.Instance.DeleteMusicMix(mix);

            var activity = Launch(Link);
            await Start(activity);
            await Imported();
            await Page.Container.UiSemaphore.WaitAsync();
            System.CallActivityOnNewIntent(activity, new Intent(Intent.ActionView, Android.Net.Uri.Parse(Link)));
            await Task.Delay(1000);
            Page.Container.UiSemaphore.Release();
            await Imported();
        });

        [Fact]
        public void Back_GoesBackInTheApp_AndEndsTheActivityOnlyAtItsFirstScreen() => Run(async () =>
        {
            var activity = Launch();
            await Start(activity);
            await Until(() => Page.Container.CurrentView is TrialView);
            AlviRel.Services.NavigationService.Instance.WowLogin();
            await Until(() => Page.Container.CurrentView is WowLoginView);
            activity.OnBackPressed();
            await Until(() => Page.Container.CurrentView is TrialView);
            Assert.False(activity.IsFinishing);
            activity.OnBackPressed();
            Assert.True(activity.IsFinishing);
        });

        sealed class OtherApp : AudioManager.IOnAudioFocusChangeListener
        {
            public void OnAudioFocusChange(AudioFocus focusChange) { }
        }

        [Fact]
        public void MediaControls_FromTheSessionAndTheNotification_DriveThePlayer() => Run(async () =>
        {
            await Start(Launch());
            var player = WMMediaPlayer.Instance;
            var notifications = WowApplication.MyNotificationManager.Notifications;
            Notification Shown() => notifications.GetValueOrDefault(WowApplication.NotificationId);
            bool ServiceRuns() => Service.Running.OfType<PlayerService>().Any(x => x.ForegroundNotification != null);
            void Tap(string action) => Shown().Actions.Single(x => x.Title == action).ActionIntent.Send();
            async Task Plays(string title, bool playing)
            {
                await Until(() => Shown()?.ContentTitle == title && player.IsPlaying == playing && ServiceRuns() == playing
                    && Shown().Actions[1].Title == (playing ? "Pause" : "Play"));
                Assert.Equal(playing ? PlaybackStateCode.Playing : PlaybackStateCode.Paused, WowApplication.MySession.PlaybackState.State);
            }
            player.RemoveAllItems();
            player.CollectionName = "Spin Class";
            foreach (var (title, seconds) in new[] { ("One", 5), ("Two", 3), ("Three", 5) })
                player.AddItem(new WMMediaItem(new Uri(Path.Combine(AppContext.BaseDirectory, "Data", $"tone{seconds}s.mp3"))) { DisplayName = title, Identifier = title, ShouldCalculateMissingBPM = false });
            try
            {
                WowApplication.MediaCallbacks.OnPlay();
                await Plays("One", true);
                Assert.True(WowApplication.MySession.Active);
                Assert.Equal("Spin Class", WowApplication.MySession.Metadata.GetString(MediaMetadata.MetadataKeyAlbum));
                Tap("Pause");
                await Plays("One", false);
                Tap("Fwd");
                await Plays("Two", true);
                WowApplication.MediaCallbacks.OnSkipToNext();
                await Plays("Three", true);
                Tap("Bwd");
                await Plays("Two", true);
                WowApplication.MediaCallbacks.OnSkipToPrevious();
                await Plays("One", true);
                WowApplication.MediaCallbacks.OnSkipToPrevious(); // nothing before the first
                WowApplication.MediaCallbacks.OnPause();
                await Plays("One", false);
                Tap("Play");
                await Plays("One", true);

                // Another app takes the audio focus for good: the player pauses.
                var audio = (AudioManager)Process.Value.GetSystemService(Android.Content.Context.AudioService);
                audio.RequestAudioFocus(new OtherApp(), Android.Media.Stream.Music, AudioFocus.Gain);
                await Plays("One", false);
            }
            finally
            {
                player.RemoveAllItems();
            }
        });

        // Screens of at least 600 x 1000 dp (either way round) may rotate, smaller ones stay in
        // portrait; the font scale is held at 1.025, also after a configuration change.
        [Theory]
        [InlineData(1080, 2340, 2.75f, ScreenOrientation.Portrait)] // a phone: 393 x 851 dp
        [InlineData(1600, 2560, 2f, ScreenOrientation.FullUser)] // a tablet upright: 800 x 1280 dp
        [InlineData(2560, 1600, 2f, ScreenOrientation.FullUser)] // the tablet held across
        public void OrientationAndFontScale_FollowTheScreenSize(int width, int height, float density, ScreenOrientation expected) => Run(() =>
        {
            Display.Screen.SetTo(new Android.Util.DisplayMetrics { WidthPixels = width, HeightPixels = height, Density = density, ScaledDensity = density });
            var activity = Launch();
            Assert.Equal(expected, activity.RequestedOrientation);
            Assert.Equal((1.025f, 1.025f * density), (activity.Resources.Configuration.FontScale, activity.Resources.DisplayMetrics.ScaledDensity));
            activity.Resources.Configuration.FontScale = 1.3f; // the system's font size arrives with a rotation
            activity.OnConfigurationChanged(activity.Resources.Configuration);
            Assert.Equal(1.025f, activity.Resources.Configuration.FontScale);
            return Task.CompletedTask;
        });
    }
}
