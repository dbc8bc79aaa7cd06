using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data.Database;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Data.MusicLibrary;
using AlviRel.Model.WMMediaPlayer;
using AlviRel.Services;
using CalneZa.Model;

namespace AlviRel.Data
{
	/// <summary>
	/// Between the catalogue and the player: queues the titles of a mix, a library collection or a
	/// single title in WMMediaPlayer, remembers which collection and source items play, records each
	/// played collection in the history and relays the player's events with the source items.
	/// </summary>
	public class PlayerManager
	{
		public class PlayingSongChangedEventArgs : EventArgs
		{
			public object OldItem { get; set; }
			public object NewItem { get; set; }
		}

		public class ItemUpdatedEventArgs : EventArgs
		{
			public object Item { get; set; }
		}

		public class PlaybackStatusChangedEventArgs : EventArgs
		{
		}

		static readonly Lazy<PlayerManager> _instance = new Lazy<PlayerManager>(() => new PlayerManager());
		public static PlayerManager Instance => _instance.Value;

		public event EventHandler<PlayingSongChangedEventArgs> PlayingSongChangedEvent;
		public event EventHandler<ItemUpdatedEventArgs> ItemUpdatedEvent;
		public event EventHandler<PlaybackStatusChangedEventArgs> PlaybackStatusChangedEvent;

		static WMMediaPlayer Player => WMMediaPlayer.Instance;

		object _playingCollection;
		readonly Dictionary<WMMediaItem, object> _sourceItems = new Dictionary<WMMediaItem, object>();

		PlayerManager()
		{
			Player.SongChangedEvent += (s, e) => PlayingSongChangedEvent?.Invoke(this, new PlayingSongChangedEventArgs { OldItem = ItemForMediaItem(e.OldItem), NewItem = ItemForMediaItem(e.NewItem) });
			Player.ItemChangedEvent += (s, e) => ItemUpdatedEvent?.Invoke(this, new ItemUpdatedEventArgs { Item = ItemForMediaItem(e.Item) });
			Player.PlaybackStatusChangedEvent += (s, e) => PlaybackStatusChangedEvent?.Invoke(this, new PlaybackStatusChangedEventArgs());
			MusicManager.Instance.MixesChangedEvent += (s, e) =>
			{
				if (e.Mix != null && e.Mix == _playingCollection && e.Type == MusicManager.MusicMixesChangeType.FilesChanged)
				{
					Xamarin.Forms.Device.BeginInvokeOnMainThread(() => FollowMix(e.Mix));
				}
			};
		}

		/// <summary>
		/// Brings the queue of the playing mix in line with its titles after they were moved, inserted or
		/// removed; the playing item plays on unless it was removed. A shuffled queue keeps its order.
		/// </summary>
		void FollowMix(MusicMix mix)
		{
			if (mix != _playingCollection)
			{
				return;
			}
			var queued = _sourceItems.ToDictionary(x => x.Value, x => x.Key);
			var removed = queued.Where(x => !mix.MusicFiles.Contains(x.Key)).Select(x => x.Value).ToArray();
			Player.BeginItemTransaction();
			Player.RemoveItems(removed);
			foreach (var item in removed)
			{
				_sourceItems.Remove(item);
			}
			for (var i = 0; i < mix.MusicFiles.Count; i++)
			{
				if (!queued.TryGetValue(mix.MusicFiles[i], out var item))
				{
					item = MediaItemForFile(mix.MusicFiles[i], mix.Group.Id);
					_sourceItems[item] = mix.MusicFiles[i];
					Player.Insert(i, item);
				}
				else if (!Player.ShuffleMode && Player.IndexOfItem(item) != i)
				{
					Player.MoveItem(Player.IndexOfItem(item), i);
				}
			}
			Player.FinishItemTransaction();
		}

		/// <summary>
		/// Plays the mix from startIndex; a mix that already plays only resumes unless restart is set.
		/// </summary>
		public void Play(MusicMix mix, int startIndex = 0, bool restart = false)
		{
			if (!restart && ResumeIfPlaying(mix.Group.Id))
			{
				return;
			}
			var cover = ArtworkManager.GetFilePathForCover(mix);
			var artwork = cover != null ? new WMFileArtworkSource(cover) : (IWMArtworkSource)new WMImageSourceArtworkSource(ArtworkManager.GetMusicMixArtwork(mix));
			Queue(mix, mix.Name, mix.Group.Id, artwork, mix.BpmRangeFromMetadata, mix.MusicFiles.Select(x => (x as object, MediaItemForFile(x, mix.Group.Id))), startIndex);
			HistoryRepository.AddHistoryEntry(mix.Group.Id, HistoryEntryType.TitleGroup).FireAndForgetAsync();
		}

		public void Play(ILibraryCollection collection, int startIndex = 0, bool restart = false)
		{
			if (!restart && ResumeIfPlaying(collection.Identifier))
			{
				return;
			}
			var artwork = new WMImageSourceArtworkSource(ArtworkManager.GetLibraryCollectionArtwork(collection));
			Queue(collection, collection.CollectionName, collection.Identifier, artwork, null, collection.Items.Select(x => (x as object, MediaItemForLibraryItem(x))), startIndex);
			HistoryRepository.AddHistoryEntry(collection.Identifier, HistoryEntryType.MusicLibraryCollection).FireAndForgetAsync();
		}

		public void Play(MusicMixFile file)
		{
			var mix = MusicManager.Instance.MusicMixForFile(file);
			var artwork = mix != null ? new WMImageSourceArtworkSource(ArtworkManager.GetMusicMixArtwork(mix)) : null;
			Queue(mix, file.Title.TitleName, mix?.Group.Id, artwork, null, new[] { (file as object, MediaItemForFile(file, mix?.Group.Id)) }, 0);
		}

		public void Play(ILibraryItem item)
		{
			Queue(null, item.Name, null, null, null, new[] { (item as object, MediaItemForLibraryItem(item)) }, 0);
		}

		/// <summary>
		/// The playing mix or library collection.
		/// </summary>
		public object GetPlayingCollection()
		{
			return _playingCollection;
		}

		/// <summary>
		/// The MusicMixFile or ILibraryItem that plays.
		/// </summary>
		public object GetPlayingItem()
		{
			return ItemForMediaItem(Player.CurrentItem);
		}

		public object ItemForMediaItem(WMMediaItem mediaItem)
		{
			return mediaItem != null && _sourceItems.TryGetValue(mediaItem, out var item) ? item : null;
		}

		/// <summary>
		/// The last played collections that still exist, newest first: MusicMix or ILibraryCollection.
		/// </summary>
		public async Task<IEnumerable<object>> LoadHistory(int count)
		{
			var entries = await HistoryRepository.GetHistory(int.MaxValue);
			var library = entries.Any(x => x.Type == HistoryEntryType.MusicLibraryCollection)
				? MusicLibraryManager.Instance.LoadRootPlaylists().Concat(MusicLibraryManager.Instance.LoadAlbums()).ToList()
				: new List<ILibraryCollection>();
			return entries.Select(x => x.Type == HistoryEntryType.TitleGroup
					? (object)MusicManager.Instance.MusicMixWithIdentifier(x.CollectionIdentifier)
					: library.FirstOrDefault(c => c.Identifier == x.CollectionIdentifier))
				.Where(x => x != null).Take(count).ToList();
		}

		bool ResumeIfPlaying(string collectionIdentifier)
		{
			if (collectionIdentifier != Player.CollectionIdentifier || Player.Count == 0)
			{
				return false;
			}
			Player.Play();
			return true;
		}

		void Queue(object collection, string name, string identifier, IWMArtworkSource artwork, string bpmRange, IEnumerable<(object source, WMMediaItem mediaItem)> items, int startIndex)
		{
			Player.BeginItemTransaction();
			Player.RemoveAllItems();
			Player.ClearCollectionInfo();
			_sourceItems.Clear();
			_playingCollection = collection;
			Player.CollectionName = name;
			Player.CollectionIdentifier = identifier;
			Player.CollectionArtwork = artwork;
			Player.CollectionBpmRange = bpmRange;
			foreach (var (source, mediaItem) in items)
			{
				_sourceItems[mediaItem] = source;
				Player.AddItem(mediaItem);
			}
			Player.FinishItemTransaction();
			if (startIndex >= 0 && startIndex < Player.Count)
			{
				Player.PlayItem(Player[startIndex]);
			}
		}

		static WMMediaItem MediaItemForFile(MusicMixFile file, string collectionIdentifier)
		{
			var title = file.Title;
			if (title.Type == TitleType.Silence)
			{
				return new WMSilenceItem(title.Duration) { Identifier = title.Id, DisplayName = title.TitleName, DisplayNameShort = title.TitleName };
			}
			var item = new WMMediaItem(file.SourceUri)
			{
				Identifier = title.Id,
				DisplayName = string.IsNullOrEmpty(title.Artist) ? title.TitleName : title.Artist + " - " + title.TitleName,
				DisplayNameShort = title.TitleName,
				BaseDuration = title.Duration,
				OriginalBPM = OriginalBpm(file.SourceUri, title.Id)
			};
			var targetTempo = TempoRepository.GetTargetTempo(collectionIdentifier, title.Id).Result;
			if (targetTempo > 0)
			{
				item.BaseBPM = targetTempo;
			}
			return item;
		}

		static WMMediaItem MediaItemForLibraryItem(ILibraryItem libraryItem)
		{
			return new WMMediaItem(libraryItem.ItemUri)
			{
				Identifier = libraryItem.Identifier,
				DisplayName = string.IsNullOrEmpty(libraryItem.Artist) ? libraryItem.Name : libraryItem.Artist + " - " + libraryItem.Name,
				DisplayNameShort = libraryItem.Name,
				BaseDuration = libraryItem.Duration,
				OriginalBPM = OriginalBpm(libraryItem.ItemUri, libraryItem.Identifier)
			};
		}

		/// <summary>
		/// The original BPM by TempoManager's rule (the user's value, else BPMProviderService's), known before
		/// the item plays so that its target BPM holds. Read at once, not through the BPM queue, whose work
		/// may wait for the main thread.
		/// </summary>
		static int OriginalBpm(Uri source, string identifier)
		{
			var stored = TempoRepository.GetFileTempo(identifier).Result;
			return stored > 0 ? stored : Math.Max(BPMProviderService.Instance.BpmForTrack(source, identifier), 0);
		}
	}
}
