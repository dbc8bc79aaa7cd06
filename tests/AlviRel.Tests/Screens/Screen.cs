// Drives the started App as a user would: the current screen and its view model, the modal shown on
// MainPage and its buttons, and a start with a defined account and licence status.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.API.Service;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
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
        internal static readonly List<string> BindingErrors = new List<string>();

        // Bindings to members that do not exist (a two-way binding to a read-only member is reported in
        // the same words, harmlessly, as on a device).
        static Screen() => Xamarin.Forms.Internals.Log.Listeners.Add(new Xamarin.Forms.Internals.DelegateLogListener((category, message) =>
        {
            var found = Regex.Match(message, "^'(.+)' property not found on '(.+)',");
            if (category == "Binding" && typeof(App).Assembly.GetType(found.Groups[2].Value)?.GetProperty(found.Groups[1].Value) == null)
                lock (BindingErrors) BindingErrors.Add(message);
        }));

        public static App Started => (App)Application.Current;
        public static DSNavigationView Current => AppHost.Page.Container.CurrentView;
        public static T Model<T>() => (T)Current.BindingContext;
        public static NavigationBarViewModel Header => (NavigationBarViewModel)AppHost.Page.HeaderView.BindingContext;
        public static Xamarin.Forms.View Modal => Ui.Overlay(AppHost.Page).Content;
        public static string T(string key) => AlviRel.Helpers.StringAdditions.Translate(key);

        // Each test: the App started with no account (the trial screen) or with this user logged in; the
        // push message taken as shown, Downloads and the player empty, then setup; no binding errors.
        // quiet: the start work of an App before (notices, pushes after 3 s) ends first.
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
            WMMediaPlayer.Instance.RemoveAllItems();
            LoginService.Instance.Logout();
            if (user != null)
                Assert.True((await LoginService.Instance.Login(user, user.StartsWith("anna") ? "secret1" : "secret2")).IsSuccess);
            Application.Current.Properties["LastPushIdShown"] = 1;
            await MusicManager.Instance.ReloadGroups();
            foreach (var mix in MusicManager.Instance.Downloads.MusicMixes.ToList())
                await MusicManager.Instance.DeleteMusicMix(mix);
            await (setup?.Invoke() ?? Task.CompletedTask);
            await Application.Current.SavePropertiesAsync();
            // PurchaseService.Status follows the properties by the code's own rule.
            await (Task)typeof(PurchaseService).GetMethod("UpdateStatusAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(PurchaseService.Instance, null);
            lock (BindingErrors) BindingErrors.Clear();
            var started = DateTime.Now;
            AppHost.Start(keepProperties: true);
            try
            {
                await test();
                await Until(() => Settled);
                // The work the App posts (recents, and notices and pushes 3 s after the start) ends with it.
                await Task.Delay(Math.Max(500, 4500 - (int)(DateTime.Now - started).TotalMilliseconds));
            }
            finally // the server's notices and messages, and the installed version, as they came
            {
                foreach (var file in new[] { "push-messages.json", "startupMessage.json", "version.json" })
                    File.Copy(Path.Combine(ShopServer.Server.DefaultDataDirectory, file), Path.Combine(Shop.DataDirectory, file), true);
                Xamarin.Essentials.AppInfo.VersionString = "1.0.0";
            }
            lock (BindingErrors) Assert.True(BindingErrors.Count == 0, string.Join("\n", BindingErrors.Distinct()));
        }, TimeSpan.FromSeconds(90));

        // A playlist of this name with one title (made once).
        public static async Task<MusicMix> ToneMix(string name)
        {
            var mix = MusicManager.Instance.Playlists.MusicMixWithName(name);
            if (mix == null)
            {
                mix = await MusicManager.Instance.CreateEmptyMix(name, MusicManager.Instance.Playlists);
                var tone = Path.Combine(AppContext.BaseDirectory, "Data", "tone3s.mp3");
                await mix.AddTitleAsync(new Title { Id = Guid.NewGuid().ToString(), TitleName = "Tone", Type = TitleType.AbsolutePath, NativePath = tone }, true);
            }
            return mix;
        }

        public static async Task<T> Until<T>(Func<T> value) where T : class
        {
            for (var i = 0; i < 1000; i++, await Task.Delay(10))
                if (value() is T result)
                    return result;
            throw new TimeoutException($"not reached: {typeof(T).Name}; screen {Current}, modal {Modal} {(Modal as DSAlertView)?.Message}");
        }

        public static Task Until(Func<bool> condition) => Until(() => condition() ? "" : null);

        static bool Settled => AppHost.Page.Container.UiSemaphore.CurrentCount == 1;

        // The screen of type T, once shown with no modal over it and its navigation finished.
        public static Task<T> Shows<T>() where T : DSNavigationView => Until(() => Modal == null && Settled ? Current as T : null);

        // The modal of type T, once it has appeared (faded in).
        public static Task<T> ModalShows<T>() where T : Xamarin.Forms.View => Until(() => Modal is DSNavigationView { IsAppeared: true } ? Modal as T : null);

        public static string[] Buttons(Element modal) => Ui.Descendants(modal).OfType<Button>().Where(b => b.IsVisible).Select(b => b.Text).ToArray();

        // Taps the button with this text of the modal of type T, once shown; returns the modal.
        public static async Task<T> Answer<T>(string button) where T : Xamarin.Forms.View
        {
            var modal = await ModalShows<T>();
            Ui.Click(Ui.Find<Button>(modal, b => b.Text == button && b.IsVisible));
            await Until(() => Modal != modal);
            return modal;
        }
    }
}
