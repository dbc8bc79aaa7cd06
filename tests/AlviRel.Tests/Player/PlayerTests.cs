// Rules of playback under the player screen's jobs, through PlayerManager and WMMediaPlayer as the
// App joins them (AppHost.Start), on the small MP3s in Data: a pause between titles, and the history
// of played collections. The BASS stand-in's output runs by the wall clock, so the tests poll.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Data.MusicLibrary;
using AlviRel.Model.WMMediaPlayer;
using Android.Provider;
using FormsPlatform;
using Xamarin.Forms;
using Xunit;
using static AlviRel.Tests.Screens.Screen;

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

        static string Tone(int seconds) => Path.Combine(AppContext.BaseDirectory, "Data", $"tone{seconds}s.mp3");

        // A custom playlist of titles of these lengths; 0 seconds is a pause of 1 s.
        static async Task<MusicMix> Mix(params int[] titles)
        {
            var mix = await MusicManager.Instance.CreateEmptyMix("Mix " + Guid.NewGuid(), MusicManager.Instance.Playlists);
            foreach (var seconds in titles)
                await mix.AddMusicMixFileAsync(seconds == 0 ? await MusicManager.Instance.GetPauseWithDuration(1) : new MusicMixFile(new Title
                {
                    Id = Guid.NewGuid().ToString(), TitleName = "Tone " + mix.MusicFiles.Count, Duration = seconds,
                    Type = TitleType.AbsolutePath, NativePath = Tone(seconds)
                }));
            return mix;
        }

        // A title's end plays the next one, a pause in between for its length.
        [Fact]
        public void AMixPlaysItsTitlesInOrder_ThroughAPause() => Run(async () =>
        {
            var mix = await Mix(3, 0, 5);
            var songs = new List<object>();
            Manager.PlayingSongChangedEvent += (s, e) => songs.Add(e.NewItem);
            Manager.Play(mix);
            var items = Enumerable.Range(0, Player.Count).Select(i => Player[i]).ToArray();
            Assert.Equal(1, Assert.IsType<WMSilenceItem>(items[1]).CurrentDuration);
            Player.CurrentItem.CurrentPosition = 2.5; // the slider's seek
            await Until(() => Player.CurrentItem == items[2] && songs.Count == 3);
            Assert.Equal<object>(mix.MusicFiles, songs);
        });

        [Fact]
        public void PlayedCollectionsComeBackNewestFirst() => Run(async () =>
        {
            MediaStore.MusicFolder = Directory.CreateDirectory(Path.Combine(TestSetup.Root, "Music", Guid.NewGuid().ToString())).FullName;
            File.Copy(Tone(3), Path.Combine(MediaStore.MusicFolder, "a.mp3"));
            File.WriteAllLines(Path.Combine(MediaStore.MusicFolder, "Run.m3u"), new[] { "a.mp3" });
            await MusicLibraryManager.Instance.RequestLibraryAccessAsync();
            var run = MusicLibraryManager.Instance.LoadRootPlaylists().Single();
            var (first, second) = (await Mix(3), await Mix(3));

            static string Id(object collection) => (collection as MusicMix)?.Group.Id ?? ((ILibraryCollection)collection).Identifier;
            foreach (var collection in new object[] { first, run, second, first })
            {
                if (collection is MusicMix mix)
                    Manager.Play(mix);
                else
                    Manager.Play((ILibraryCollection)collection);
                while ((await Manager.LoadHistory(1)).Select(Id).FirstOrDefault() != Id(collection))
                    await Task.Delay(20);
            }
            await MusicManager.Instance.DeleteMusicMix(second); // gone from the history; the next one moves up
            Assert.Equal(new[] { first, (object)run }.Select(Id), (await Manager.LoadHistory(2)).Select(Id));
        });
    }
}
