// The device music library jobs through MusicLibraryManager and MetadataStore, as the
// screens call them, on a music folder of tagged copies of Data/tone3s.mp3 per test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data.MusicLibrary;
using AlviRel.Droid;
using AlviRel.Droid.Model;
using AlviRel.Model.Metadata;
using Android.Provider;
using SkiaSharp;
using Xamarin.Forms;
using Xunit;

namespace AlviRel.Tests.Library
{
    public class LibraryTests
    {
        static MusicLibraryManager Manager => MusicLibraryManager.Instance;

        readonly string folder = Directory.CreateDirectory(Path.Combine(TestSetup.Root, "Music", Guid.NewGuid().ToString())).FullName;

        static LibraryTests()
        {
            // The app's Forms.Init finds these by their [assembly: Dependency]; the tests register them.
            DependencyService.Register<IMusicLibrary, MusicLibrary>();
            MusicLibrary.AppContext = Android.App.Application.Context;
            MetadataReader.Instance = new AndroidMetadataReader();
            MetadataStore.Instance ??= new MetadataStore(Path.Combine(TestSetup.Root, "Library", "Caches"));
        }

        public LibraryTests()
        {
            MediaStore.MusicFolder = folder;
            Manager.RequestLibraryAccessAsync().Wait();
        }

        string Song(string file, string title, string artist = null, string album = null, string tbpm = null, byte[] picture = null)
        {
            var path = Path.Combine(folder, file);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "tone3s.mp3"), path, true);
            using (var tags = TagLib.File.Create(path))
            {
                tags.Tag.Title = title;
                tags.Tag.Performers = artist == null ? new string[0] : new[] { artist };
                tags.Tag.Album = album;
                ((TagLib.Id3v2.Tag)tags.GetTag(TagLib.TagTypes.Id3v2, true)).SetTextFrame("TBPM", tbpm);
                if (picture != null)
                    tags.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(new TagLib.ByteVector(picture)) };
                tags.Save();
            }
            return path;
        }

        void ThreeSongsAndAPlaylist()
        {
            Song("a.mp3", "Bravo", "Zed", "Two", "140");
            Song("b.mp3", "alpha", "Mike", "One", "90");
            Song("c.mp3", "Charlie", "Adam", "One", "120");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not music");
            File.WriteAllLines(Path.Combine(folder, "Run.m3u"), new[] { "#EXTM3U", "c.mp3", "", Path.Combine(folder, "a.mp3") });
        }

        static string[] Names(IEnumerable<ILibraryItem> items) => items.Select(x => x.Name).ToArray();

        [Fact]
        public void LibraryShowsTitlesAlbumsAndPlaylistsInPlayOrder()
        {
            ThreeSongsAndAPlaylist();

            Assert.True(Manager.HasTitles && Manager.HasAlbums && Manager.HasPlaylists && Manager.SupportsSortingTitlesByBpm);
            Assert.Equal(new[] { "alpha", "Bravo", "Charlie" }, Names(Manager.LoadTitles()));
            Assert.Equal(new[] { "Mike", "Zed", "Adam" }, Manager.LoadTitles().Select(x => x.Artist));

            var albums = Manager.LoadAlbums();
            Assert.Equal(new[] { "One", "Two" }, albums.Select(x => x.CollectionName));
            Assert.Equal(new[] { "alpha", "Charlie" }, Names(albums[0].Items));

            var playlist = Assert.Single(Manager.LoadRootPlaylists());
            Assert.Equal("Run", playlist.CollectionName);
            Assert.Equal(new[] { "Charlie", "Bravo" }, Names(playlist.Items));
            Assert.Equal(new[] { 1, 2 }, playlist.Items.Select(x => x.CustomTrackNo));
        }

        [Theory]
        [InlineData(MusicLibraryTitlesSortOrder.TitleDesc, "Charlie,Bravo,alpha")]
        [InlineData(MusicLibraryTitlesSortOrder.ArtistAsc, "Charlie,alpha,Bravo")]
        [InlineData(MusicLibraryTitlesSortOrder.ArtistDesc, "Bravo,alpha,Charlie")]
        [InlineData(MusicLibraryTitlesSortOrder.BpmAsc, "alpha,Charlie,Bravo")]
        [InlineData(MusicLibraryTitlesSortOrder.BpmDesc, "Bravo,Charlie,alpha")]
        public void TitlesAreSortedByTitleArtistOrBpm(MusicLibraryTitlesSortOrder order, string expected)
        {
            ThreeSongsAndAPlaylist();

            Assert.Equal(expected, string.Join(",", Names(Manager.LoadTitles(order))));
        }

        [Fact]
        public async Task HiddenCollectionAndTitleStayHiddenAfterReloadAndRestart()
        {
            ThreeSongsAndAPlaylist();
            var changed = new List<string>();
            Manager.LibraryCollectionsChangedEvent += (s, e) => changed.Add("collections");
            Manager.LibraryTitlesChangedEvent += (s, e) => changed.Add("titles");

            await Manager.HideCollection(Manager.LoadRootPlaylists().Single());
            await Manager.HideItem(Manager.LoadTitles().First(x => x.Name == "alpha"));
            Manager.Reload();

            Assert.Equal(new[] { "collections", "titles", "collections", "titles" }, changed);
            foreach (var manager in new[] { Manager, new MusicLibraryManager() })
            {
                Assert.Empty(manager.LoadRootPlaylists());
                Assert.Equal(new[] { "Bravo", "Charlie" }, Names(manager.LoadTitles()));
            }
        }

        [Fact]
        public void TitleMetadataAndPreviewArtworkAreCachedUntilTheFileChanges()
        {
            using var picture = new SKBitmap(64, 32);
            var path = Song("song.mp3", "Morning", "Zed", "Day", "128", picture.Encode(SKEncodedImageFormat.Png, 100).ToArray());

            var item = Manager.LoadTitles().Single();
            Assert.Equal(("Morning", "Zed", "Day", 128), (item.Name, item.Artist, item.Album, item.BPM));
            Assert.InRange(item.Duration, 2.5, 3.5);
            Assert.True(item.HasArtwork);

            var store = new MetadataStore(Path.Combine(folder, "cache"));
            var metadata = store.ReadAudioMetadata(path);
            Assert.Equal(("Morning", "Zed", "Day", 128, true), (metadata.Title, metadata.Artist, metadata.Album, metadata.BPM, metadata.ContainedExplicitBPMValue));
            Assert.InRange(metadata.Duration, 2.5, 3.5);
            using (var preview = SKBitmap.Decode(((FileImageSource)store.ReadPreviewImageData(path)).File))
                Assert.Equal((256, 128), (preview.Width, preview.Height));

            var written = File.GetLastWriteTimeUtc(path);
            Song("song.mp3", "Evening", "Zed", "Day", "128");
            File.SetLastWriteTimeUtc(path, written);
            Assert.Equal("Morning", store.ReadAudioMetadata(path).Title);
            File.SetLastWriteTimeUtc(path, written.AddMinutes(1));
            Assert.Equal("Evening", store.ReadAudioMetadata(path).Title);
        }

        [Fact]
        public async Task WithoutLibraryAccessTheLibraryIsEmptyUntilAccessIsRequested()
        {
            ThreeSongsAndAPlaylist();
            Android.Content.Context.DataDirectory = Path.Combine(TestSetup.Root, "Device " + Guid.NewGuid()); // nothing granted there yet

            Assert.False(await Manager.HasLibraryAccessAsync());
            Assert.True(await Manager.CanRequestLibraryAccessAsync());
            Assert.False(Manager.HasTitles || Manager.HasAlbums || Manager.HasPlaylists);
            Assert.Empty(Manager.LoadTitles());
            Assert.Empty(Manager.LoadRootPlaylists());

            await Manager.RequestLibraryAccessAsync();

            Assert.True(await Manager.HasLibraryAccessAsync());
            Assert.False(await Manager.CanRequestLibraryAccessAsync());
            Assert.Equal(3, Manager.LoadTitles().Length);
        }

        [Theory]
        [InlineData(null, 0, false)]
        [InlineData("98.6 BPM", 98, true)]
        [InlineData("0", 0, true)]
        public void BpmComesFromTheDigitsOfTheTbpmTag(string tbpm, int bpm, bool explicitBpm)
        {
            var metadata = MetadataStore.Instance.ReadAudioMetadata(Song("song.mp3", "Song", tbpm: tbpm));

            Assert.Equal((bpm, explicitBpm), (metadata.BPM, metadata.ContainedExplicitBPMValue));
        }
    }
}
