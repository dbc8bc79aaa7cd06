// The catalogue jobs with the shop and the artwork: a custom playlist backed up to the shop stand-in
// while logged in and read back from it, and the number cover rendered for a playlist without one.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.API.Service;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using FormsPlatform;
using SkiaSharp;
using Xamarin.Forms;
using Xunit;
using static AlviRel.Tests.Screens.Screen;

namespace AlviRel.Tests.Catalogue
{
    public class BackupAndCoverTests
    {
        static MusicManager Manager => MusicManager.Instance;
        static PlaylistBackupService Backup => PlaylistBackupService.Instance;

        [Fact]
        public void CustomPlaylistIsBackedUpToTheShop_ReadBack_AndRemovedWithIt() => Platform.Run(async () =>
        {
            AppHost.Start();
            Assert.True((await LoginService.Instance.Login("ben@example.com", "secret2")).IsSuccess);
            try
            {
                var mix = await Manager.CreateEmptyMix("Backup " + Guid.NewGuid(), Manager.Playlists);
                await mix.AddTitleAsync(new Title { Id = Guid.NewGuid().ToString(), TitleName = "Song", Duration = 60, Type = TitleType.AbsolutePath, NativePath = "/music/song.mp3" });
                using var picture = new SKBitmap(40, 20);
                var cover = ArtworkManager.RenderSquareArtwork(picture.Encode(SKEncodedImageFormat.Png, 100).ToArray());
                Assert.True(await mix.SetCover(cover, "jpg"));
                await Until(() => mix.Group.SyncedToApi);

                var key = (await Backup.GetPlaylistsFromShopApi()).Single(x => x.Id == mix.Group.Id);
                var (group, items, coverData) = await Backup.LoadPlaylistFromShopApi(key);
                Assert.Equal((mix.Name, mix.Group.ImageName, TitleGroup.GroupType.CustomPlaylist), (group.Name, group.ImageName, group.Type));
                Assert.Equal(mix.MusicFiles.Select(x => x.Title.Id), items.Select(x => x.Id));
                Assert.Equal(cover, coverData);

                await Manager.DeleteMusicMix(mix);
                await Until(async () => !(await Backup.GetPlaylistsFromShopApi()).Any(x => x.Id == mix.Group.Id));
            }
            finally
            {
                LoginService.Instance.Logout();
            }
        });

        [Fact]
        public void PlaylistWithoutCoverGetsARenderedNumberCover() => Platform.Run(async () =>
        {
            AppHost.Start();
            var mix = await Manager.CreateEmptyMix("Cover " + Guid.NewGuid(), Manager.Playlists);

            var source = Assert.IsType<StreamImageSource>(ArtworkManager.RenderCustomPlaylistArtwork(mix));
            using var codec = SKCodec.Create(await source.Stream(CancellationToken.None));
            using var image = SKBitmap.Decode(codec);
            Assert.Equal((SKEncodedImageFormat.Png, 360, 360), (codec.EncodedFormat, image.Width, image.Height));
            Assert.NotEqual(0, image.GetPixel(180, 180).Alpha); // the embedded playlist_cover.png is drawn
        });
    }
}
