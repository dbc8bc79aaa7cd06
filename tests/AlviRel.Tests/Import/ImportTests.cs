// The import jobs through MusicMixImporter and MigrationService, as the screens and App.OnStart call
// them, against the shop server stand-in: a bought mix, a wow-download link, a backed-up playlist
// and mixes that no folder holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.API.Exceptions;
using AlviRel.Data.API.Model;
using AlviRel.Data.API.Service;
using AlviRel.Data.Database;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Import;
using AlviRel.Data.Interface;
using AlviRel.Data.Model;
using AlviRel.Droid.Model;
using AlviRel.Helpers;
using AlviRel.Model.Metadata;
using AlviRel.Services;
using Dependency.Droid.Services;
using FormsPlatform;
using Xamarin.Forms;
using Xunit;

namespace AlviRel.Tests.Import
{
    public class ImportTests
    {
        static MusicManager Manager => MusicManager.Instance;
        static string Tone(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

        sealed class Progress : IProgress<double>
        {
            public readonly List<double> Values = new List<double>();
            public Action OnReport;
            public void Report(double value) { Values.Add(value); OnReport?.Invoke(); }
        }

        sealed class LittleSpace : IStorage
        {
            public ulong GetFreeDiskspace(string path) => 1000;
        }

        // Each test: a fresh Application, anna logged in, the catalogue loaded, and the storage and tag
        // reader that the Android head sets up.
        static void Run(Func<Task> test) => Platform.Run(async () =>
        {
            Shop.Start();
            Shop.NewApplication();
            DependencyService.Register<IStorage, StorageAndroid>();
            MetadataReader.Instance = new AndroidMetadataReader();
            MetadataStore.Instance ??= new MetadataStore(Path.Combine(FileSystemLocations.LibraryDirectory, "Caches"));
            Assert.True((await LoginService.Instance.Login("anna@example.com", "secret1")).IsSuccess);
            await Manager.ReloadGroups();
            await test();
        });

        // Another test may have brought in the mix with this id already.
        static async Task Forget(string id)
        {
            var mix = Manager.MusicMixWithIdentifier(id);
            if (mix != null)
                await Manager.DeleteMusicMix(mix);
        }

        [Fact]
        public void BoughtMix_LandsInDownloads_ACancelledOrTooBigOneLeavesNothing() => Run(async () =>
        {
            await Forget("1001");
            await DownloadListService.Instance.Update();
            var item = DownloadListService.Instance.Downloads.Single(x => x.Id == "1001");
            var cts = new CancellationTokenSource();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => MusicMixImporter.ImportFromApi(item, new Progress { OnReport = cts.Cancel }, cts.Token));
            DependencyService.RegisterSingleton<IStorage>(new LittleSpace());
            await Assert.ThrowsAsync<DiskSpaceException>(() => MusicMixImporter.ImportFromApi(item, null, CancellationToken.None));
            DependencyService.Register<IStorage, StorageAndroid>();
            var noFile = new DownloadListItem { Id = "1002", DownloadToken = "anna-winter-mix" }; // the server has no file for it: 404
            await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => MusicMixImporter.ImportFromApi(noFile, null, CancellationToken.None));
            Assert.Null(await DownloadListService.Instance.DownloadItem(noFile.DownloadToken));
            Assert.Null(Manager.MusicMixWithIdentifier("1001"));
            Assert.Empty(Directory.GetFiles(Path.Combine(FileSystemLocations.DocumentsDirectory, "dlTemp")));

            var progress = new Progress();
            await MusicMixImporter.ImportFromApi(item, progress, CancellationToken.None);
            Assert.NotEmpty(progress.Values);
            await Manager.ReloadGroups();
            var mix = Manager.Downloads.MusicMixWithIdentifier("1001");
            Assert.Equal(("Summer Mix", TitleGroup.GroupType.Playlist), (mix.Name, mix.Group.Type));
            Assert.Equal(new[] { ("Warm Up", 120), ("Cool Down", 90) }, mix.MusicFiles.Select(x => (x.Title.TitleName, x.Title.BPM)));
            Assert.All(mix.MusicFiles, x => Assert.True(File.Exists(x.SourceUri.FullPath())));
            Assert.True(File.Exists(Path.Combine(MusicManager.MusicDirectory, mix.Group.ImageName)));
        });

        [Fact]
        public void WowDownloadLink_OnlyFromTheShop_TakesIdNameAndKindFromTheHeaders() => Run(async () =>
        {
            var e = await Assert.ThrowsAsync<Exception>(() =>
                MusicMixImporter.ImportFromCustomUrl(new Uri("wow-download://files.example.evil.test/downloads/spin-class.mix"), null, CancellationToken.None, null));
            Assert.Equal("Invalid URI", e.Message);

            var mix = new { link = "spin-class.mix", id = "2001", name = "Spin Class", type = TitleGroup.GroupType.MyMixx };
            var zip = new { link = "summer-special.zip", id = "2002", name = "Summer Special", type = TitleGroup.GroupType.Playlist };
            foreach (var expected in new[] { mix, zip, mix }) // the same link again replaces its mix
            {
                string shown = null;
                await MusicMixImporter.ImportFromCustomUrl(new Uri("wow-download://files.example/downloads/" + expected.link), null, CancellationToken.None, x => shown = x);
                var imported = Manager.Downloads.MusicMixWithIdentifier(expected.id);
                Assert.Equal((expected.name, expected.name, expected.type), (shown, imported.Name, imported.Group.Type));
                Assert.All(imported.MusicFiles, x => Assert.True(File.Exists(x.SourceUri.FullPath())));
                Assert.NotEmpty(imported.MusicFiles);
            }
        });

        [Fact]
        public void BackedUpPlaylist_IsRestored_MissingTitlesOnlyWhenImportedAnyway() => Run(async () =>
        {
            var present = Path.Combine(TestSetup.Root, "present.mp3");
            File.Copy(Tone("tone3s.mp3"), present, true);
            var mix = new MusicMix(new TitleGroup { Id = Guid.NewGuid().ToString(), Name = "Backed up", Type = TitleGroup.GroupType.CustomPlaylist });
            foreach (var path in new[] { present, Path.Combine(TestSetup.Root, "missing.mp3") })
                await mix.AddTitleAsync(new Title { Id = path.CreateMD5(), TitleName = Path.GetFileName(path), Type = TitleType.AbsolutePath, NativePath = path }, false);
            Assert.True(await PlaylistBackupService.Instance.BackupPlaylistToShopApi(mix));
            var key = (await PlaylistBackupService.Instance.GetPlaylistsFromShopApi()).Single(x => x.Id == mix.Group.Id);

            Func<Task<bool>> access = () => Task.FromResult(true);
            await Assert.ThrowsAsync<KeyNotFoundException>(() => MusicMixImporter.ImportPlaylist(key, null, access, false));
            Assert.Null(Manager.MusicMixWithIdentifier(mix.Group.Id));
            await MusicMixImporter.ImportPlaylist(key, null, access, true);
            var restored = Manager.Playlists.MusicMixWithIdentifier(mix.Group.Id);
            Assert.Equal(("Backed up", true), (restored.Name, restored.Group.SyncedToApi));
            Assert.Equal(new[] { "present.mp3" }, restored.MusicFiles.Select(x => x.Title.TitleName));
        });

        [Fact]
        public void LostMixes_GoBackToDownloadsOrPlaylists() => Run(async () =>
        {
            var bought = new TitleGroup { Name = "Lost mix", Type = TitleGroup.GroupType.MyMixx };
            var custom = new TitleGroup { Name = "Lost playlist", Type = TitleGroup.GroupType.CustomPlaylist };
            await TitleGroupRepository.SaveTitleGroup(bought);
            await TitleGroupRepository.SaveTitleGroup(custom);
            await MigrationService.ReassignLostMixesIfNecessary();
            await Manager.ReloadGroups();
            Assert.NotNull(Manager.Downloads.MusicMixWithIdentifier(bought.Id, false));
            Assert.NotNull(Manager.Playlists.MusicMixWithIdentifier(custom.Id, false));
        });
    }
}
