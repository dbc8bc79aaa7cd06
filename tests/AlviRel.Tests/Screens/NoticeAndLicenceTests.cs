// The notices (jobs 30-32: push messages through the Firebase stand-in, the startup and new-version
// notices from the server stand-in's files) and the licence gates (Jobs.md §2): after the trial ran
// out (no Access) each caller of SubscriptionHelper.CheckActiveSubscription shows the account error
// and changes nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AlviRel.Data;
using AlviRel.Data.API.Service;
using AlviRel.Data.Model;
using AlviRel.Data.MusicLibrary;
using AlviRel.Helpers;
using AlviRel.Services;
using AlviRel.View;
using AlviRel.View.Basic;
using AlviRel.View.NavigationViews;
using AlviRel.ViewModel;
using AlviRel.ViewModel.CommonDataTemplates;
using AlviRel.ViewModel.DialogViewModels;
using AlviRel.ViewModel.NavigationViewModels;
using CalneZa.Model;
using CalneZa.View;
using Plugin.FirebasePushNotification;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static AlviRel.Tests.Screens.Screen;

namespace AlviRel.Tests.Screens
{
    public class NoticeAndLicenceTests
    {
        static readonly string Messages = Path.Combine(Shop.DataDirectory, "push-messages.json");

        static string Message(int id, string subject) =>
            $"{{\"id\":{id},\"user_id\":1,\"subject\":\"{subject}\",\"body\":\"Read me\",\"sent\":1,\"date\":\"2024-06-0{id} 10:00:00\"}}";

        static async Task Push(int newest)
        {
            File.WriteAllText(Messages, $"[{Message(newest, "News " + newest)},{Message(1, "Welcome")}]");
            CrossFirebasePushNotification.Current.Raise(new Dictionary<string, object> { ["body"] = "News" });
            await Task.Delay(1000);
        }

        [Fact]
        public void PushMessage_TheNewestIsShownOnce_InTheForegroundOnly() => Run(async () =>
        {
            var atStart = (WowDialog)await Tap(T("OK")); // 3 s after the start
            Assert.Equal(("Welcome", "Your new mixes are ready."), (atStart.Title, atStart.Message));
            await atStart.Dismiss(); // a second dismiss of a closed dialog does nothing
            await Push(2);
            Assert.Equal("News 2", ((WowDialog)await Tap(T("OK"))).Title);
            Assert.Equal(2, Application.Current.Properties["LastPushIdShown"]);
            await Push(2);
            Assert.Null(Modal);

            Started.SendSleep();
            await Push(3);
            Assert.Null(Modal);
            Started.SendResume(); // looks again
            Assert.Equal("News 3", ((WowDialog)await Tap(T("OK"))).Title);
        }, "anna@example.com", () => Task.FromResult(Application.Current.Properties.Remove("LastPushIdShown")), quiet: true);

        [Fact]
        public void StartupNotice_ThenNewVersionNotice_WhichMarksTheHeaderAndTheAccount() => Run(async () =>
        {
            var notice = await ModalShows<WowDialog>();
            Assert.Equal(("Maintenance", "Tonight from 22:00"), (notice.Title, notice.Message));
            Assert.Equal(new[] { "OK" }, Buttons(notice));
            await Tap("OK");

            var update = (WowDialog)await Tap(T("NewVersionDownload")); // 1.10.0 is newer than 1.9.0
            Assert.Equal(T("NewVersionMessage"), update.Message);
            Assert.Equal("https://updates.example/droid", Started.NewVersionUriString);
            await Until(() => Header.ShowUpdateBadge && Header.Updates == "U");
            Header.AccountCommand.Execute(null);
            await Tap(T("NewVersionDownload").ToUpperInvariant());
        }, "anna@example.com", () =>
        {
            AppInfo.VersionString = "1.9.0";
            File.WriteAllText(Path.Combine(Shop.DataDirectory, "startupMessage.json"), "{\"title\":\"Maintenance\",\"message\":\"Tonight from 22:00\",\"access\":true}");
            File.WriteAllText(Path.Combine(Shop.DataDirectory, "version.json"),
                "{\"ios\":{\"version\":\"1.0.0\",\"link\":\"https://updates.example/ios\"},\"droid\":{\"version\":\"1.10.0\",\"link\":\"https://updates.example/droid\"}}");
            return Task.CompletedTask;
        }, quiet: true);

        static MusicMix Gated => MusicManager.Instance.Playlists.MusicMixWithName("Gated");

        // A trial that ended yesterday, no account, and a playlist with one title.
        static async Task ExpiredTrialAndAPlaylist()
        {
            await ExpiredTrial();
            await ToneMix("Gated");
        }

        // Opens an options dialog and runs its command of this name.
        static async Task Option<TModel>(ICommand open, object item, string command)
        {
            open.Execute(item);
            var options = (await ModalShows<DSNavigationView>()).BindingContext;
            ((ICommand)typeof(TModel).GetProperty(command + "Command").GetValue(options)).Execute(null);
        }

        static async Task Library(bool collection)
        {
            var folder = Directory.CreateDirectory(Path.Combine(TestSetup.Root, "GateMusic")).FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "tone3s.mp3"), Path.Combine(folder, "tone.mp3"), true);
            File.WriteAllLines(Path.Combine(folder, "Gate.m3u"), new[] { "tone.mp3" });
            var previous = Android.Provider.MediaStore.MusicFolder;
            Android.Provider.MediaStore.MusicFolder = folder;
            await MusicLibraryManager.Instance.RequestLibraryAccessAsync();
            MusicLibraryManager.Instance.Reload();
            if (collection)
                DialogService.Instance.ShowLibraryCollectionOptionsDialogAsync(MusicLibraryManager.Instance.LoadRootPlaylists().First()).FireAndForgetAsync();
            else
                DialogService.Instance.ShowLibraryItemOptionsDialogAsync(MusicLibraryManager.Instance.LoadTitles().First()).FireAndForgetAsync();
            Android.Provider.MediaStore.MusicFolder = previous;
            MusicLibraryManager.Instance.Reload();
            await Tap(T("AddToPlaylist"));
        }

        [Theory]
        [InlineData("NewFolder"), InlineData("MixComment"), InlineData("FileComment"), InlineData("Player.CommentAtPosition")]
        [InlineData("Mix.AddFromDownloads"), InlineData("Mix.AddFromPlaylists"), InlineData("Mix.AddFromLibrary"), InlineData("Mix.AddToPlaylist"), InlineData("Mix.Pause")]
        [InlineData("File.AddToPlaylist"), InlineData("File.Pause"), InlineData("File.Delete")]
        [InlineData("Library.CollectionToPlaylist"), InlineData("Library.TitleToPlaylist")]
        public void WithoutAccess_TheActionShowsTheAccountError_AndChangesNothing(string action) => Run(async () =>
        {
            await Shown<RootView>();
            Assert.False(PurchaseService.Instance.Status.HasFlag(SubscriptionStatus.Access));
            CalneZa.Ui.Descendants(Current).Select(e => e.BindingContext).OfType<NavigationButtonsViewModel>().First().PlaylistsCommand.Execute(null);
            await Shown<MusicMixGroupView>();
            var group = Model<MusicMixGroupViewModel>();
            var entry = await Until(() => group.FilteredItems?.OfType<MusicMixTableEntryViewModel>().FirstOrDefault(x => x.Mix == Gated));
            var file = new MusicMixFileTableEntryViewModel(Gated.MusicFiles[0]);
            var folders = MusicManager.Instance.Playlists.SubFolders.Count;
            var screen = Current;

            switch (action.Split('.'))
            {
                case ["NewFolder"]: group.NewSubgroupCommand.Execute(null); break;
                case ["MixComment"]: group.ItemCommentCommand.Execute(entry); break;
                case ["FileComment"]: group.FileCommentCommand.Execute(file); break;
                case ["Mix", var command]: await Option<MusicMixOptionsViewModel>(group.ItemOptionsCommand, entry, command); break;
                case ["File", var command]: await Option<MusicMixFileOptionsViewModel>(group.FileOptionsCommand, file, command); break;
                case ["Player", _]:
                    group.SelectCommand.Execute(entry);
                    await Shown<PlayerView>();
                    await Until(() => Model<PlayerViewModel>().MediaItems?.Any(x => x.IsPlaying) == true);
                    screen = Current;
                    Model<PlayerViewModel>().SliderPositionLongPressCommand.Execute(0.5);
                    break;
                case ["Library", var what]: await Library(what.StartsWith("Collection")); break;
            }
            var error = await ModalShows<WowDialog>();
            Assert.Equal((T("AccountErrorTitle"), T("AccountErrorMessage")), (error.Title, error.Message));
            Assert.Equal(new[] { T("SubscriptionShop"), T("MailSupport"), T("Cancel") }, Buttons(error));
            await Tap(T("Cancel"));
            await Task.Delay(300);
            Assert.Null(Modal);
            Assert.Same(screen, Current);
            Assert.Equal((1, null, folders), (Gated.MusicFiles.Count, Gated.Group.UserComment, MusicManager.Instance.Playlists.SubFolders.Count));
            Assert.Empty(await MusicManager.Instance.MixFileGetComments(Gated.MusicFiles[0]));
        }, setup: ExpiredTrialAndAPlaylist);
    }
}
