using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using AlviRel.Data.API.Service;
using AlviRel.Data.Database;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Data.MusicLibrary;
using AlviRel.Helpers;
using CalneZa.Model;

namespace AlviRel.Data
{
	/// <summary>
	/// The catalogue: the three root folders with their mixes and subfolders, kept in the database
	/// through the repositories. Every change raises MixesChangedEvent; a saved, renamed or deleted
	/// custom playlist is backed up to the shop while the user is logged in.
	/// </summary>
	public class MusicManager
	{
		public enum MusicMixesChangeType
		{
			Added,
			Removed,
			FilesChanged
		}

		public class MusicMixesChangedEventArgs : EventArgs
		{
			public MusicMix Mix { get; set; }
			public MusicFolder Folder { get; set; }
			public MusicMixesChangeType Type { get; set; }
		}

		public static MusicManager Instance { get; } = new MusicManager();

		public static string MusicDirectory => Path.Combine(FileSystemLocations.DocumentsDirectory, "Music");

		public event EventHandler<MusicMixesChangedEventArgs> MixesChangedEvent;

		public MusicFolder Playlists { get; private set; }
		public MusicFolder Downloads { get; private set; }
		public MusicFolder MyMixxRootFolder { get; private set; }

		IEnumerable<MusicFolder> RootFolders => new[] { Playlists, Downloads, MyMixxRootFolder }.Where(x => x != null);

		#region Static helpers
		/// <summary>
		/// A name is valid when it is not blank and holds no character that is illegal in a path.
		/// </summary>
		public static bool ValidateMixName(string name)
		{
			return !string.IsNullOrWhiteSpace(name) && name.IndexOfAny("<>:\"/\\|?*".ToCharArray()) < 0;
		}

		/// <summary>
		/// True when there are no tokens, or the title or the artist matches all of them as words.
		/// </summary>
		public static bool FilterMatch(MusicMixFile file, string[] tokens)
		{
			return tokens == null || file.Title.TitleName.StringWordMatchesAllTokens(tokens) || file.Title.Artist.StringWordMatchesAllTokens(tokens);
		}

		/// <summary>
		/// The MD5 of the file's content, so that the same file always gets the same name.
		/// </summary>
		public static string GetHashIdentifierForFile(string path)
		{
			using (var md5 = MD5.Create())
			using (var stream = File.OpenRead(path))
			{
				return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
			}
		}
		#endregion

		#region Folders
		public async Task ReloadGroups()
		{
			Playlists = await LoadRootFolder(Folder.FolderType.PlaylistsRoot, "Playlists").ConfigureAwait(false);
			Downloads = await LoadRootFolder(Folder.FolderType.DownloadsRoot, "Downloads").ConfigureAwait(false);
			MyMixxRootFolder = await LoadRootFolder(Folder.FolderType.MyMixxRoot, "MyMixx").ConfigureAwait(false);
			foreach (var root in RootFolders)
			{
				await root.CleanMixes().ConfigureAwait(false);
			}
		}

		static async Task<MusicFolder> LoadRootFolder(Folder.FolderType type, string name)
		{
			var folder = (await FolderRepository.GetRootFoldersWithType(type).ConfigureAwait(false)).FirstOrDefault();
			if (folder == null)
			{
				folder = new Folder { Name = name, Type = type };
				await FolderRepository.SaveFolder(folder).ConfigureAwait(false);
			}
			return new MusicFolder(folder);
		}

		public async Task SaveMusicFolder(MusicFolder folder)
		{
			await folder.SaveWithoutInvokingEvents();
			RaiseMixesChanged(null, folder, MusicMixesChangeType.Added);
		}

		public async Task<MusicFolder> CreateEmptyMixGroup(string name, MusicFolder parent)
		{
			var folder = new MusicFolder(new Folder { Name = name, Type = Folder.FolderType.Sub });
			await FolderRepository.SaveFolder(folder.MyFolder);
			await parent.AddSubFolder(folder);
			return folder;
		}

		public async Task DeleteMusicFolder(MusicFolder folder)
		{
			await folder.ClearMusicMixFiles(false);
			await FolderRepository.DeleteEmptyFolder(folder.MyFolder.Id);
			var parent = SearchParentFolderOfFolder(folder);
			if (parent != null)
			{
				await parent.RemoveSubFolder(folder, false);
				await SaveMusicFolder(parent);
			}
			RaiseMixesChanged(null, folder, MusicMixesChangeType.Removed);
		}

		public MusicFolder SearchParentFolderOfMix(MusicMix mix)
		{
			return RootFolders.Select(x => x.SearchParentFolderOfMix(mix)).FirstOrDefault(x => x != null);
		}

		public MusicFolder SearchParentFolderOfFolder(MusicFolder folder)
		{
			return RootFolders.Select(x => x.SearchParentFolderOfFolder(folder)).FirstOrDefault(x => x != null);
		}
		#endregion

		#region Mixes
		public async Task<MusicMix> CreateEmptyMix(string name, MusicFolder folder)
		{
			var mix = new MusicMix(new TitleGroup { Name = name, Type = TitleGroup.GroupType.CustomPlaylist });
			await TitleGroupRepository.SaveTitleGroup(mix.Group);
			await folder.AddMusicMix(mix, false);
			await folder.SaveWithoutInvokingEvents();
			RaiseMixesChanged(mix, folder, MusicMixesChangeType.Added);
			return mix;
		}

		public async Task SaveMix(MusicMix mix)
		{
			var titles = mix.MusicFiles.Select(x => x.Title).ToList();
			if (mix.Group.Type == TitleGroup.GroupType.CustomPlaylist)
			{
				mix.Group.SyncedToApi = false;
				_saves++;
			}
			await TitleRepository.SaveTitles(titles);
			await TitleGroupRepository.SaveTitleGroup(mix.Group);
			await TitleGroupRepository.SaveTitlesForGroup(mix.Group.Id, titles);
			RaiseMixesChanged(mix, SearchParentFolderOfMix(mix), MusicMixesChangeType.FilesChanged);
			if (mix.Group.Type == TitleGroup.GroupType.CustomPlaylist)
			{
				BackupPlaylists().FireAndForgetAsync();
			}
		}

		public Task RenameMusicMix(MusicMix mix, string name)
		{
			mix.Group.Name = name;
			return SaveMix(mix);
		}

		/// <summary>
		/// Deletes the mix with its links and the titles and files that no other mix uses.
		/// </summary>
		public async Task DeleteMusicMix(MusicMix mix, bool invokeEvents = true)
		{
			var parent = SearchParentFolderOfMix(mix);
			if (parent != null && mix.Group.Type != TitleGroup.GroupType.FolderPrivateTitleGroup)
			{
				await parent.RemoveMusicMix(mix, invokeEvents);
			}
			await TitleGroupRepository.DeleteTitleGroup(mix.Group.Id);
			foreach (var title in await TitleRepository.CleanTitles())
			{
				var path = title.Type == TitleType.AlviRelFile ? new MusicMixFile(title).SourceUri.FullPath() : null;
				if (path != null && File.Exists(path))
				{
					File.Delete(path);
				}
			}
			if (mix.Group.Type == TitleGroup.GroupType.CustomPlaylist && PlaylistBackupService.IsAuthorized)
			{
				PlaylistBackupService.Instance.RemovePlaylistFromShopApi(mix).FireAndForgetAsync();
			}
			if (invokeEvents)
			{
				RaiseMixesChanged(mix, parent, MusicMixesChangeType.Removed);
			}
		}

		public MusicMix MusicMixForFile(MusicMixFile file)
		{
			return RootFolders.Select(x => x.MixForFile(file)).FirstOrDefault(x => x != null);
		}

		public MusicMix MusicMixWithIdentifier(string identifier)
		{
			return RootFolders.Select(x => x.MusicMixWithIdentifier(identifier)).FirstOrDefault(x => x != null);
		}

		public List<MusicMix> AllMusicMixesWithType(TitleGroup.GroupType type)
		{
			return RootFolders.SelectMany(x => x.MusicMixesWithType(type)).ToList();
		}

		public List<MusicMixFile> SearchMyMixxFiles(string filter)
		{
			var tokens = filter?.Split(' ');
			return AllMusicMixesWithType(TitleGroup.GroupType.MyMixx).SelectMany(x => x.MusicFiles).Where(x => FilterMatch(x, tokens)).ToList();
		}

		// One backup at a time, as the service skips a call while one runs. A backup marks nothing
		// synced when a playlist was saved while it ran: it may have sent the state before that save,
		// and the backup queued by that save sends the new state and marks it.
		static readonly TaskQueue BackupQueue = new TaskQueue();
		int _saves;

		Task BackupPlaylists() => BackupQueue.Enqueue(async () =>
		{
			if (!PlaylistBackupService.IsAuthorized)
			{
				return;
			}
			var saves = _saves;
			var synced = await PlaylistBackupService.Instance.BackupPlaylistsToShopApi(AllMusicMixesWithType(TitleGroup.GroupType.CustomPlaylist));
			if (saves != _saves)
			{
				return;
			}
			foreach (var mix in synced ?? Enumerable.Empty<MusicMix>())
			{
				mix.Group.SyncedToApi = true;
				await TitleGroupRepository.SaveTitleGroup(mix.Group);
			}
		});
		#endregion

		#region Files
		public async Task<MusicMixFile> CreateMixFile(ILibraryItem item)
		{
			if (item?.ItemUri == null)
			{
				return null;
			}
			var title = await TitleRepository.GetTitleWithIdentifier(item.Identifier) ?? new Title { Id = item.Identifier, Type = TitleType.MusicLibrary };
			title.TitleName = item.Name;
			title.Artist = item.Artist;
			title.Album = item.Album;
			title.Duration = item.Duration;
			title.BPM = item.BPM;
			title.TitleNo = item.CustomTrackNo;
			title.NativePath = item.ItemUri.FullPath();
			await TitleRepository.SaveTitles(new[] { title });
			return new MusicMixFile(title);
		}

		public async Task<MusicMixFile> GetPauseWithDuration(double duration)
		{
			return new MusicMixFile(await TitleRepository.GetSilenceTitleWithDuration(duration));
		}

		public Task<TitleUserComment[]> MixFileGetComments(MusicMixFile file)
		{
			return TitleRepository.GetTitleUserComments(file.Title.Id);
		}

		public async Task MixFileSetComment(MusicMixFile file, string comment, int? position = null)
		{
			await TitleRepository.SetTitleUserComment(file.Title.Id, comment, position);
			RaiseMixesChanged(MusicMixForFile(file), null, MusicMixesChangeType.FilesChanged);
		}
		#endregion

		void RaiseMixesChanged(MusicMix mix, MusicFolder folder, MusicMixesChangeType type)
		{
			MixesChangedEvent?.Invoke(this, new MusicMixesChangedEventArgs { Mix = mix, Folder = folder, Type = type });
		}
	}
}
