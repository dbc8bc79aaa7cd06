using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlviRel.Data.API;
using AlviRel.Data.API.Model;
using AlviRel.Data.API.Service;
using AlviRel.Data.Database;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.Model.Metadata;

namespace AlviRel.Data.Import
{
	/// <summary>
	/// Brings bought mixes (ZIP files of MP3s and a JPEG cover) into the Downloads folder and backed
	/// up playlists into the Playlists folder.
	/// </summary>
	public static class MusicMixImporter
	{
		/// <summary>
		/// Downloads an item of the download list; the mix takes the item's id.
		/// </summary>
		public static async Task ImportFromApi(DownloadListItem item, IProgress<double> progress, CancellationToken cancellationToken)
		{
			var downloader = new Downloader(cancellationToken) { ProgressHandler = progress };
			var file = await downloader.StartDownloadFromApiAsync(item.DownloadToken);
			cancellationToken.ThrowIfCancellationRequested();
			var files = await downloader.UnzipAsync(file, MusicManager.MusicDirectory);
			await AddDownloadedMix(item.Id, item.Title, TitleGroup.GroupType.Playlist, item.GetValidUntil(), files);
		}

		/// <summary>
		/// Downloads a wow-download link; a ".mix" file becomes a MyMixx mix. Name and id come from
		/// the answer's headers.
		/// </summary>
		public static async Task ImportFromCustomUrl(Uri uri, IProgress<double> progress, CancellationToken cancellationToken, Action<string> nameUpdated)
		{
			var downloader = new Downloader(cancellationToken) { ProgressHandler = progress };
			downloader.NameUpdated += (sender, name) => nameUpdated?.Invoke(name);
			var (file, id, name, isMyMix) = await downloader.StartDownloadFromServerFileAsync(uri);
			cancellationToken.ThrowIfCancellationRequested();
			if (!File.Exists(file))
			{
				return;
			}
			var files = await downloader.UnzipAsync(file, MusicManager.MusicDirectory);
			await AddDownloadedMix(id ?? Guid.NewGuid().ToString(), name ?? Path.GetFileName(uri.AbsolutePath), isMyMix ? TitleGroup.GroupType.MyMixx : TitleGroup.GroupType.Playlist, null, files);
		}

		/// <summary>
		/// Restores a playlist backed up to the shop. Titles that are not on this device are left out
		/// when importAnyway is set; otherwise they raise a KeyNotFoundException.
		/// </summary>
		public static async Task ImportPlaylist(PlaylistBackupService.PlaylistKey key, IProgress<double> progress, Func<Task<bool>> getLibraryAccess, bool importAnyway)
		{
			var (group, items, coverImageData) = await PlaylistBackupService.Instance.LoadPlaylistFromShopApi(key);
			if (group == null || items == null)
			{
				throw new InvalidDataException("The playlist could not be loaded.");
			}
			bool? libraryAccess = null;
			var titles = new List<Title>();
			foreach (var title in items)
			{
				if (title.Type == TitleType.MusicLibrary)
				{
					libraryAccess = libraryAccess ?? await getLibraryAccess();
				}
				var path = new MusicMixFile(title).SourceUri?.FullPath();
				if (title.Type == TitleType.Silence || (title.Type != TitleType.MusicLibrary || libraryAccess == true) && File.Exists(path))
				{
					titles.Add(title);
				}
			}
			if (titles.Count < items.Length && !importAnyway)
			{
				throw new KeyNotFoundException("Titles of the playlist are missing.");
			}
			if (coverImageData != null)
			{
				File.WriteAllBytes(Path.Combine(MusicManager.MusicDirectory, group.ImageName), coverImageData);
			}
			group.SyncedToApi = true;
			await AddMix(group, titles, MusicManager.Instance.Playlists);
			progress?.Report(1);
		}

		static async Task AddDownloadedMix(string id, string name, TitleGroup.GroupType type, DateTime? validUntil, List<(string id, string extension, string name)> files)
		{
			var titles = new List<Title>();
			foreach (var file in files.Where(x => x.extension != "jpg"))
			{
				var title = new Title { Id = file.id, FileExtension = file.extension, Type = TitleType.AlviRelFile };
				var metadata = MetadataStore.Instance?.ReadAudioMetadata(new MusicMixFile(title).SourceUri);
				if (metadata != null)
				{
					title.InjectMetadata(metadata);
				}
				title.TitleName = title.TitleName ?? Path.GetFileNameWithoutExtension(file.name);
				titles.Add(title);
			}
			var cover = files.Where(x => x.extension == "jpg").Select(x => x.id + "." + x.extension).FirstOrDefault();
			var existing = MusicManager.Instance.MusicMixWithIdentifier(id);
			if (existing != null)
			{
				// Not deleted: that would delete its files, which the new ones (named by content) may be.
				await MusicManager.Instance.SearchParentFolderOfMix(existing).RemoveMusicMix(existing);
			}
			var group = new TitleGroup { Id = id, Name = name, ImageName = cover, Type = type, ValidUntil = validUntil };
			await AddMix(group, titles, MusicManager.Instance.Downloads);
		}

		internal static async Task AddMix(TitleGroup group, List<Title> titles, MusicFolder folder)
		{
			await TitleRepository.SaveTitles(titles);
			await TitleGroupRepository.SaveTitleGroup(group);
			await TitleGroupRepository.SaveTitlesForGroup(group.Id, titles);
			await folder.AddMusicMix(new MusicMix(group));
		}
	}
}
