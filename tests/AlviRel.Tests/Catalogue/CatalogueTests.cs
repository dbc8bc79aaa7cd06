// The catalogue jobs through MusicManager and TempoManager, as the screens call them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.Database;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using Xunit;
using static AlviRel.Data.MusicManager;

namespace AlviRel.Tests.Catalogue
{
    public class CatalogueTests
    {
        static MusicManager Manager => MusicManager.Instance;

        public CatalogueTests()
        {
            Xamarin.Forms.Application.Current ??= new Xamarin.Forms.Application();
            Directory.CreateDirectory(MusicManager.MusicDirectory);
            Manager.ReloadGroups().Wait();
        }

        static Title NewTitle(string name, string artist = "Artist") =>
            new Title { Id = Guid.NewGuid().ToString(), TitleName = name, Artist = artist, Duration = 60, Type = TitleType.AbsolutePath, NativePath = "/music/" + name + ".mp3" };

        static List<MusicMixesChangedEventArgs> RecordEvents()
        {
            var events = new List<MusicMixesChangedEventArgs>();
            Manager.MixesChangedEvent += (s, e) => events.Add(e);
            return events;
        }

        static async Task<MusicMix> Reloaded(MusicMix mix)
        {
            await Manager.ReloadGroups();
            return Manager.MusicMixWithIdentifier(mix.Group.Id);
        }

        [Fact]
        public async Task PlaylistIsCreatedRenamedFilledReorderedAndDeleted()
        {
            var events = RecordEvents();
            var mix = await Manager.CreateEmptyMix("Run " + Guid.NewGuid(), Manager.Playlists);
            Assert.Contains(events, e => e.Mix == mix && e.Type == MusicMixesChangeType.Added);

            Assert.False(MusicManager.ValidateMixName("a/b"));
            Assert.False(MusicManager.ValidateMixName("  "));
            await Manager.RenameMusicMix(mix, "Morning run");

            foreach (var name in new[] { "One", "Two", "Three" })
                await mix.AddTitleAsync(NewTitle(name));
            await mix.MoveMusicMixFile(2, 0);
            await mix.MoveMusicMixFile(0, 1);
            await mix.InsertMusicMixFileAsync(1, await Manager.GetPauseWithDuration(5));

            var loaded = await Reloaded(mix);
            Assert.Equal("Morning run", loaded.Name);
            Assert.Equal(new[] { "One", "PAUSE 5s", "Three", "Two" }, loaded.MusicFiles.Select(x => x.Title.TitleName));
            Assert.Equal(TitleType.Silence, loaded.MusicFiles[1].Title.Type);
            Assert.Equal(3, loaded.MusicFiles[2].TitleNo);

            await Manager.DeleteMusicMix(loaded);
            Assert.Contains(events, e => e.Mix == loaded && e.Type == MusicMixesChangeType.Removed);
            Assert.Null(await Reloaded(mix));
            Assert.Null(await TitleRepository.GetTitleWithIdentifier(loaded.MusicFiles[0].Title.Id));
        }

        [Fact]
        public async Task FolderIsCreatedMovedAndDeletedOnlyWhenEmpty()
        {
            var events = RecordEvents();
            var folder = await Manager.CreateEmptyMixGroup("Folder " + Guid.NewGuid(), Manager.Playlists);
            var target = await Manager.CreateEmptyMixGroup("Target " + Guid.NewGuid(), Manager.Playlists);
            Assert.Contains(events, e => e.Folder == Manager.Playlists && e.Type == MusicMixesChangeType.Added);

            await Manager.Playlists.RemoveSubFolder(folder);
            await target.AddSubFolder(folder);
            var mix = await Manager.CreateEmptyMix("Inside", folder);
            Assert.False(folder.IsEmpty);

            await Manager.ReloadGroups();
            var movedTarget = Manager.Playlists.SubFolders.Single(x => x.MyFolder.Id == target.MyFolder.Id);
            var moved = Assert.Single(movedTarget.SubFolders);
            Assert.Equal(mix.Group.Id, Assert.Single(moved.MusicMixes).Group.Id);

            await Manager.DeleteMusicMix(moved.MusicMixes[0]);
            Assert.True(moved.IsEmpty);
            await Manager.DeleteMusicFolder(moved);
            Assert.Contains(events, e => e.Folder == moved && e.Mix == null && e.Type == MusicMixesChangeType.Removed);
            await Manager.ReloadGroups();
            Assert.Empty(Manager.Playlists.SubFolders.Single(x => x.MyFolder.Id == target.MyFolder.Id).SubFolders);
        }

        [Fact]
        public async Task CommentsOnAFileAndOnAMixAreKept()
        {
            var mix = await Manager.CreateEmptyMix("Commented", Manager.Playlists);
            await mix.AddTitleAsync(NewTitle("Song"));
            var file = mix.MusicFiles[0];
            var events = RecordEvents();

            await Manager.MixFileSetComment(file, "slow start");
            await Manager.MixFileSetComment(file, "chorus", 30);
            Assert.Contains(events, e => e.Mix == mix && e.Type == MusicMixesChangeType.FilesChanged);
            Assert.Equal(new[] { "slow start", "chorus" }, (await Manager.MixFileGetComments(file)).Select(x => x.UserComment));

            mix.Group.UserComment = "for Mondays";
            await Manager.SaveMix(mix);
            Assert.Equal("for Mondays", (await Reloaded(mix)).Group.UserComment);
        }

        [Fact]
        public async Task MyMixxFilesAndMixesAreFoundByTokens()
        {
            var mixx = await Manager.CreateEmptyMix("Spin class", Manager.Downloads);
            mixx.Group.Type = TitleGroup.GroupType.MyMixx;
            await mixx.AddTitleAsync(NewTitle("Night drive", "Tiger Lane"));
            await mixx.AddTitleAsync(NewTitle("Sunrise", "Other"));

            Assert.Equal(new[] { "Night drive" }, Manager.SearchMyMixxFiles("tiger").Where(x => x.Title.Id == mixx.MusicFiles[0].Title.Id || x.Title.Id == mixx.MusicFiles[1].Title.Id).Select(x => x.Title.TitleName));
            Assert.Contains(Manager.SearchMyMixxFiles(null), x => x.Title.TitleName == "Sunrise");
            Assert.False(MusicManager.FilterMatch(mixx.MusicFiles[0], new[] { "tig" }));
            Assert.True(MusicManager.FilterMatch(mixx.MusicFiles[0], new[] { "NIGHT", "drive" }));
            Assert.Contains(mixx, Manager.AllMusicMixesWithType(TitleGroup.GroupType.MyMixx));
            Assert.Same(mixx, Manager.MusicMixForFile(mixx.MusicFiles[1]));
        }

        [Fact]
        public async Task TargetAndFileTempoAreSetAndReset()
        {
            var item = Guid.NewGuid().ToString();
            var changed = new List<string>();
            TempoManager.Instance.TargetTempoChangedEvent += (s, e) => changed.Add(e.ItemIdentifier);

            await TempoManager.Instance.SetFileTempoAsync(item, 100);
            Assert.Equal(100, await TempoManager.Instance.GetFileTempoAsync(null, item, isFreeContent: false));
            await TempoManager.Instance.SetTargetTempoAsync("mix", item, 120);
            Assert.Equal(120, TempoManager.Instance.GetTargetTempo("mix", item, null));
            Assert.Equal(100, TempoManager.Instance.GetTargetTempo("other", item, null));
            await TempoManager.Instance.SetTargetTempoAsync("mix", item, 0);
            Assert.Equal(100, TempoManager.Instance.GetTargetTempo("mix", item, null));
            Assert.Equal(new[] { item, item }, changed.Where(x => x == item));
        }
    }
}
