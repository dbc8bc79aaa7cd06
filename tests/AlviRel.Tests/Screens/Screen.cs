// Drives the started App as a user would: a start with a defined account and licence status, the
// current screen and its view model, the modal shown on MainPage and its buttons, test mixes and
// songs, and a check that no binding targets a missing member and no fire-and-forget task failed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Acr.UserDialogs;
using AlviRel.Data;
using AlviRel.Data.API.Service;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.Model.WMMediaPlayer;
using AlviRel.ViewModel;
using CalneZa.View;
using FormsPlatform;
using Xamarin.Forms;
using Xunit;
using Ui = AlviRel.Tests.CalneZa.Ui;

namespace AlviRel.Tests.Screens
{
    static class Screen
    {
        public const string Anna = "anna@example.com";

        static readonly List<string> BindingErrors = new List<string>();
        static readonly StringWriter Output = new StringWriter();

        // Bindings to members that do not exist (a two-way binding to a read-only member is reported in
        // the same words, harmlessly, as on a device).
        static Screen() => Xamarin.Forms.Internals.Log.Listeners.Add(new Xamarin.Forms.Internals.DelegateLogListener((category, message) =>
        {
            var found = Regex.Match(message, "^'(.+)' property not found on '(.+)',");
            if (category == "Binding" && typeof(App).Assembly.GetType(found.Groups[2].Value)?.GetProperty(found.Groups[1].Value) == null)
                lock (BindingErrors) BindingErrors.Add(message);
        }));

        public static App Started => (App)Application.Current;
        public static DSNavigationView Current => AppHost.Page?.Container.CurrentView;
        public static T Model<T>() => (T)Current.BindingContext;
        public static NavigationBarViewModel Header => (NavigationBarViewModel)AppHost.Page.HeaderView.BindingContext;
        public static Xamarin.Forms.View Modal => AppHost.Page == null ? null : Ui.Overlay(AppHost.Page).Content;
        public static AlviRel.Services.NavigationService NavigationService => AlviRel.Services.NavigationService.Instance;
        public static WMMediaPlayer MediaPlayer => WMMediaPlayer.Instance;
        public static bool Back() => Started.GoBack();
        public static IEnumerable<Element> Descendants(Element root) => Ui.Descendants(root);
        public static string T(string key) => key.Translate();
        public static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
        public static void Prompt(string text) => UserDialogs.Answers.Enqueue(new PromptResult(true, text));

        // Each test: a new music folder with library access, the App started with no account (the trial
        // screen) or with this user logged in; the push message taken as shown, Downloads and the player
        // empty, then setup. Afterwards no binding errors and no failed fire-and-forget task; the start
        // work of the App (notices, pushes after 3 s) ends, and the screens leave the singletons' events.
        // quiet: the start work of an App before ends first.
        public static void Run(Func<Task> test, string user = null, Func<Task> setup = null, bool quiet = false) => Platform.Run(async () =>
        {
            if (quiet)
                await Task.Delay(4500);
            // Work that the App before left on the main thread still finds an App.
            if (Application.Current is App)
                Application.Current.Properties.Clear();
            else
                Shop.NewApplication();
            // Only this test's App listens to pushes (the Apps of earlier tests stay subscribed otherwise).
            typeof(PushService).GetField(nameof(PushService.PushNotificationReceivedEvent), BindingFlags.NonPublic | BindingFlags.Instance).SetValue(PushService.Instance, null);
            Shop.Start();
            Android.Provider.MediaStore.MusicFolder = Directory.CreateDirectory(Path.Combine(TestSetup.Root, "Music", Guid.NewGuid().ToString())).FullName;
            MediaPlayer.RemoveAllItems();
            LoginService.Instance.Logout();
            if (user != null)
                Assert.True((await LoginService.Instance.Login(user, user == Anna ? "secret1" : "secret2")).IsSuccess);
            Application.Current.Properties["LastPushIdShown"] = 1;
            await MusicManager.Instance.ReloadGroups();
            foreach (var mix in MusicManager.Instance.Downloads.MusicMixes.ToList())
                await MusicManager.Instance.DeleteMusicMix(mix);
            await (setup?.Invoke() ?? Task.CompletedTask);
            await Application.Current.SavePropertiesAsync();
            // PurchaseService.Status follows the properties by the code's own rule.
            await (Task)typeof(PurchaseService).GetMethod("UpdateStatusAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(PurchaseService.Instance, null);
            lock (BindingErrors) BindingErrors.Clear();
            Console.SetOut(Output); // the App only logs the failures of its fire-and-forget tasks
            Output.GetStringBuilder().Clear();
            var started = DateTime.Now;
            AppHost.Start(keepProperties: true);
            try
            {
                await AlviRel.Data.MusicLibrary.MusicLibraryManager.Instance.RequestLibraryAccessAsync();
                // The first screen's own work in the background (the recents) ends before the test
                // changes the catalogue that it reads.
                await Until(() => Current != null && Idle);
                await Task.Delay(500);
                await test();
                await Until(() => Idle);
                // The work the App posts (recents, and notices and pushes 3 s after the start) ends with it.
                await Task.Delay(Math.Max(500, 4500 - (int)(DateTime.Now - started).TotalMilliseconds));
                Assert.DoesNotContain("FireAndForgetAsync:", Output.ToString());
                lock (BindingErrors) Assert.True(BindingErrors.Count == 0, string.Join("\n", BindingErrors.Distinct()));
            }
            catch (Exception e)
            {
                throw new Exception($"on {Current?.GetType().Name}, modal {Modal?.GetType().Name}; the App wrote:\n{Output}", e);
            }
            finally
            {
                // the server's notices and messages, and the installed version, as they came
                foreach (var file in new[] { "push-messages.json", "startupMessage.json", "version.json" })
                    File.Copy(Path.Combine(ShopServer.Server.DefaultDataDirectory, file), Path.Combine(Shop.DataDirectory, file), true);
                Xamarin.Essentials.AppInfo.VersionString = "1.0.0";
                while (Modal != null)
                    await AppHost.Page.PopModalView(false);
                NavigationService.Root();
                await Until(() => Current is AlviRel.View.RootView && Idle);
            }
        }, TimeSpan.FromSeconds(90));

        // A trial that ended yesterday, and no account.
        public static Task ExpiredTrial()
        {
            Application.Current.Properties["TrialTimestamp"] = new SignedTimestamp(DateTimeOffset.Now.AddDays(-1).ToUnixTimeSeconds()).ToString();
            return Task.CompletedTask;
        }

        public static async Task<T> Until<T>(Func<T> value, int seconds = 10) where T : class
        {
            var watch = Stopwatch.StartNew();
            for (T result; ; await Task.Delay(10))
            {
                if ((result = value()) != null)
                    return result;
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException($"not reached in {seconds} s: {typeof(T).Name}; screen {Current}, modal {Modal} {(Modal as DSAlertView)?.Message}");
            }
        }

        public static Task Until(Func<bool> condition, int seconds = 10) => Until(() => condition() ? "" : null, seconds);

        // No screen or modal is on its way in or out (both hold one semaphore meanwhile).
        static bool Idle => AppHost.Page.Container.UiSemaphore.CurrentCount == 1;

        // The screen of type TView, once shown with no modal over it and its navigation finished; or its
        // view model, once it matches.
        public static Task<TView> Shown<TView>() where TView : DSNavigationView => Until(() => Modal == null && Idle ? Current as TView : null);

        public static async Task<TVm> Shown<TView, TVm>(Func<TVm, bool> match = null) where TView : DSNavigationView =>
            (TVm)(await Until(() => Current is TView && Current.BindingContext is TVm vm && (match == null || match(vm)) && Modal == null && Idle ? Current : null)).BindingContext;

        // The modal of type T, once it has appeared.
        public static Task<T> ModalShows<T>() where T : Xamarin.Forms.View => Until(() => Idle ? Modal as T : null);

        public static string[] Buttons(Element modal) => Descendants(modal).OfType<Button>().Where(b => b.IsVisible).Select(b => b.Text).ToArray();

        // Taps the button with this text of the modal shown, waits until the modal goes, and so on for the
        // next text; returns the first modal.
        public static async Task<Xamarin.Forms.View> Tap(params string[] texts)
        {
            Xamarin.Forms.View first = null;
            foreach (var text in texts)
            {
                Xamarin.Forms.View modal = null;
                Ui.Click(await Until(() => Idle && (modal = Modal) != null ? Descendants(modal).OfType<Button>().FirstOrDefault(b => b.Text == text && b.IsVisible) : null));
                await Until(() => Modal != modal);
                first ??= modal;
            }
            return first;
        }

        /// <summary>Runs a command as a tap would, then lets the main thread work.</summary>
        public static async Task Execute(System.Windows.Input.ICommand command, object parameter = null)
        {
            command.Execute(parameter);
            await Task.Delay(50);
        }

        // A playlist of this name with one title (made once).
        public static async Task<MusicMix> ToneMix(string name) => MusicManager.Instance.Playlists.MusicMixWithName(name) ?? await NewMix(name, MusicManager.Instance.Playlists, "Tone");

        /// <summary>A mix in the folder (a bought one in Downloads, else a custom playlist); its titles play
        /// Data/tone3s.mp3, or the given songs.</summary>
        public static Task<MusicMix> NewMix(string name, MusicFolder folder, params string[] titles) =>
            NewMix(name, folder, folder == MusicManager.Instance.Downloads ? TitleGroup.GroupType.Playlist : TitleGroup.GroupType.CustomPlaylist, titles);

        public static async Task<MusicMix> NewMix(string name, MusicFolder folder, TitleGroup.GroupType type, params string[] titles)
        {
            var mix = await MusicManager.Instance.CreateEmptyMix(name, folder);
            mix.Group.Type = type; // before the first save, so only custom playlists go to the shop's backup
            foreach (var title in titles)
                await mix.AddTitleAsync(new Title { Id = Guid.NewGuid().ToString(), TitleName = Path.GetFileNameWithoutExtension(title), Artist = "Artist", Duration = 3, Type = TitleType.AbsolutePath, NativePath = File.Exists(title) ? title : Path.Combine(AppContext.BaseDirectory, "Data", "tone3s.mp3") }, false);
            await MusicManager.Instance.SaveMix(mix);
            return mix;
        }

        /// <summary>A copy of Data/tone3s.mp3 with these tags in the device's music folder (tagged before it
        /// comes there, as the App may read the folder meanwhile).</summary>
        public static string Song(string title, string tbpm, string artist = "Band")
        {
            var (copy, path) = (Path.Combine(TestSetup.Root, Guid.NewGuid() + ".mp3"), Path.Combine(Android.Provider.MediaStore.MusicFolder, title + ".mp3"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "tone3s.mp3"), copy);
            using (var tags = TagLib.File.Create(copy))
            {
                (tags.Tag.Title, tags.Tag.Performers) = (title, new[] { artist });
                ((TagLib.Id3v2.Tag)tags.GetTag(TagLib.TagTypes.Id3v2, true)).SetTextFrame("TBPM", tbpm);
                tags.Save();
            }
            File.Move(copy, path);
            return path;
        }
    }
}
