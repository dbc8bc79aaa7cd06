// Steps shared by the browse and player screen tests: the started App with anna logged in on the
// root screen, the current screen and modal, taps on a modal's buttons, test mixes and songs, and
// a check that no binding targets a missing member and no fire-and-forget task failed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Acr.UserDialogs;
using AlviRel.Data;
using AlviRel.Data.API.Service;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.Model.WMMediaPlayer;
using AlviRel.View;
using CalneZa.View;
using FormsPlatform;
using Xamarin.Forms;
using Xunit;
using Ui = AlviRel.Tests.CalneZa.Ui;

namespace AlviRel.Tests.Screens
{
    static class BrowseApp
    {
        static List<string> BindingErrors => Screen.BindingErrors; // bindings to missing members
        static readonly StringWriter Output = new StringWriter();

        /// <summary>Each test: the App started with anna logged in (a trial with Access), or with a trial that ended.</summary>
        public static void Run(Func<Task> test, bool access = true) => Platform.Run(async () =>
        {
            Console.SetOut(Output); // the App only logs the failures of its fire-and-forget tasks
            Output.GetStringBuilder().Clear();
            Android.Provider.MediaStore.MusicFolder = Directory.CreateDirectory(Path.Combine(TestSetup.Root, "Music", Guid.NewGuid().ToString())).FullName;
            AppHost.Start();
            await AlviRel.Data.MusicLibrary.MusicLibraryManager.Instance.RequestLibraryAccessAsync();
            Application.Current.Properties["LastPushIdShown"] = 1; // no push popup over the screens
            if (access)
                Assert.True((await LoginService.Instance.Login("anna@example.com", "secret1")).IsSuccess);
            else // logged out; PurchaseService.Status follows the properties by the code's own rule
            {
                Application.Current.Properties["TrialTimestamp"] = new SignedTimestamp(DateTimeOffset.Now.AddDays(-1).ToUnixTimeSeconds()).ToString();
                await (Task)typeof(PurchaseService).GetMethod("UpdateStatusAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(PurchaseService.Instance, null);
            }
            Assert.Equal(access, PurchaseService.Instance.Status.HasFlag(SubscriptionStatus.Access));
            NavigationService.Root();
            await Shown<RootView, object>();
            lock (BindingErrors) BindingErrors.Clear();
            try
            {
                await test();
                await Task.Delay(100);
                Assert.DoesNotContain("FireAndForgetAsync:", Output.ToString());
                lock (BindingErrors) Assert.True(BindingErrors.Count == 0, string.Join("\n", BindingErrors.Distinct()));
            }
            catch (Exception e)
            {
                throw new Exception($"on {CurrentScreen?.GetType().Name}, modal {Modal?.GetType().Name}; the App wrote:\n{Output}", e);
            }
            finally // the screens leave the singletons' events before the next test
            {
                while (Modal != null)
                    await Main.PopModalView(false);
                NavigationService.Root();
                await Shown<RootView, object>();
            }
        }, TimeSpan.FromSeconds(60));

        public static MainPage Main => AppHost.Page;
        public static AlviRel.Services.NavigationService NavigationService => AlviRel.Services.NavigationService.Instance;
        public static DSNavigationView CurrentScreen => Main.Container.CurrentView;
        public static Xamarin.Forms.View Modal => Ui.Overlay(Main).Content;
        public static WMMediaPlayer MediaPlayer => WMMediaPlayer.Instance;
        public static bool Back() => ((App)Application.Current).GoBack();
        public static IEnumerable<Element> Descendants(Element root) => Ui.Descendants(root);
        public static string T(string key) => key.Translate();
        public static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
        public static void Prompt(string text) => UserDialogs.Answers.Enqueue(new PromptResult(true, text));

        // No screen or modal is on its way in or out (both hold one semaphore meanwhile).
        static bool Idle => Main.Container.UiSemaphore.CurrentCount == 1;

        /// <summary>The view model of the screen of type TView, once it is shown with no modal over it.</summary>
        public static async Task<TVm> Shown<TView, TVm>(Func<TVm, bool> match = null) where TView : DSNavigationView
        {
            await Until(() => CurrentScreen is TView && CurrentScreen.BindingContext is TVm vm && (match == null || match(vm)) && Modal == null && Idle);
            return (TVm)CurrentScreen.BindingContext;
        }

        public static async Task<T> ModalOf<T>() where T : Xamarin.Forms.View
        {
            await Until(() => Modal is T && Idle);
            return (T)Modal;
        }

        /// <summary>Taps the button with this text of the modal shown (a dialog, a prompt, an options view), waits until
        /// the modal goes, and so on for the next text.</summary>
        public static async Task Tap(params string[] texts)
        {
            foreach (var text in texts)
            {
                Button button = null;
                await Until(() => Modal != null && (button = Descendants(Modal).OfType<Button>().FirstOrDefault(b => b.Text == text && b.IsVisible)) != null);
                var modal = Modal;
                Ui.Click(button);
                await Until(() => Modal != modal);
            }
        }

        /// <summary>Runs a command as a tap would, then lets the main thread work.</summary>
        public static async Task Execute(System.Windows.Input.ICommand command, object parameter = null)
        {
            command.Execute(parameter);
            await Task.Delay(50);
        }

        public static async Task Until(Func<bool> condition, int seconds = 5)
        {
            for (var i = 0; !condition(); i++, await Task.Delay(10))
                if (i > seconds * 100)
                    throw new TimeoutException("condition not met within " + seconds + " s");
        }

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

        /// <summary>A copy of Data/tone3s.mp3 with these tags in the device's music folder.</summary>
        public static string Song(string title, string tbpm, string artist = "Band")
        {
            var path = Path.Combine(Android.Provider.MediaStore.MusicFolder, title + ".mp3");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "tone3s.mp3"), path);
            using var tags = TagLib.File.Create(path);
            (tags.Tag.Title, tags.Tag.Performers) = (title, new[] { artist });
            ((TagLib.Id3v2.Tag)tags.GetTag(TagLib.TagTypes.Id3v2, true)).SetTextFrame("TBPM", tbpm);
            tags.Save();
            return path;
        }
    }
}
