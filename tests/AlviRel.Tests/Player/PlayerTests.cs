// The playback jobs through PlayerManager, WMMediaPlayer and the player screens' view models, as the
// App joins them (AppHost.Start), on the small MP3s in Data. The BASS stand-in's output runs by the
// wall clock, so the tests wait by polling, with generous limits.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Data.MusicLibrary;
using AlviRel.Model.WMMediaPlayer;
using AlviRel.ViewModel;
using Android.Provider;
using FormsPlatform;
using ManagedBass;
using ManagedBass.Fx;
using Xamarin.Forms;
using Xunit;

namespace AlviRel.Tests.Player
{
    public class PlayerTests
    {
        static WMMediaPlayer Player => WMMediaPlayer.Instance;
        static PlayerManager Manager => PlayerManager.Instance;

        static void Run(Func<Task> test) => Platform.Run(async () =>
        {
            AppHost.Start();
            Application.Current.Properties["PlaybackInfoShown"] = true; // no first-play notice
            Player.FixBPM = false;
            try { await test(); }
            finally { Player.Pause(); }
        });

        internal static async Task Until(Func<Task<bool>> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!await condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "The condition was not met in time.");
                await Task.Delay(20);
            }
        }

        internal static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

        static string Tone(int seconds) => Path.Combine(AppContext.BaseDirectory, "Data", $"tone{seconds}s.mp3");

        // A custom playlist of (seconds, BPM) titles; 0 seconds is a pause of 1 s.
        static async Task<MusicMix> Mix(params (int seconds, int bpm)[] titles)
        {
            var mix = await MusicManager.Instance.CreateEmptyMix("Mix " + Guid.NewGuid(), MusicManager.Instance.Playlists);
            foreach (var (seconds, bpm) in titles)
                await mix.AddMusicMixFileAsync(seconds == 0 ? await MusicManager.Instance.GetPauseWithDuration(1) : new MusicMixFile(new Title
                {
                    Id = Guid.NewGuid().ToString(), TitleName = "Tone " + mix.MusicFiles.Count, Duration = seconds, BPM = bpm,
                    Type = TitleType.AbsolutePath, NativePath = Tone(seconds)
                }));
            return mix;
        }

        [Fact]
        public void MixPlaysItsTitlesInOrder_WithPauses_Transport_ShuffleAndSingleMode() => Run(async () =>
        {
            var mix = await Mix((3, 0), (0, 0), (5, 0));
            var songs = new List<object>();
            Manager.PlayingSongChangedEvent += (s, e) => songs.Add(e.NewItem);
            var vm = new PlayerViewModel();

            Manager.Play(mix);
            var items = Enumerable.Range(0, Player.Count).Select(i => Player[i]).ToArray();
            Assert.Equal(mix.MusicFiles.Select(x => x.Title.TitleName), items.Select(x => x.DisplayNameShort));
            Assert.Equal(1, Assert.IsType<WMSilenceItem>(items[1]).CurrentDuration);
            Assert.Same(mix, Manager.GetPlayingCollection());
            Assert.Same(mix.MusicFiles[0], Manager.GetPlayingItem());

            await Until(() => Player.CurrentItem.CurrentPosition > 0.2);
            vm.PlayPauseCommand.Execute(null);
            Assert.False(Player.IsPlaying);
            await Task.Delay(200);
            var position = Player.CurrentItem.CurrentPosition;
            await Task.Delay(300);
            Assert.Equal(position, Player.CurrentItem.CurrentPosition);
            Player.CurrentItem.CurrentPosition = 2.5; // the slider's seek
            Assert.InRange(Player.CurrentItem.CurrentPosition, 2.49, 2.51);

            vm.PlayPauseCommand.Execute(null); // the rest of the title, the pause, then the next title
            await Until(() => Player.CurrentItem == items[2] && songs.Count == 3);
            Assert.Equal<object>(mix.MusicFiles, songs);
            vm.RewCommand.Execute(null); // under 5 s: the previous title
            Assert.Same(items[1], Player.CurrentItem);
            vm.FwdCommand.Execute(null);
            Assert.Same(items[2], Player.CurrentItem);

            vm.ShuffleCommand.Execute(null);
            Assert.Same(items[2], Player[0]);
            Assert.Equal(items, Player.OriginalMediaItems);
            Assert.Equal(items.OrderBy(x => x.DisplayNameShort), Enumerable.Range(0, 3).Select(i => Player[i]).OrderBy(x => x.DisplayNameShort));
            vm.ShuffleCommand.Execute(null);
            Assert.Equal(items, Enumerable.Range(0, 3).Select(i => Player[i]));

            vm.SinglePlayCommand.Execute(null); // the next title is loaded but does not play
            Player.PlayItem(items[0]);
            Player.CurrentItem.CurrentPosition = 2.7;
            await Until(() => Player.CurrentItem == items[1] && !Player.IsPlaying);

            Manager.Play(mix.MusicFiles[2]);
            Assert.Equal(1, Player.Count);
            Assert.Same(mix, Manager.GetPlayingCollection());
            Assert.Same(mix.MusicFiles[2], Manager.GetPlayingItem());
        });

        [Fact]
        public void EqualizerIsSetOnTheChannel_KeptPerCollection_AndReset() => Run(async () =>
        {
            var (first, second) = (await Mix((3, 0)), await Mix((3, 0)));
            var eq = new EqualizerViewModel();
            Manager.Play(first);
            eq.ResetCommand.Execute(null);
            eq.Band0ValueChangedCommand.Execute(0.8);
            eq.Band4ValueChangedCommand.Execute(0.25);
            eq.BoostValue = true;
            Assert.Equal(new[] { 5f, 6, 0, 0, 0, -5 }, Channel());
            Assert.True(Application.Current.Properties.ContainsKey("EQSettings_" + first.Group.Id));

            Manager.Play(second);
            eq.ResetCommand.Execute(null);
            Assert.Equal(new float[6], Channel());
            Manager.Play(first);
            Assert.Equal(new[] { 5f, 6, 0, 0, 0, -5 }, Channel());

            eq.ResetCommand.Execute(null);
            Manager.Play(second);
            Manager.Play(first);
            Assert.Equal(new float[6], Channel());
        });

        // The compressor gain (boost), then the five EQ band gains, as set on the player's output channel.
        static float[] Channel()
        {
            int Handle(string name) => (int)typeof(WMMediaPlayer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Player);
            var compressor = new CompressorParameters();
            Assert.True(Bass.FXGetParameters(Handle("_compressorHandle"), compressor));
            return Enumerable.Range(0, 5).Select(band =>
            {
                var eq = new PeakEQParameters { lBand = band };
                Assert.True(Bass.FXGetParameters(Handle("_equalizerHandle"), eq));
                return eq.fGain;
            }).Prepend(compressor.fGain).ToArray();
        }

        [Fact]
        public void PlayedCollectionsComeBackNewestFirst() => Run(async () =>
        {
            MediaStore.MusicFolder = Directory.CreateDirectory(Path.Combine(TestSetup.Root, "Music", Guid.NewGuid().ToString())).FullName;
            File.Copy(Tone(3), Path.Combine(MediaStore.MusicFolder, "a.mp3"));
            File.WriteAllLines(Path.Combine(MediaStore.MusicFolder, "Run.m3u"), new[] { "a.mp3" });
            await MusicLibraryManager.Instance.RequestLibraryAccessAsync();
            var run = MusicLibraryManager.Instance.LoadRootPlaylists().Single();
            var (first, second) = (await Mix((3, 0)), await Mix((3, 0)));

            static string Id(object collection) => (collection as MusicMix)?.Group.Id ?? ((ILibraryCollection)collection).Identifier;
            foreach (var collection in new object[] { first, run, second, first })
            {
                if (collection is MusicMix mix)
                    Manager.Play(mix);
                else
                    Manager.Play((ILibraryCollection)collection);
                await Until(async () => (await Manager.LoadHistory(1)).Select(Id).FirstOrDefault() == Id(collection));
            }
            await MusicManager.Instance.DeleteMusicMix(second); // gone from the history; the next one moves up
            Assert.Equal(new[] { first, (object)run }.Select(Id), (await Manager.LoadHistory(2)).Select(Id));
        });
    }
}
