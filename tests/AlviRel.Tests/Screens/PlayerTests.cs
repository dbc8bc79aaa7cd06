// The player jobs (24-28, and 18 on the player's rows) on the started App: PlayerView with
// PlayerViewModel, the EqualizerView modal and the SlimPlayerView in MainPage's footer.
using System;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.Model;
using AlviRel.View;
using AlviRel.View.DialogViews;
using AlviRel.View.NavigationViews;
using AlviRel.ViewModel;
using AlviRel.ViewModel.DialogViewModels;
using AlviRel.ViewModel.NavigationViewModels;
using Xunit;
using static AlviRel.Tests.Screens.Screen;

namespace AlviRel.Tests.Screens
{
    public class PlayerTests
    {
        /// <summary>A playlist of these titles (or songs), played by a tap on it in its MusicMixGroupView.</summary>
        static async Task<(MusicMix, PlayerViewModel)> Play(params string[] titles)
        {
            var mix = await NewMix(Unique("Player"), MusicManager.Instance.Playlists, titles);
            NavigationService.MusicMixGroup(new MusicMixGroupViewModel(mix));
            var group = await Shown<MusicMixGroupView, MusicMixGroupViewModel>(x => x.Mix == mix);
            await Until(() => group.FilteredItems?.Count == 1);
            await Execute(group.SelectCommand, group.FilteredItems[0]);
            return (mix, await Shown<PlayerView, PlayerViewModel>());
        }

        static string[] Queue(PlayerViewModel player) => player.MediaItems.Select(x => x.MediaItem.DisplayNameShort).ToArray();

        [Fact]
        public void Job24_AMixPlaysInThePlayer_TheSlimPlayerLeadsBack_ItIsARecent() => Run(async () =>
        {
            var (mix, player) = await Play("First", "Second", "Third");
            Assert.Equal((mix.Name, true), (player.CollectionTitle, player.MediaItems[0].IsPlaying));
            Assert.Equal((false, "n/a"), (player.CanTimeShift, player.CurrentBPM)); // no BPM known
            var rows = Descendants(Current).OfType<global::CalneZa.View.DSTableItemView>(); // playing and next by name
            Assert.Equal(new[] { "First", "Second", "Artist - Third" }, rows.Select(r => Descendants(r).OfType<Xamarin.Forms.Label>().First(x => x.IsVisible).Text));
            Assert.Null(AppHost.Page.FooterView);

            Assert.True(Back());
            await Shown<MusicMixGroupView, MusicMixGroupViewModel>();
            var slim = (SlimPlayerViewModel)Assert.IsType<SlimPlayerView>(AppHost.Page.FooterView).BindingContext;
            Assert.Equal((mix.Name, "First"), (slim.Title, slim.Subtitle2));
            await Execute(slim.OpenPlayerCommand);
            await Shown<PlayerView, PlayerViewModel>();
            NavigationService.Root();
            var root = await Shown<RootView, RootViewModel>();
            await Until(() => root.Recents.FirstOrDefault() == mix);
        }, Anna);

        [Fact]
        public void Job24_TheRecentOfTheLibraryPlaylistThatPlays_ResumesIt() => Run(async () =>
        {
            System.IO.File.WriteAllLines(System.IO.Path.Combine(Android.Provider.MediaStore.MusicFolder, "Run.m3u"), new[] { Song("One", "120"), Song("Two", "100") });
            PlayerManager.Instance.Play(AlviRel.Data.MusicLibrary.MusicLibraryManager.Instance.LoadRootPlaylists().Single(), 1);
            MediaPlayer.Pause();
            NavigationService.Root();
            var root = await Shown<RootView, RootViewModel>();
            object recent = null;
            await Until(() => (recent = root.Recents.OfType<AlviRel.Data.MusicLibrary.ILibraryCollection>().FirstOrDefault()) != null);
            await Execute(root.ItemSelectedCommand, recent);
            Assert.Equal(("Two", true), (MediaPlayer.CurrentItem.DisplayNameShort, MediaPlayer.IsPlaying));
        }, Anna);

        [Theory]
        [InlineData(false, "101")]
        [InlineData(true, "121")]
        public void Job25_TempoUpDownReset_AFixedTempoCarriesOnToTheNextSong(bool fix, string next) => Run(async () =>
        {
            var (_, player) = await Play(Song("Fast", "120"), Song("Slow", "100"));
            await Until(() => player.CanTimeShift && MediaPlayer[1].OriginalBPM == 100);
            Assert.Equal("120", player.CurrentBPM);
            foreach (var command in new[] { player.BPMUpCommand, player.BPMUpCommand, player.BPMDownCommand })
                await Execute(command);
            Assert.Equal(121 / 120d, MediaPlayer.CurrentItem.Tempo, 6);
            await Execute(player.ResetCommand);
            Assert.Equal("120", player.CurrentBPM);
            await Execute(player.BPMUpCommand);
            if (fix)
                await Execute(player.FixCommand);
            Assert.Equal(fix, player.TempoLocked);
            await Execute(player.FwdCommand);
            Assert.Equal(next, player.CurrentBPM);
            MediaPlayer.FixBPM = false;
        }, Anna);

        [Fact]
        public void Job26_Transport_PlayPauseSkipQueueTapShuffleAndSinglePlay() => Run(async () =>
        {
            var (_, player) = await Play("A", "B", "C");
            await Execute(player.PlayPauseCommand);
            Assert.False(MediaPlayer.IsPlaying);
            await Execute(player.PlayPauseCommand);
            await Tap(T("OK")); // PlaybackInfo, the first time only
            await Execute(player.PlayPauseCommand);
            await Execute(player.PlayPauseCommand);
            Assert.Equal((true, null), (MediaPlayer.IsPlaying, Modal));
            await Execute(player.FwdCommand);
            await Execute(player.RewCommand); // within 5 s: the song before
            Assert.Equal(0, MediaPlayer.IndexOfCurrentItem);
            await Execute(player.ItemSelectedCommand, player.MediaItems[1]);
            Assert.Equal(1, MediaPlayer.IndexOfCurrentItem);

            await Execute(player.ShuffleCommand);
            await Until(() => player.ShuffleMode && Queue(player)[0] == "B");
            await Execute(player.ShuffleCommand);
            await Until(() => string.Join("", Queue(player)) == "ABC");
            await Execute(player.SinglePlayCommand);
            await Until(() => MediaPlayer.IndexOfCurrentItem == 2, 8);
            Assert.False(MediaPlayer.IsPlaying);
        }, Anna);

        [Fact]
        public void Job18_PlayerRows_MovedOrGivenAPause_TheQueueFollowsTheMix() => Run(async () =>
        {
            var (mix, player) = await Play("A", "B", "C");
            Assert.True(player.MediaItems[0].CanMove);
            await Execute(player.MediaItems[0].MoveDownCommand);
            await Until(() => string.Join(",", Queue(player)) == "B,A,C");
            Assert.Equal("A", MediaPlayer.CurrentItem.DisplayNameShort);
            await Execute(player.MediaItems[2].OptionsCommand);
            await ModalShows<MusicMixFileOptionsView>();
            await Tap(T("AppendPause"), "2s");
            await Until(() => string.Join(",", Queue(player)) == "B,A,C,PAUSE 2s");
            Assert.Equal(Queue(player), mix.MusicFiles.Select(x => x.Title.TitleName));
        }, Anna);

        [Fact]
        public void Job27_Equalizer_BandsAndBoostAreKeptForTheMix_ResetClears() => Run(async () =>
        {
            var (mix, player) = await Play("A");
            await Execute(player.EqualizerCommand);
            var eq = (EqualizerViewModel)(await ModalShows<EqualizerView>()).BindingContext;
            await Execute(eq.Band0ValueChangedCommand, 1d);
            await Execute(eq.Band4ValueChangedCommand, 0.25d);
            eq.BoostValue = true;
            Assert.Equal(new[] { 10d, 0, 0, 0, -5 }, MediaPlayer.EQSettings.Gain);
            Assert.Equal((1d, true), (eq.Band0Value, player.EqualizerMode));
            Assert.Contains("\"Boost\":true", (string)Xamarin.Forms.Application.Current.Properties["EQSettings_" + mix.Group.Id]);
            await Execute(eq.ResetCommand);
            eq.BoostValue = false;
            Assert.False(player.EqualizerMode);
            await Execute(eq.Band0ValueChangedCommand, 1d);
            await Tap(T("OK"));
            Header.SearchCommand.Execute(null);
            await Shown<SearchView>();
            Assert.True(Back());
            await Shown<PlayerView>();
            MediaPlayer.Pause();
            await Task.Delay(500);
            var ticks = 0;
            player.PropertyChanged += (s, e) => ticks += e.PropertyName == nameof(player.Position) ? 1 : 0;
            await Until(() => ticks >= 2, 5); // back on the player, its position is shown each second again
            (_, player) = await Play("B"); // no EQ stored for it: flat
            Assert.Equal((true, false, false), (MediaPlayer.EQSettings.IsLinearEQ, MediaPlayer.EQSettings.Boost, player.EqualizerMode));
        }, Anna);

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Job28_WaveformAndCommentButton_OnlyWithAccess_ALongPressComments(bool access) => Run(async () =>
        {
            var (mix, player) = await Play("A");
            Assert.Equal((access, access), (player.ShowWaveform, player.ShowUserCommentButton));
            if (!access)
                return;
            player.SliderPositionLongPressCommand.Execute(0.5);
            var view = (UserCommentViewModel)(await ModalShows<UserCommentView>()).BindingContext;
            Assert.EndsWith("\n0:01", view.Title);
            view.Comment = "breathe";
            await Tap(T("Save"), T("OK")); // CommentInfoMessage
            Assert.Equal(1, (await MusicManager.Instance.MixFileGetComments(mix.MusicFiles[0])).Single().Position);
            await Until(() => player.PositionMarkers.Count == 1);
        }, access ? Anna : null, access ? null : ExpiredTrial);
    }
}
