// The browse and edit jobs (12-23, 33-35) on the started App: the home buttons, MusicMixGroupView,
// MyMixxTracksView, SearchView and the library's titles with their view models, and the dialogs
// they open on the MainPage.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using AlviRel.Data;
using AlviRel.Data.Database;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.View;
using AlviRel.View.Basic;
using AlviRel.View.DialogViews;
using AlviRel.View.NavigationViews;
using AlviRel.ViewModel;
using AlviRel.ViewModel.CommonDataTemplates;
using AlviRel.ViewModel.DialogViewModels;
using AlviRel.ViewModel.NavigationViewModels;
using SkiaSharp;
using Xunit;
using static AlviRel.Tests.Screens.Screen;

namespace AlviRel.Tests.Screens
{
    public class BrowseTests
    {
        static MusicManager Manager => MusicManager.Instance;
        static NavigationButtonsViewModel Home => (NavigationButtonsViewModel)Descendants(Current).OfType<NavigationButtonsView>().Single().Content.BindingContext;

        static async Task<MusicMixGroupViewModel> Group(System.Windows.Input.ICommand command, object parameter, MusicFolder folder)
        {
            await Execute(command, parameter);
            return await Shown<MusicMixGroupView, MusicMixGroupViewModel>(x => x.MixGroup == folder);
        }

        static Task<MusicMixGroupViewModel> Playlists() => Group(Home.PlaylistsCommand, null, Manager.Playlists);

        static async Task<T> Row<T>(MusicMixGroupViewModel vm, Func<T, bool> match)
        {
            T row = default;
            await Until(() => (row = (vm.FilteredItems ?? new()).OfType<T>().FirstOrDefault(match)) != null);
            return row;
        }

        static Task<MusicMixTableEntryViewModel> Row(MusicMixGroupViewModel vm, MusicMix mix) => Row<MusicMixTableEntryViewModel>(vm, x => x.Mix == mix);
        static Task<MusicSubFolderTableEntryViewModel> Row(MusicMixGroupViewModel vm, MusicFolder folder) => Row<MusicSubFolderTableEntryViewModel>(vm, x => x.SubFolder == folder);

        static async Task<T> Open<TView, T>(System.Windows.Input.ICommand command, object parameter) where TView : Xamarin.Forms.View
        {
            var before = Modal;
            await Execute(command, parameter);
            await Until(() => Modal != before);
            return (T)(await ModalShows<TView>()).BindingContext;
        }

        static async Task<MusicMixOptionsViewModel> Options(MusicMixGroupViewModel vm, MusicMix mix) => await Open<MusicMixOptionsView, MusicMixOptionsViewModel>(vm.ItemOptionsCommand, await Row(vm, mix));

        static async Task ChooseFolder(MusicFolder folder)
        {
            var select = (FolderSelectViewModel)(await ModalShows<FolderSelectView>()).BindingContext;
            await Until(() => select.Folders != null);
            await Execute(select.SelectCommand, select.Folders.Single(x => x.MixGroup == folder));
        }

        [Fact]
        public void Job12And33_MyPlaylistsAndDownloads_FolderFilterExpandWithTutorialOnce_TapPlays() => Run(async () =>
        {
            var folder = await Manager.CreateEmptyMixGroup(Unique("Gym"), Manager.Playlists);
            var mix = await NewMix(Unique("Run"), folder, "Alpha", "Beta");
            var playlists = await Playlists();
            var inFolder = await Group(playlists.SelectCommand, await Row(playlists, folder), folder);
            Assert.Equal(folder.MyFolder.Name, Current.Title);
            await Execute(inFolder.FilterCommand, "beta");
            var row = await Row(inFolder, mix);
            Assert.Equal(new[] { "Beta" }, row.Select(x => x.File.Title.TitleName));
            await Execute(inFolder.SelectCommand, row[0]);
            await Shown<PlayerView, PlayerViewModel>();
            Assert.Equal((mix.Name, 1), (MediaPlayer.CollectionName, MediaPlayer.IndexOfCurrentItem));

            var bought = await NewMix(Unique("Bought"), Manager.Downloads, "One", "Two");
            NavigationService.Root();
            var downloads = await Group(Home.MixesCommand, null, Manager.Downloads);
            Assert.False(downloads.ShowCreateCustomMixButton);
            row = await Row(downloads, bought);
            await Execute(downloads.ExpandItemCommand, row);
            Assert.Equal(2, row.Count);
            await ModalShows<ShortFactsView>();
            await Tap(T("OK"));
            await Execute(downloads.ExpandItemCommand, row);
            await Execute(downloads.ExpandItemCommand, row);
            Assert.Null(Modal);
            await Execute(downloads.SelectCommand, row);
            await Shown<PlayerView, PlayerViewModel>();
            Assert.Equal((bought.Name, 0), (MediaPlayer.CollectionName, MediaPlayer.IndexOfCurrentItem));
        }, Anna);

        [Fact]
        public void Job13And20_MyMixxTracks_SortedAssignedToAFolderRemovedAgainAndPlayed() => Run(async () =>
        {
            var mixx = await NewMix(Unique("Spin"), Manager.Downloads, TitleGroup.GroupType.MyMixx, "Zulu", "Echo");
            await Execute(Home.MyMixxCommand);
            var tracks = await Shown<MyMixxTracksView, MyMixxTracksViewModel>();
            Func<MusicMixFileTableEntryViewModel[]> ours = () => tracks.Items?.OfType<MusicMixFileTableEntryViewModel>().Where(x => mixx.MusicFiles.Contains(x.File)).ToArray();
            await Until(() => ours()?.Length == 2);
            await Execute(tracks.SortCommand, "title_desc");
            await Until(() => ours()[0].File.Title.TitleName == "Zulu");

            var name = Unique("Warm-up");
            Prompt(name);
            await Execute(tracks.NewFolderCommand);
            MusicSubFolderTableEntryViewModel folder = null;
            await Until(() => (folder = tracks.Items.OfType<MusicSubFolderTableEntryViewModel>().FirstOrDefault(x => x.Name == name)) != null);
            await Open<MusicMixFileOptionsView, object>(tracks.ItemOptionsCommand, ours().Single(x => x.File.Title.TitleName == "Echo"));
            await Tap(T("MoveToFolder"));
            await ChooseFolder(folder.SubFolder);
            await Until(() => folder.SubFolder.MusicFiles.Count == 1 && ours().Any(x => x.IsChildOfAnyMymixxFolders));

            await Execute(tracks.ItemSelectedCommand, folder);
            var inFolder = await Shown<MyMixxTracksView, MyMixxTracksViewModel>(x => x.Folder == folder.SubFolder);
            Assert.Equal(name, inFolder.FolderName);
            await Until(() => inFolder.Items?.Count == 1);
            await Open<MusicMixFileOptionsView, object>(inFolder.ItemOptionsCommand, inFolder.Items[0]);
            await Tap(T("RemoveTitle"), T("RemoveTitle")); // RemoveOnlyFromThisFolderMessage
            await Until(() => folder.SubFolder.MusicFiles.Count == 0 && inFolder.IsEmpty);

            Assert.True(Back());
            await Shown<MyMixxTracksView, MyMixxTracksViewModel>(x => x == tracks);
            await Execute(tracks.ItemSelectedCommand, ours()[0]);
            await Shown<PlayerView, PlayerViewModel>();
            Assert.Equal(("Zulu", 1), (MediaPlayer.CurrentItem.DisplayNameShort, MediaPlayer.Count));
        }, Anna);

        // An edit in a MyMixx folder raises two changes, each a filter of the screen's list: they overlap
        // without harm and show each title once.
        [Fact]
        public void Job20_OverlappingFiltersOfMyMixxTracks_ShowEachTitleOnce() => Run(async () =>
        {
            await NewMix(Unique("Spin"), Manager.Downloads, TitleGroup.GroupType.MyMixx, Enumerable.Range(1, 300).Select(x => "Song " + x).ToArray());
            var tracks = new MyMixxTracksViewModel(Manager.MyMixxRootFolder, null);
            await tracks.Filter(null);
            var count = tracks.FilteredItems.Count;
            for (var i = 0; i < 50; i++)
                await Task.WhenAll(tracks.Filter(null), tracks.Filter(null));
            Assert.Equal(count, tracks.FilteredItems.Distinct().Count());
            Assert.Equal(count, tracks.FilteredItems.Count);
        }, Anna);

        [Fact]
        public void Job15_Folder_NameChecked_MovedAndDeletedOnlyWhenEmpty() => Run(async () =>
        {
            var target = await Manager.CreateEmptyMixGroup(Unique("Target"), Manager.Playlists);
            var playlists = await Playlists();
            var name = Unique("Box");
            UserDialogs.Toasts.Clear();
            Prompt("a/b");
            await Execute(playlists.NewSubgroupCommand);
            Prompt(name);
            await Execute(playlists.NewSubgroupCommand);
            var folder = (await Row<MusicSubFolderTableEntryViewModel>(playlists, x => x.Name == name)).SubFolder;
            Prompt(name);
            await Execute(playlists.NewSubgroupCommand);
            await Tap(T("OK")); // FolderAlreadyExists
            Assert.Single(Manager.Playlists.SubFolders, x => x.MyFolder.Name == name);

            await Execute(playlists.ItemOptionsCommand, await Row(playlists, folder));
            await Tap(T("MoveToFolder"));
            await ChooseFolder(target);
            await Until(() => target.SubFolders.Contains(folder) && !Manager.Playlists.SubFolders.Contains(folder));

            var inside = await NewMix("Inside", folder);
            var inTarget = await Group(playlists.SelectCommand, await Row(playlists, target), target);
            foreach (var empty in new[] { false, true })
            {
                await Execute(inTarget.ItemOptionsCommand, await Row(inTarget, folder));
                await Tap(T("Delete"));
                if (!empty)
                    await Manager.DeleteMusicMix(inside);
            }
            Assert.Equal(new[] { T("NameWrongChar"), T("DeleteFolderNotEmpty") }, UserDialogs.Toasts.Select(x => x.Message));
            await Until(() => target.SubFolders.Count == 0 && inTarget.IsEmpty);
        }, Anna);

        [Fact]
        public void Job16_NoPlaylistsYet_MyPlaylistsOffersToCreateOne() => Run(async () =>
        {
            foreach (var folder in Manager.Playlists.SubFolders.ToList())
                await Manager.Playlists.RemoveSubFolder(folder); // out of sight, not deleted
            foreach (var mix in Manager.Playlists.MusicMixes.ToList())
                await Manager.DeleteMusicMix(mix);
            await Execute(Home.PlaylistsCommand);
            var offer = (NoPlaylistViewModel)(await ModalShows<NoPlaylistView>()).BindingContext;
            var name = Unique("First");
            Prompt(name);
            await Execute(offer.CreateCommand);
            var playlists = await Shown<MusicMixGroupView, MusicMixGroupViewModel>(x => x.MixGroup == Manager.Playlists);
            Assert.Equal(name, (await Row<MusicMixTableEntryViewModel>(playlists, x => true)).Name);
        }, Anna);

        [Fact]
        public void Job16_Playlist_CreatedRenamedGivenACoverMovedAndDeleted() => Run(async () =>
        {
            var playlists = await Playlists();
            var name = Unique("Mine");
            Prompt(name);
            await Execute(playlists.NewMusicMixCommand);
            var mix = (await Row<MusicMixTableEntryViewModel>(playlists, x => x.Name == name)).Mix;
            Assert.Equal(TitleGroup.GroupType.CustomPlaylist, mix.Group.Type);

            var options = await Options(playlists, mix);
            UserDialogs.Toasts.Clear();
            options.Name = "bad/name";
            await Execute(options.SaveNameCommand);
            options.Name = name + " renamed";
            await Execute(options.SaveNameCommand);
            Assert.Equal(new[] { T("NameWrongChar"), T("SavedSuccessfully") }, UserDialogs.Toasts.Select(x => x.Message));
            Assert.Equal(name + " renamed", (await TitleGroupRepository.GetAll()).Single(x => x.Id == mix.Group.Id).Name);
            await Execute(options.CloseCommand);

            Xamarin.Essentials.MediaPicker.PhotoPath = Path.Combine(TestSetup.Root, "photo.jpg");
            using (var photo = new SKBitmap(800, 600))
                File.WriteAllBytes(Xamarin.Essentials.MediaPicker.PhotoPath, SKImage.FromBitmap(photo).Encode(SKEncodedImageFormat.Jpeg, 80).ToArray());
            await Execute((await Options(playlists, mix)).CoverCommand);
            await Until(() => ArtworkManager.GetFilePathForCover(mix) != null);
            using (var cover = SKBitmap.Decode(ArtworkManager.GetFilePathForCover(mix)))
                Assert.Equal((360, 360), (cover.Width, cover.Height));

            var target = await Manager.CreateEmptyMixGroup(Unique("Target"), Manager.Playlists);
            await Execute((await Options(playlists, mix)).MoveCommand);
            await ChooseFolder(target);
            var inTarget = await Group(playlists.SelectCommand, await Row(playlists, target), target);
            await Execute((await Options(inTarget, mix)).DeleteCommand);
            await Tap(T("DeletePlaylist"));
            await Until(() => Manager.MusicMixWithIdentifier(mix.Group.Id) == null && inTarget.IsEmpty);
        }, Anna);

        [Fact]
        public void Job17And34_TitlesAddedFromDownloadsMyMixxAndLibrary_AMixToANewPlaylist() => Run(async () =>
        {
            var source = await NewMix(Unique("Source"), Manager.Downloads, "Bought song");
            var favourites = await Manager.CreateEmptyMixGroup(Unique("Favourites"), Manager.Downloads);
            var favourite = await NewMix(Unique("Favourite"), favourites, TitleGroup.GroupType.Playlist, "Favourite song");
            var mixx = await NewMix(Unique("Mixx"), Manager.Downloads, TitleGroup.GroupType.MyMixx, "Mixx song");
            Song("Library song", "120");
            var target = await NewMix(Unique("Target"), Manager.Playlists);
            var playlists = await Playlists();

            var downloads = await Group((await Options(playlists, target)).AddFromDownloadsCommand, null, Manager.Downloads);
            Assert.False(downloads.OptionsEnabled);
            var row = await Row(downloads, source);
            await Execute(downloads.SelectCommand, row); // opens the mix
            await Tap(T("OK")); // the mix tutorial
            await Execute(downloads.SelectCommand, row[0]);
            await Tap(T("AddToPlaylist"), T("AddFurtherItem"));
            Assert.Same(downloads, Current.BindingContext);
            await Execute(downloads.SelectCommand, await Row(downloads, favourites)); // a subfolder, also in add mode
            var inFolder = await Shown<MusicMixGroupView, MusicMixGroupViewModel>(x => x.MixGroup == favourites);
            row = await Row(inFolder, favourite);
            await Execute(inFolder.SelectCommand, row);
            await Execute(inFolder.SelectCommand, row[0]);
            await Tap(T("AddToPlaylist"), T("BackToPlaylist"));

            await Shown<MusicMixGroupView, MusicMixGroupViewModel>(x => x == playlists);
            await Execute((await Options(playlists, target)).AddFromMyMixxCommand);
            var tracks = await Shown<MyMixxTracksView, MyMixxTracksViewModel>(x => x.Playlist == target);
            await Until(() => tracks.Items?.Count > 0);
            await Execute(tracks.ItemSelectedCommand, tracks.Items.OfType<MusicMixFileTableEntryViewModel>().Single(x => x.File == mixx.MusicFiles[0]));
            await Tap(T("AddToPlaylist"), T("BackToPlaylist"));

            await Shown<MusicMixGroupView, MusicMixGroupViewModel>(x => x == playlists);
            await Execute((await Options(playlists, target)).AddFromLibraryCommand);
            await Until(() => Current is MusicLibraryView);
            var titles = (MusicLibraryTitlesViewModel)Descendants(Current).OfType<MusicLibraryTitlesView>().Single().BindingContext;
            await Execute(titles.FilterCommand, null);
            await Until(() => titles.FilteredItems?.Count == 1);
            await Execute(titles.ItemSelectedCommand, titles.FilteredItems[0]);
            await Tap(T("AddToPlaylist"), T("BackToPlaylist"));
            await Shown<MusicMixGroupView, MusicMixGroupViewModel>(x => x == playlists);
            Assert.Equal(new[] { "Bought song", "Favourite song", "Mixx song", "Library song" }, target.MusicFiles.Select(x => x.Title.TitleName));

            var album = await NewMix(Unique("Album"), Manager.Playlists, TitleGroup.GroupType.Playlist, "A"); // a whole mix, to a new playlist
            var select = await Open<MusicMixSelectView, MusicMixSelectViewModel>((await Options(playlists, album)).AddToPlaylistCommand, null);
            await Until(() => select.Items?.Any(x => x.Mix == target) == true);
            var name = Unique("Fresh");
            Prompt(name);
            await Execute(select.NewMixCommand);
            await Until(() => Manager.Playlists.MusicMixWithName(name)?.MusicFiles.Count == 1);
        }, Anna);

        [Fact]
        public void Job18And21_FileOptions_PauseOrderTargetBpmInRangeAndDelete() => Run(async () =>
        {
            var mix = await NewMix(Unique("Edit"), Manager.Playlists, "One", Song("Two", "100"));
            var playlists = await Playlists();
            var row = await Row(playlists, mix);
            await Execute(playlists.ExpandItemCommand, row);
            Func<string> names = () => string.Join(",", mix.MusicFiles.Select(x => x.Title.TitleName));
            Func<string, Task> options = async name => await Open<MusicMixFileOptionsView, object>(playlists.FileOptionsCommand, row.Single(x => x.File.Title.TitleName == name));

            await options("One");
            await Tap(T("AppendPause"), "5s");
            await Until(() => names() == "One,PAUSE 5s,Two" && row.Count == 3);
            await Execute(playlists.MoveFileDownCommand, row[0]);
            await Execute(playlists.MoveFileUpCommand, row[2]);
            await Until(() => names() == "PAUSE 5s,Two,One");

            foreach (var (bpm, expected) in new[] { ("120", 120), ("180", 120), ("abc", 120), (null, 100), ("125", 125) }) // a reset gives the tag's BPM
            {
                await options("Two");
                await Tap(T("SetTargetBpm"));
                (await ModalShows<WowPrompt>()).Text = bpm;
                await Tap(T(bpm == null ? "ResetBpm" : "SetTargetBpm"));
                await Until(() => row.Single(x => x.File == mix.MusicFiles[1]).BPMString == $"{expected}");
            }

            await options("PAUSE 5s");
            await Tap(T("Delete")); // a custom playlist loses a title at once
            await Until(() => names() == "Two,One");

            await Execute(playlists.SelectCommand, row.Single(x => x.File.Title.TitleName == "Two")); // the mix plays at the title's target BPM
            await Shown<PlayerView, PlayerViewModel>();
            Assert.Equal((125, 1.25), (MediaPlayer.TargetBPM, MediaPlayer.CurrentItem.Tempo));

            var loose = mix.MusicFiles[1];
            await mix.RemoveMusicMixFileAsync(loose); // as the player's row of a title its mix no longer holds
            _ = AlviRel.Services.DialogService.Instance.ShowMusicMixFileOptionsDialogAsync(loose);
            await Execute(((MusicMixFileOptionsViewModel)(await ModalShows<MusicMixFileOptionsView>()).BindingContext).CancelCommand);
            await Until(() => Modal == null);
        }, Anna);

        [Fact]
        public void Job19_CommentsOnATitleAndOnAMix_TheTipOnce() => Run(async () =>
        {
            var mix = await NewMix(Unique("Notes"), Manager.Playlists, "Song");
            var playlists = await Playlists();
            var row = await Row(playlists, mix);
            await Execute(playlists.ExpandItemCommand, row);
            foreach (var (command, entry, text) in new (System.Windows.Input.ICommand, object, string)[] { (playlists.FileCommentCommand, row[0], "slow start"), (playlists.FileCommentCommand, row[0], "faster"), (playlists.ItemCommentCommand, row, "for Mondays") })
            {
                (await Open<UserCommentView, UserCommentViewModel>(command, entry)).Comment = text;
                await Tap(T("Save"));
                if (text == "slow start")
                    await Tap(T("OK")); // CommentInfoMessage
            }
            Assert.Equal("faster", (await Manager.MixFileGetComments(mix.MusicFiles[0])).Single().UserComment);
            await Until(() => row[0].HasDefaultComment && row.HasComment && Modal == null);
            await Open<UserCommentView, object>(playlists.ItemCommentCommand, row);
            await Tap(T("DeleteComment"));
            await Until(() => !row.HasComment);
        }, Anna);

        [Fact]
        public void Job23_Search_FindsMixesByTitle_OpensAndPlaysThem_EmptyGoesHome() => Run(async () =>
        {
            var token = Guid.NewGuid().ToString("N").Substring(0, 8);
            var mix = await NewMix(Unique("Evening"), Manager.Playlists, "Other", "Song " + token);
            await Execute(((RootViewModel)Current.BindingContext).SearchCommand);
            var search = await Shown<SearchView, SearchViewModel>();
            await Execute(search.SearchCommand, token);
            await Until(() => search.SearchResults.Count == 1);
            var result = search.SearchResults[0];
            Assert.Equal(new[] { "Song " + token }, result.Select(x => x.File.Title.TitleName));
            await Execute(search.ExpandItemCommand, result);
            await Shown<MusicMixGroupView, MusicMixGroupViewModel>(x => x.Mix == mix);
            Assert.Equal(mix.Name, Current.Title);
            Assert.True(Back());
            await Shown<SearchView, SearchViewModel>();
            await Execute(search.SelectCommand, result[0]);
            await Shown<PlayerView, PlayerViewModel>();
            Assert.Equal(1, MediaPlayer.IndexOfCurrentItem);
            Assert.True(Back());
            await Shown<SearchView, SearchViewModel>();
            await Execute(search.SearchCommand, "");
            await Shown<RootView, RootViewModel>();
            Assert.False(Back());
        }, Anna);

        [Fact]
        public void Job14_LibraryTitlesByBpmRange_InfoOnce_CancelKeepsTheRange() => Run(async () =>
        {
            Song("Slow", "90");
            Song("Fast", "140");
            await Execute(Home.LibraryCommand);
            await Until(() => Current is MusicLibraryView);
            var titles = (MusicLibraryTitlesViewModel)Descendants(Current).OfType<MusicLibraryTitlesView>().Single().BindingContext;
            foreach (var (choice, shown) in new[] { ("80 - 120", "Slow"), ("120 - 150", "Fast"), (T("Cancel"), "Fast"), (T("BpmAll"), "Fast,Slow") })
            {
                await Execute(titles.BpmRangeCommand);
                if (choice == "80 - 120")
                    await Tap(T("OK")); // SelectBpmRangeInfo
                await Tap(choice);
                await Until(() => string.Join(",", (titles.FilteredItems ?? new()).Select(x => x.Item.Name).OrderBy(x => x)) == shown);
            }
            Assert.Equal(T("BpmAll"), titles.BpmRangeString);
        }, Anna);

        [Fact]
        public void Job21_TheOriginalBpmSetOnALibraryTitle_ComesBeforeItsTag_AlsoInThePlayer() => Run(async () =>
        {
            Song("Tagged", "128");
            await Execute(Home.LibraryCommand);
            await Until(() => Current is MusicLibraryView);
            var titles = (MusicLibraryTitlesViewModel)Descendants(Current).OfType<MusicLibraryTitlesView>().Single().BindingContext;
            await Until(() => titles.FilteredItems?.Count == 1);
            var title = titles.FilteredItems[0];
            Prompt("130");
            await Execute(titles.ItemOptionsCommand, title);
            await Tap(T("SetOriginalBpm"));
            await Until(() => TempoRepository.GetFileTempo(title.Item.Identifier).Result == 130);
            await Task.Delay(100); // the dialog's work ends before the title plays
            await Execute(titles.ItemSelectedCommand, title);
            await Until(() => MediaPlayer.CurrentItem?.OriginalBPM == 130);
        }, Anna);
    }
}
