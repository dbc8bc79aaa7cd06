using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.API.Service;
using AlviRel.Data.Database;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Import;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.Model.Legacy.Mixes;
using AlviRel.Model.Legacy.Playlists;
using AlviRel.Model.Metadata;

namespace AlviRel.Services
{
	/// <summary>
	/// Brings the mixes and playlists of older versions into the catalogue, once: each legacy mix
	/// becomes a Downloads mix with a temporary id (its files moved into the music directory), each
	/// legacy playlist a custom playlist; the legacy folder or file is removed afterwards. Once the
	/// download list is loaded, a migrated mix takes the id of the download with its name.
	/// </summary>
	public static class MigrationService
	{
		public static bool CanMigrate()
		{
			return LegacyMixManager.Instance.MixDirectories.Count > 0 || LegacyPlaylistManager.Instance.Playlists.Count > 0;
		}

		static Task migration = Task.CompletedTask;

		public static Task MigrateAsync()
		{
			return migration = Migrate();
		}

		static async Task Migrate()
		{
			var migratedFiles = new Dictionary<string, Title>();
			foreach (var directory in LegacyMixManager.Instance.MixDirectories.ToList())
			{
				var titles = new List<Title>();
				foreach (var file in Directory.GetFiles(directory, "*.mp3").OrderBy(x => x, StringComparer.Ordinal))
				{
					var title = NewTitle(MoveToMusicDirectory(file), TitleType.AlviRelFile, file);
					migratedFiles[Path.GetRelativePath(LegacyMixManager.Instance.MixesDirectory, file)] = title;
					titles.Add(title);
				}
				var cover = Path.Combine(directory, "cover.jpg");
				var group = new TitleGroup
				{
					Id = Guid.NewGuid().ToString(),
					HasTemporaryId = true,
					Name = Path.GetFileName(directory),
					ImageName = File.Exists(cover) ? MoveToMusicDirectory(cover) + ".jpg" : null,
					Type = TitleGroup.GroupType.Playlist
				};
				await MusicMixImporter.AddMix(group, titles, MusicManager.Instance.Downloads);
				Directory.Delete(directory, true);
				LegacyMixManager.Instance.MixDirectories.Remove(directory);
			}
			foreach (var playlist in LegacyPlaylistManager.Instance.Playlists.ToList())
			{
				var titles = new List<Title>();
				foreach (var (source, path) in playlist.Entries)
				{
					if (source != SourceType.AlviRelFile)
					{
						titles.Add(NewTitle(path.CreateMD5(), source == SourceType.MusicLibrary ? TitleType.MusicLibrary : TitleType.AbsolutePath, path));
					}
					else if (migratedFiles.TryGetValue(path, out var title))
					{
						titles.Add(title);
					}
				}
				var group = new TitleGroup { Name = playlist.Name, Type = TitleGroup.GroupType.CustomPlaylist };
				await MusicMixImporter.AddMix(group, titles, MusicManager.Instance.Playlists);
				File.Delete(playlist.FilePath);
				LegacyPlaylistManager.Instance.Playlists.Remove(playlist);
			}
		}

		/// <summary>
		/// Puts title groups that no folder holds back into Downloads (bought mixes) or Playlists.
		/// </summary>
		public static async Task ReassignLostMixesIfNecessary()
		{
			foreach (var group in await FolderRepository.GetTitleGroupsWithoutFolder())
			{
				if (group.Type == TitleGroup.GroupType.CustomPlaylist)
				{
					await MusicManager.Instance.Playlists.AddMusicMix(new MusicMix(group));
				}
				else if (group.Type == TitleGroup.GroupType.Playlist || group.Type == TitleGroup.GroupType.MyMixx)
				{
					await MusicManager.Instance.Downloads.AddMusicMix(new MusicMix(group));
				}
			}
		}

		/// <summary>Asked once the download list is loaded; waits for a migration that is still running.</summary>
		public static async Task<bool> MigratedMixesNeedIdUpdate()
		{
			await Task.WhenAny(migration);
			return MigratedMixes().Any();
		}

		/// <summary>
		/// A migrated mix whose name is a download's title takes that download's id, unless a mix
		/// has that id already.
		/// </summary>
		public static async Task UpdateMigratedMixes()
		{
			var downloads = DownloadListService.Instance.Downloads ?? new Data.API.Model.DownloadListItem[0];
			foreach (var mix in MigratedMixes())
			{
				var item = downloads.FirstOrDefault(x => x.Title == mix.Name);
				if (item == null || MusicManager.Instance.MusicMixWithIdentifier(item.Id) != null)
				{
					continue;
				}
				var folder = MusicManager.Instance.SearchParentFolderOfMix(mix);
				var titles = mix.MusicFiles.Select(x => x.Title).ToList();
				await folder.RemoveMusicMix(mix, false);
				await TitleGroupRepository.DeleteTitleGroup(mix.Group.Id);
				mix.Group.Id = item.Id;
				mix.Group.HasTemporaryId = false;
				await MusicMixImporter.AddMix(mix.Group, titles, folder);
			}
		}

		static List<MusicMix> MigratedMixes()
		{
			return MusicManager.Instance.AllMusicMixesWithType(TitleGroup.GroupType.Playlist).Where(x => x.Group.HasTemporaryId).ToList();
		}

		// Moves a file into the music directory named by its content, as downloads are; returns that name.
		static string MoveToMusicDirectory(string file)
		{
			Directory.CreateDirectory(MusicManager.MusicDirectory);
			var id = MusicManager.GetHashIdentifierForFile(file);
			var target = Path.Combine(MusicManager.MusicDirectory, id + Path.GetExtension(file).ToLowerInvariant());
			if (File.Exists(target))
			{
				File.Delete(file);
			}
			else
			{
				File.Move(file, target);
			}
			return id;
		}

		static Title NewTitle(string id, TitleType type, string path)
		{
			var title = new Title { Id = id, Type = type, FileExtension = type == TitleType.AlviRelFile ? "mp3" : null, NativePath = type == TitleType.AlviRelFile ? null : path };
			var uri = new MusicMixFile(title).SourceUri;
			var metadata = File.Exists(uri.FullPath()) ? MetadataStore.Instance?.ReadAudioMetadata(uri) : null;
			if (metadata != null)
			{
				title.InjectMetadata(metadata);
			}
			title.TitleName = title.TitleName ?? Path.GetFileNameWithoutExtension(path);
			return title;
		}
	}
}
