/*
 * Picks or builds cover images for music mixes and library collections as Xamarin.Forms
 * ImageSources, falling back to the bundled "cover" or "wowfolder" images. A mix cover comes first
 * from an image file in the music directory. Custom playlists without one get a rendered cover
 * showing their one-based position in the name-sorted playlist list. Preview images from the
 * platform IMetadataReader are cached on disk under an MD5-derived name, and RenderSquareArtwork
 * center-crops raw image bytes to a 360 by 360 JPEG.
 */
using System;
using System.IO;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Interface;
using AlviRel.Data.Model;
using AlviRel.EmbeddedResources;
using AlviRel.Helpers;
using Xamarin.Forms;
using System.Linq;
using SkiaSharp;
using AlviRel.Data.API.Service;
using AlviRel.Services;

namespace AlviRel.Data
{
	public class ArtworkManager
	{
		public static String ImageCacheDirectory => Path.Combine(FileSystemLocations.LibraryDirectory, "Caches");

		/// <summary>
		/// Returns a path only when the group names an image and that file exists under
		/// MusicManager.MusicDirectory; otherwise null.
		/// </summary>
		public static String GetFilePathForCover(MusicMix mix)
		{
			if (String.IsNullOrEmpty(mix.Group.ImageName))
				return null;

			var path = Path.Combine(MusicManager.MusicDirectory, mix.Group.ImageName);
			if (File.Exists(path))
				return path;

			return null;
		}

		/// <summary>
		/// For folder groups, if the first file's title also appears in the SearchMyMixxFiles(null)
		/// results, the matching mix replaces the folder so its cover is used. The lookup order is
		/// cover file, then rendered playlist cover, then the default. A playlist render that
		/// returns null is passed through as null.
		/// </summary>
		public static ImageSource GetMusicMixArtwork(MusicMix mix)
		{
			ImageSource artwork = ImageSource.FromFile("cover");

			if (mix.Group.Type == TitleGroup.GroupType.FolderPrivateTitleGroup)
			{
				artwork = ImageSource.FromFile("wowfolder");
				// set folder title cover if title is available in Wow Music
				var firstMusicFile = mix.MusicFiles.Count > 0 ? mix.MusicFiles[0] : null;
				MusicMixFile wowEntryForLocalTitle = null;
				if (firstMusicFile != null)
				{
					wowEntryForLocalTitle = MusicManager.Instance.SearchMyMixxFiles(null).FirstOrDefault(x => x.Title.Id == firstMusicFile.Title.Id);
					if (wowEntryForLocalTitle != null)
						mix = MusicManager.Instance.MusicMixForFile(wowEntryForLocalTitle) ?? mix;
				}
			}

			var path = GetFilePathForCover(mix);
			if (path != null)
				return ImageSource.FromFile(path);

			// Try building mix cover from titles
			if (mix.Group.Type == TitleGroup.GroupType.CustomPlaylist)
				return RenderCustomPlaylistArtwork(mix);

			return artwork;
		}

		/// <summary>
		/// Returns the artwork for the given library collection,
		/// or the default cover if the collection has no artwork.
		/// </summary>
		/// <param name="libraryCollection"></param>
		/// <returns></returns>
		public static ImageSource GetLibraryCollectionArtwork(MusicLibrary.ILibraryCollection libraryCollection)
		{
			// directly use
			if (libraryCollection.Artwork != null)
				return libraryCollection.Artwork;

			return ImageSource.FromFile("cover");
		}

		public ImageSource ReadPreviewImageData(String path)
		{
			return ReadPreviewImageData(UriAdditions.UriFromAbsolutePath(path));
		}

		public ImageSource ReadPreviewImageData(Uri uri)
		{
			// Hashing the full URI string gives a fixed-length name with no path characters: 32
			// hex digits plus ".dat".
			var cachedFilename = $"{StringAdditions.CreateMD5(uri.ToString())}.dat";
			var cachedFilepath = Path.Combine(ImageCacheDirectory, cachedFilename);

			// is in cache, use the cache
			if (File.Exists(cachedFilepath))
			{
				return ImageSource.FromFile(cachedFilepath);
			}

			// not in cache, read and cache
			var metadataReader = DependencyService.Get<IMetadataReader>();
			var imageData = metadataReader.ReadPreviewImageData(uri);
			// When there is no data, nothing is cached, so the next call asks the reader again.
			if (imageData == null)
				return null;

			File.WriteAllBytes(cachedFilepath, imageData);

			return ImageSource.FromFile(cachedFilepath);
		}

		public static ImageSource RenderCustomPlaylistArtwork(MusicMix mix)
		{
			if (mix.Group.Type != TitleGroup.GroupType.CustomPlaylist)
				return null;

			var playlists = MusicManager.Instance.AllMusicMixesWithType(TitleGroup.GroupType.CustomPlaylist);

			// Sorting by lowercased name decides the number shown: playlists "rock", "Ambient" and
			// "jazz" sort to Ambient, jazz, rock, so "rock" gets 3.
			playlists.Sort((x, y) => x.Name.ToLowerInvariant().CompareTo(y.Name.ToLowerInvariant()));
			var index = playlists.IndexOf(playlists.Where(x => x.Group.Id.Equals(mix.Group.Id)).FirstOrDefault());

			//Recreated ColorMarker number with SKBitmap which has similar performance to RenderTargetBitmap
			if (index >= 0)
			{
				var number = (index + 1).ToString();
				var imageInfo = new SKImageInfo(360, 360, SKImageInfo.PlatformColorType, SKAlphaType.Premul);

				var s = EmbeddedResourceLoader.LoadResourceWithNameAsStream("playlist_cover.png");
				if (s is null)
				{
					return null;
				}

				using (var stream = new SKManagedStream(s, true))
				using (var loadedBitmap = SKBitmap.Decode(stream))
				using (var surface = new SKBitmap(imageInfo.Width, imageInfo.Height))
				using (var canvas = new SKCanvas(surface))
				using (var paint = new SKPaint
				{
					Color = new SKColor(255, 255, 255),
					FakeBoldText = true,
					IsAntialias = true,
					TextSize = 60.0f,
					TextAlign = SKTextAlign.Left
				})
				{
					SKRect textBounds = new SKRect();
					// The number is measured before drawing so it can be right-aligned. With x =
					// 360 - 32 - width - left, the right edge of the text sits 32 pixels in from
					// the edge, and y = 372 - height sets the baseline.
					var _ = paint.MeasureText(number, ref textBounds);
					canvas.Clear();
					// If the embedded image fails to decode, the surface stays cleared and no
					// number is drawn.
					if (loadedBitmap != null)
					{
						using (var resizedLoadedBitmap = loadedBitmap.Resize(new SKImageInfo(imageInfo.Width, imageInfo.Height), SKFilterQuality.Medium))
							canvas.DrawBitmap(resizedLoadedBitmap, 0, 0);

						canvas.DrawText(number, imageInfo.Width - 32 - textBounds.Width - textBounds.Left, imageInfo.Height + 12 - textBounds.Height, paint);
					}

					using var image = SKImage.FromBitmap(surface);
					using var data = image.Encode();
					// The encoded bytes are copied out before the SkiaSharp objects are disposed,
					// and the lambda opens a new MemoryStream over them on each read.
					var bytes = data.ToArray();

					return ImageSource.FromStream(() => new MemoryStream(bytes));
				}
			}

			return null;
		}

		public static byte[] RenderSquareArtwork(byte[] rawImageData)
		{
			if (rawImageData is null)
			{
				return null;
			}

			var imageInfo = new SKImageInfo(360, 360, SKImageInfo.PlatformColorType, SKAlphaType.Premul);

			using (var loadedBitmap = SKBitmap.Decode(rawImageData))
			using (var cpBitmap = new SKBitmap(imageInfo.Width, imageInfo.Height))
			using (var canvas = new SKCanvas(cpBitmap))
			{
				canvas.Clear();
				// The scaled image always covers the 360 by 360 canvas and is centered, so the
				// overflow is cropped. A 720×360 source has aspect 2, scales to 720×360 and is
				// drawn at x = -180. A 360×720 source has aspect 0.5, scales to 360×720 and is
				// drawn at y = -180.
				var aspectRatio = (double)loadedBitmap.Width / (double)loadedBitmap.Height;
				var scaledWidth = (int)(aspectRatio * imageInfo.Width);
				var scaledHeight = imageInfo.Height;
				if (aspectRatio < 1)
				{
					scaledWidth = imageInfo.Width;
					scaledHeight = (int)(imageInfo.Height / aspectRatio);
				}
				using (var resizedLoadedBitmap = loadedBitmap.Resize(new SKImageInfo(scaledWidth, scaledHeight), SKFilterQuality.High))
					canvas.DrawBitmap(resizedLoadedBitmap, (imageInfo.Width - scaledWidth) / 2f, (imageInfo.Height - scaledHeight) / 2f);


				using var image = SKImage.FromBitmap(cpBitmap);
				using var data = image.Encode(SKEncodedImageFormat.Jpeg, 75);
				return data.ToArray();
			}
		}
	}
}
