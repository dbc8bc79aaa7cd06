// The start (with the migration of legacy data), the account jobs (trial, login, promo field, account view, logout) and the downloads
// screen (hide, import with progress, restore backed-up playlists) on the started App.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.API.Model;
using AlviRel.Data.API.Service;
using AlviRel.Data.Database;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.Model.WMMediaPlayer;
using AlviRel.Services;
using AlviRel.View;
using AlviRel.View.Basic;
using AlviRel.ViewModel;
using CalneZa.View;
using Xamarin.Forms;
using Xunit;
using static AlviRel.Tests.Screens.Screen;

namespace AlviRel.Tests.Screens
{
    public class AccountScreenTests
    {
        static async Task ToLogin()
        {
            Model<TrialViewModel>().StartTrialCommand.Execute(null);
            await Shown<WowLoginView>();
        }

        static void LogIn(string user, string password)
        {
            var login = Model<WowLoginViewModel>();
            (login.Username, login.Password) = (user, password);
            login.LoginCommand.Execute(null);
        }

        [Fact]
        public void FirstStart_ShowsTheTrialScreen_BackLeavesTheLogin() => Run(async () =>
        {
            var trial = await Shown<TrialView>();
            Assert.Null(AppHost.Page.HeaderView);
            await ToLogin();
            Assert.IsType<NavigationBarView>(AppHost.Page.HeaderView);
            Assert.True(Started.GoBack());
            Assert.Same(trial, await Shown<TrialView>());
            Assert.False(Started.GoBack());
        });

        [Fact]
        public void LoggedInStart_ShowsRootWithRecentsImportButtonAndMiniPlayer() => Run(async () =>
        {
            var root = await Shown<RootView>();
            var model = Model<RootViewModel>();
            Assert.IsType<NavigationBarView>(AppHost.Page.HeaderView);
            Assert.Null(AppHost.Page.FooterView); // empty queue
            Assert.Contains(CalneZa.Ui.Descendants(root), e => e is NavigationButtonsView);
            await Until(() => model.ImportButtonVisible); // 1001 is on the download list, not here
            model.ItemSelectedCommand.Execute(await Until(() => model.Recents.OfType<MusicMix>().FirstOrDefault(m => m.Name == "Recent")));
            await Shown<PlayerView>();
            Assert.True(Started.GoBack());
            await Shown<RootView>();
            Assert.IsType<SlimPlayerView>(AppHost.Page.FooterView);
        }, "anna@example.com", async () => await HistoryRepository.AddHistoryEntry((await ToneMix("Recent")).Group.Id, HistoryEntryType.TitleGroup));

        // Mixes and playlists of older versions are migrated once at the first start; a mix takes the id of
        // its download as soon as the download list has loaded.
        [Fact]
        public void LegacyData_IsMigratedAtTheStart_AMixTakesItsDownloadId() => Run(async () =>
        {
            await Shown<RootView>();
            var mix = await Until(() => MusicManager.Instance.Downloads.MusicMixWithIdentifier("1001"));
            Assert.Equal("Summer Mix", mix.Name);
            Assert.Equal(new[] { "1 Warm Up", "2 Cool Down" }, mix.MusicFiles.Select(x => x.Title.TitleName));
            Assert.All(mix.MusicFiles, x => Assert.True(File.Exists(x.SourceUri.FullPath())));
            Assert.DoesNotContain(MusicManager.Instance.Downloads.MusicMixes, x => x.Group.HasTemporaryId);
            var custom = MusicManager.Instance.Playlists.MusicMixes.Single(x => x.Name == legacy);
            Assert.Equal(new[] { mix.MusicFiles[1].Title.Id, "/music/Elsewhere.mp3".CreateMD5() }, custom.MusicFiles.Select(x => x.Title.Id));
            Assert.False(MigrationService.CanMigrate());
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(FileSystemLocations.DocumentsDirectory, "WOWMusicMixes")));
            await MusicManager.Instance.DeleteMusicMix(custom);
        }, "anna@example.com", () =>
        {
            var documents = FileSystemLocations.DocumentsDirectory;
            var folder = Directory.CreateDirectory(Path.Combine(documents, "WOWMusicMixes", "Summer Mix")).FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "tone3s.mp3"), Path.Combine(folder, "1 Warm Up.mp3"), true);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "tone5s.mp3"), Path.Combine(folder, "2 Cool Down.mp3"), true);
            Directory.CreateDirectory(Path.Combine(documents, "Playlists"));
            File.WriteAllLines(Path.Combine(documents, "Playlists", legacy + ".txt"), new[] { "AlviRelFile:Summer Mix/2 Cool Down.mp3", "AbsoluteFile:/music/Elsewhere.mp3", "no entry" });
            return Task.CompletedTask;
        });

        static readonly string legacy = "Legacy " + Guid.NewGuid();

        [Theory]
        [InlineData("anna@example.com", "secret1", false, typeof(WowPreviewDownloadsMessageView))] // "order-physical"
        [InlineData("ben@example.com", "secret2", false, typeof(WowAskImportView))]
        [InlineData("cara@example.com", "secret3", false, typeof(WowAskImportView))] // no order yet
        [InlineData("anna@example.com", "secret1", true, typeof(RootView))] // mixes already downloaded
        public void Login_WrongPasswordAlerts_ThenGoesOnByTheLastOrder(string user, string password, bool hasMixes, Type next) => Run(async () =>
        {
            await ToLogin();
            LogIn(user, "wrong");
            Assert.Equal(T("LoginErrorTitle"), (await ModalShows<DSAlertView>()).Title);
            Assert.True(Started.GoBack()); // back (or a tap beside it) closes the alert, as its OK does
            await Shown<WowLoginView>();
            Assert.False(API.IsAuthorized);
            if (hasMixes)
                await MusicManager.Instance.CreateEmptyMix("Bought", MusicManager.Instance.Downloads);
            LogIn(user, password);
            await Until(() => Modal == null && Current.GetType() == next);
            Assert.Equal(SubscriptionStatus.NotSubscribed | SubscriptionStatus.Trial | SubscriptionStatus.Access, PurchaseService.Instance.Status);
            if (next != typeof(RootView))
            {
                ((dynamic)Current.BindingContext).LaterCommand.Execute(null);
                await Shown<RootView>();
            }
        });

        [Fact]
        public void PromoCode_FieldOnlyBeforeTheTrial_ARefusedCodeAlerts() => Run(async () =>
        {
            await ToLogin();
            var login = Model<WowLoginViewModel>();
            Assert.True(login.ShowCodeButton);
            login.PromoCode = "SUMMER24";
            login.RedeemCommand.Execute(null);
            Assert.Equal(T("LoginErrorTitle"), (await ModalShows<DSAlertView>()).Title);
            Started.GoBack();
            await Shown<WowLoginView>();
            LogIn("ben@example.com", "secret2");
            await Shown<WowAskImportView>();
            Assert.False(new WowLoginViewModel().ShowCodeButton);
        });

        [Fact]
        public void AccountIcon_ShowsTheAccount_ImportLeadsToTheDownloads() => Run(async () =>
        {
            await Shown<RootView>();
            Header.AccountCommand.Execute(null);
            var account = await ModalShows<AccountView>();
            var labels = CalneZa.Ui.Descendants(account).OfType<Label>().Select(l => l.Text).ToArray();
            Assert.Contains("ben@example.com", labels);
            Assert.Contains("Version 1.0.0", labels);
            Assert.DoesNotContain(T("NewVersionDownload").ToUpperInvariant(), Buttons(account));
            await Tap(T("ImportWowPurchases"));
            await Until(() => Current is WowDownloadView);
            await NothingLeft(); // ben bought nothing
        }, "ben@example.com");

        [Fact]
        public void Logout_EmptiesThePlayer_GoesToRoot_AndTheAccountIconLeadsToTheLogin() => Run(async () =>
        {
            await Shown<RootView>();
            PlayerManager.Instance.Play(await ToneMix("Recent"));
            AlviRel.Services.NavigationService.Instance.OpenPlayer();
            await Shown<PlayerView>();
            var header = Header; // the same bar after the logout
            header.AccountCommand.Execute(null);
            await Tap(T("Logout"));
            await Tap(T("OK"));
            await Shown<RootView>();
            Assert.False(API.IsAuthorized);
            Assert.Equal(0, WMMediaPlayer.Instance.Count);
            Assert.Null(AppHost.Page.FooterView);
            header.AccountCommand.Execute(null);
            await Shown<WowLoginView>();

            var pushTokens = Path.Combine(Shop.DataDirectory, "push-tokens.json");
            Assert.True((await LoginService.Instance.Login("ben@example.com", "secret2")).IsSuccess);
            await Until(() => File.Exists(pushTokens) && File.ReadAllText(pushTokens).Contains("ben@example.com")); // the next account's device gets its messages
        }, "anna@example.com");

        static string backup;

        // 1001 not hidden, and the only playlist backed up on the server: one with a title that exists and
        // one that does not.
        static async Task BackUpAPlaylist()
        {
            await AlviRel.Data.Database.DownloadListFilterRepository.RemoveHiddenItem("1001");
            foreach (var key in await PlaylistBackupService.Instance.GetPlaylistsFromShopApi())
                await PlaylistBackupService.Instance.RemovePlaylistFromShopApiWithPlaylistKey(key);
            backup = "Backup " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var mix = new MusicMix(new TitleGroup { Id = Guid.NewGuid().ToString(), Name = backup, Type = TitleGroup.GroupType.CustomPlaylist });
            foreach (var path in new[] { Path.Combine(AppContext.BaseDirectory, "Data", "tone3s.mp3"), "/nowhere/missing.mp3" })
                await mix.AddTitleAsync(new Title { Id = Guid.NewGuid().ToString(), TitleName = Path.GetFileName(path), Type = TitleType.AbsolutePath, NativePath = path }, false);
            Assert.True(await PlaylistBackupService.Instance.BackupPlaylistToShopApi(mix));
        }

        static async Task<WowDownloadViewModel> OpenDownloads()
        {
            await Shown<RootView>();
            Model<RootViewModel>().ImportCommand.Execute(null);
            await Shown<WowDownloadView>();
            var model = Model<WowDownloadViewModel>();
            await Until(() => model.Items.Count == 3);
            return model;
        }

        // Nothing left to download: the list tells so, then the root screen.
        static async Task NothingLeft()
        {
            Assert.Equal(T("NoBoughtItems"), (await ModalShows<DSAlertView>()).Message);
            Started.GoBack();
            await Shown<RootView>();
        }

        [Fact]
        public void Import_TheSelectedMixAndPlaylist_WithProgress_ThenRoot() => Run(async () =>
        {
            var model = await OpenDownloads();
            Assert.Equal(new[] { "Summer Mix" }, model.Items[0].Select(x => x.Name)); // 1002 unavailable, 1003 expired
            Assert.Empty(model.Items[1]);
            Assert.False(model.CanStartDownload);
            model.ItemSelectedCommand.Execute(model.Items[0][0]);
            model.ItemSelectedCommand.Execute(model.Items[2].Single(x => x.Name == backup));
            Assert.True(model.CanStartDownload);
            model.StartDownloadCommand.Execute(null);
            Assert.Equal("anna@example.com", (await ModalShows<WowShopImportView>()).Title);
            await Tap(T("PlaylistImportAnyway")); // a title of the playlist is missing
            await NothingLeft();
            var mix = MusicManager.Instance.Downloads.MusicMixWithIdentifier("1001");
            Assert.Equal(new[] { "Warm Up", "Cool Down" }, mix.MusicFiles.Select(x => x.Title.TitleName));
            Assert.Equal(new[] { "tone3s.mp3" }, MusicManager.Instance.Playlists.MusicMixWithName(backup).MusicFiles.Select(x => x.Title.TitleName));
            Assert.False(Model<RootViewModel>().ImportButtonVisible);
        }, "anna@example.com", BackUpAPlaylist);

        // A CD of a download is shown and imported with its number, each time the list is shown; the
        // download list keeps the shop's title.
        [Fact]
        public void ACdOfADownload_IsNamedWithItsNumber_TheListKeepsTheTitle()
        {
            var item = new DownloadListItem { Id = "1009", Title = "Bonus", DiscNumber = "2" };
            var shown = new[] { new WowDownloadViewModel.DownloadItem(item), new WowDownloadViewModel.DownloadItem(item) };
            Assert.Equal(new[] { "Bonus (CD2)", "Bonus (CD2)" }, shown.Select(x => x.Item.Title));
            Assert.Equal("Bonus", item.Title);
        }

        [Fact]
        public void HideMix_AndDeletePlaylistBackup_LeaveTheList() => Run(async () =>
        {
            var model = await OpenDownloads();
            var summer = model.Items[0].Single();
            foreach (var item in new[] { summer, model.Items[2].Single(x => x.Name == backup) })
            {
                item.OptionsCommand.Execute(item);
                await Tap(T("DeleteFromImportList"));
                await Tap(T("DeleteFromImportList")); // confirmed
                await Until(() => model.Items.Count == 3 && !model.Items.Any(g => g.Contains(item)));
            }
            await NothingLeft();
            Assert.DoesNotContain(await PlaylistBackupService.Instance.GetPlaylistsFromShopApi(), x => x.Name == backup);
            Assert.Empty(await DownloadListService.Instance.GetDownloadsAsync());
            await DownloadListService.Instance.UnhideItem(summer.Item);
        }, "anna@example.com", BackUpAPlaylist);
    }
}
