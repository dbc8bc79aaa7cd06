/*
 * Singleton playback engine built on BASS. A single 96000 Hz stereo float stream pulls audio
 * through a static callback from the current WMMediaItem. When an item ends, the callback switches
 * to the next item under _itemsLock and posts UI work to the main thread. The player keeps an
 * ordered item list, plus the unshuffled list while shuffle is on. It sets each item's tempo from
 * TargetBPM and the item's BPMs, and drives a compressor and a peak EQ whose settings are stored
 * per collection through the storage adapter. SetupAudioEnvironment must run Bass.Init before
 * Instance is first read, because the constructor creates the stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManagedBass;
using ManagedBass.Fx;
using System.Threading.Tasks;
using Xamarin.Forms;
using CalneZa.Model;

namespace AlviRel.Model.WMMediaPlayer {
	public class WMMediaPlayer : IWMMediaPlayerStorageReceiver {
		#region - Singleton -
		/// <summary>
		/// Lazy defers the constructor, and with it stream creation, until Instance is first read.
		/// </summary>
		private static readonly Lazy<WMMediaPlayer> _sharedMediaPlayer = new Lazy<WMMediaPlayer>(() => new WMMediaPlayer());
		public static WMMediaPlayer Instance {
			get {
				return _sharedMediaPlayer.Value;
			}
		}
		#endregion

		#region - Events -
		public class SongChangedEventArgs : EventArgs {
			public WMMediaItem OldItem { get; set; }
			public WMMediaItem NewItem { get; set; }
		}
		public event EventHandler<SongChangedEventArgs> SongChangedEvent;
		/// <summary>
		/// Handlers run on the caller's thread; the callers in this class mostly marshal to the
		/// main thread first.
		/// </summary>
		public void RaiseSongChangedEvent(WMMediaItem oldItem, WMMediaItem newItem) {
			SongChangedEventArgs e = new SongChangedEventArgs() { OldItem = oldItem, NewItem = newItem };
			SongChangedEvent?.Invoke(this, e);
		}

		public class PlaybackStatusChangedEventArgs : EventArgs { }
		public event EventHandler<PlaybackStatusChangedEventArgs> PlaybackStatusChangedEvent;
		public void RaisePlaybackStatusChangedEvent() {
			PlaybackStatusChangedEvent?.Invoke(this, new PlaybackStatusChangedEventArgs());
		}

		public class ItemsChangedEventArgs : EventArgs { }
		public event EventHandler<ItemsChangedEventArgs> ItemsChangedEvent;
		public void RaiseItemsChangedEvent() {
			ItemsChangedEvent?.Invoke(this, new ItemsChangedEventArgs());
		}

		public class ItemChangedEventArgs : EventArgs {
			public WMMediaItem Item { get; set; }
		}
		public event EventHandler<ItemChangedEventArgs> ItemChangedEvent;
		public void RaiseItemChangedEvent(WMMediaItem item) {
			ItemChangedEventArgs e = new ItemChangedEventArgs() { Item = item };
			ItemChangedEvent?.Invoke(this, e);
		}

		public class ItemTempoRefreshedEventArgs : EventArgs {
			public WMMediaItem Item { get; set; }
		}
		public event EventHandler<ItemTempoRefreshedEventArgs> ItemTempoRefreshedEvent;
		public void RaiseItemTempoRefreshedEvent(WMMediaItem item) {
			ItemTempoRefreshedEventArgs e = new ItemTempoRefreshedEventArgs() { Item = item };
			ItemTempoRefreshedEvent?.Invoke(this, e);
		}
		#endregion

		#region - Bass Output Initialization -
		/// <summary>
		/// This raw value is cast to a Configuration member and set to 0 only when android is true.
		/// The call's boolean result is only logged.
		/// </summary>
		static int AAudioAndroidConfig = 67;
		public static void SetupAudioEnvironment(bool android = false) {
			Bass.Configure(Configuration.IOSMixAudio, false);
			if (android) {
				bool pref = Bass.Configure((ManagedBass.Configuration)AAudioAndroidConfig, 0);
				System.Console.WriteLine("Switching to OpenSL ES " + pref);
			}
			System.Console.WriteLine("Initializing HD audio");
			// The device is tried at 96 kHz first and at 44.1 kHz if that fails. The output stream
			// created in the constructor stays at 96000 Hz either way.
			if (!Bass.Init(-1, 96000, ManagedBass.DeviceInitFlags.Default, IntPtr.Zero)) {
				System.Console.WriteLine("Error setting up HD output route. Falling back to 44.1 kHz");
				Bass.Init(-1, 44100, ManagedBass.DeviceInitFlags.Default, IntPtr.Zero);
			}
			// Both values are in milliseconds: an update period of 100 and a playback buffer of
			// 750.
			Bass.Configure(Configuration.UpdatePeriod, 100);
			Bass.Configure(Configuration.PlaybackBufferLength, 750);
		}

		private WMEQSettings _eqSettings;
		public WMEQSettings EQSettings {
			get {
				return _eqSettings;
			}
			set {
				_eqSettings = value;
			}
		}
		private int _outputStream;
		private int _compressorHandle;
		private int _equalizerHandle;
		/// <summary>
		/// Holding the delegate in a static field keeps it from being garbage-collected while
		/// native BASS still calls it.
		/// </summary>
		static StreamProcedure _myProc = new StreamProcedure(HandleStreamProcedure);

		public WMMediaPlayer() {
			// Effect priorities decide the order of processing: BASS applies higher-priority
			// effects first, so the peak EQ (1) runs before the compressor (0).
			_outputStream = Bass.CreateStream(96000, 2, BassFlags.Float, _myProc, IntPtr.Zero);
			_compressorHandle = Bass.ChannelSetFX(_outputStream, EffectType.Compressor, 0);
			_equalizerHandle = Bass.ChannelSetFX(_outputStream, EffectType.PeakEQ, 1);
			// EQSettings is still null here, so this sets a flat EQ and a neutral compressor
			// without writing to storage.
			UpdateEQSettings(false);
		}
		~WMMediaPlayer() {
			Bass.StreamFree(_outputStream);
		}

		[MonoPInvokeCallback(typeof(StreamProcedure))]
		static int HandleStreamProcedure(int Handle, IntPtr Buffer, int Length, IntPtr User) {
			int result = 0;
			if(Instance.CurrentItem != null) {
				if(Instance.CrossfadeDuration < 0.1 || Instance._mediaItems.Count < 2) {
					int len = Instance.CurrentItem.ReadIntoBuffer(Buffer, Length);
					// A negative length marks the end of the current item. Under the lock,
					// NextItem becomes current: with [A,B,C], C ending makes A current, and
					// because A is _mediaItems[0] playback pauses. A single-item list makes
					// NextItem equal to the old item, which is rewound instead. This call returns
					// 0 bytes.
					if(len < 0) {
						lock (Instance._itemsLock) {
							var lastItem = Instance.CurrentItem;
							// The CurrentItem setter runs UpdateTargetBPMIfNecessary here, on the
							// audio thread.
							Instance.CurrentItem = Instance.NextItem;
							if(Instance.CurrentItem == lastItem) {
								Instance.CurrentItem.Rewind();
							}
							// Freeing, rewinding and raising events are posted to the main thread
							// rather than run inside the audio callback.
							Device.BeginInvokeOnMainThread(() => {
								Instance.PrepareItems();
								Instance.RaiseSongChangedEvent(lastItem, Instance.CurrentItem);
								if(Instance.CurrentItem == Instance._mediaItems[0]) Instance.Pause();
								else if(Instance.SinglePlayMode) Instance.Pause();
							});
						}
					} else {
						result = len;
					}
				}
			}
			return result;
		}
		#endregion

		#region - EQ -

		public event EventHandler<EventArgs> EQSettingsChangedEvent;

		/// <summary>
		/// Reading the compressor parameters doubles as a handle check: on failure the last BASS
		/// error is logged, no parameters are changed, and the change event still fires. A ratio of
		/// 1 leaves the signal uncompressed, and Boost adds 5 dB of compressor gain. A non-linear
		/// EQ writes one band per frequency, but only when the Frequencies and Gain arrays have
		/// equal length.
		/// </summary>
		public void UpdateEQSettings(bool persist = true) {
			ManagedBass.Fx.CompressorParameters compressorParameter = new ManagedBass.Fx.CompressorParameters();
			ManagedBass.Fx.PeakEQParameters equalizerParameter = new ManagedBass.Fx.PeakEQParameters();
			if (Bass.FXGetParameters(_compressorHandle, compressorParameter)) {
				compressorParameter.lChannel = ManagedBass.FXChannelFlags.All;
				compressorParameter.fGain = 0f;
				compressorParameter.fRatio = 1f;
				equalizerParameter.lChannel = ManagedBass.FXChannelFlags.All;
				equalizerParameter.fBandwidth = 1f;
				if (EQSettings != null) {
					if (EQSettings.Boost) {
						compressorParameter.fGain = 5f;
					}
					if (!EQSettings.IsLinearEQ && EQSettings.Frequencies.Length == EQSettings.Gain.Length) {
						for (int i = 0; i < EQSettings.Frequencies.Length; i++) {
							equalizerParameter.lBand = i;
							equalizerParameter.fCenter = (float)EQSettings.Frequencies[i];
							equalizerParameter.fGain = (float)EQSettings.Gain[i];
							Bass.FXSetParameters(_equalizerHandle, equalizerParameter);
						}
					}
					if (persist) {
						// Settings are stored only when they differ from the default (Boost on or
						// a non-linear EQ); otherwise null is stored for the collection.
						StorageAdapter?.StoreEQSettings(CollectionIdentifier, (EQSettings.Boost || !EQSettings.IsLinearEQ) ? EQSettings : null);
					}
				} else {
					if (persist) {
						StorageAdapter?.StoreEQSettings(CollectionIdentifier, null);
					}
				}
				// Null settings also count as linear, so bands 0 to 9 are set to 0 dB at 1000 Hz,
				// which gives a flat response.
				if (EQSettings?.IsLinearEQ ?? true) {
					for (int j = 0; j < 10; j++) {
						equalizerParameter.lBand = j;
						equalizerParameter.fCenter = 1000f;
						equalizerParameter.fGain = 0f;
						Bass.FXSetParameters(_equalizerHandle, equalizerParameter);
					}
				}
				Bass.FXSetParameters(_compressorHandle, compressorParameter);
			} else {
				System.Console.WriteLine(Bass.LastError);
			}
			EQSettingsChangedEvent?.Invoke(this, new EventArgs());
		}
		#endregion

		#region - Storage -

		private IWMMediaPlayerStorageAdapter _storageAdapter;
		public IWMMediaPlayerStorageAdapter StorageAdapter {
			get {
				return _storageAdapter;
			}
			set {
				_storageAdapter = value;
				// Each new adapter gets this player through SetMediaPlayer.
				_storageAdapter.SetMediaPlayer(this);
			}
		}

		private string _collectionIdentifier;
		#endregion

		#region - Playlists: Items -
		public double CrossfadeDuration { get; set; }

		public string CollectionName { get; set; }
		public string CollectionType { get; set; }
		public string CollectionIdentifier {
			get {
				return _collectionIdentifier;
			}
			// Switching collection loads that collection's stored EQ and applies it without
			// persisting, so the value just read is not written back. When nothing is stored, the
			// current EQSettings remain.
			set {
				_collectionIdentifier = value;
				if(StorageAdapter != null) {
					var eqSettings = StorageAdapter.GetEQSettings(_collectionIdentifier);
					if(eqSettings != null) {
						EQSettings = eqSettings;
						UpdateEQSettings(false);
					}
				}
			}
		}

		public string CollectionBpmRange { get; set; }

		public IWMArtworkSource CollectionArtwork { get; set; }
		private List<WMMediaItem> _mediaItems = new List<WMMediaItem>();
		// Held where the list or the current item changes: the audio thread moves on to the next item.
		private readonly object _itemsLock = new object();
		private double _lastRemainingTime = double.MaxValue;

		/// <summary>
		/// While a transaction is active, item changes raise no ItemsChangedEvent;
		/// FinishItemTransaction raises a single one. It is a plain flag, so a nested Finish ends
		/// the outer transaction too.
		/// </summary>
		private bool _itemTransactionActive = false;
		public void BeginItemTransaction() {
			_itemTransactionActive = true;
		}
		public void FinishItemTransaction() {
			_itemTransactionActive = false;
			Device.BeginInvokeOnMainThread(RaiseItemsChangedEvent);
		}

		public void AddItem(WMMediaItem item) {
			lock (_itemsLock) {
				// In shuffle mode the new item is appended at the end of both lists rather than
				// placed at a random position.
				if (ShuffleMode)
					_originalMediaItems.Add(item);
				_mediaItems.Add(item);
			}
			// Items with no known BPM get it loaded from storage in the background, and
			// SetOriginalBpm applies the result later.
			if (item.OriginalBPM == 0 && item.ShouldCalculateMissingBPM) {
				TaskUtilities.FireAndForgetAsync(LoadOriginalBPMFromStorageAsync(item));
			}
			if (!_itemTransactionActive) {
				Device.BeginInvokeOnMainThread(RaiseItemsChangedEvent);
			}
		}
		public void Insert(int index, WMMediaItem item) {
			lock (_itemsLock) {
				if (ShuffleMode)
					_originalMediaItems.Insert(index, item);
				_mediaItems.Insert(index, item);
			}
			if (item.OriginalBPM == 0 && item.ShouldCalculateMissingBPM) {
				TaskUtilities.FireAndForgetAsync(LoadOriginalBPMFromStorageAsync(item));
			}
			if (!_itemTransactionActive) {
				Device.BeginInvokeOnMainThread(RaiseItemsChangedEvent);
			}
		}
		public void Remove(WMMediaItem item) {
			lock (_itemsLock) {
				if(ShuffleMode) {
					_originalMediaItems.Remove(item);
					_mediaItems.Remove(item);
				} else {
					_mediaItems.Remove(item);
				}
			}
			// Removing the playing item pauses output and clears CurrentItem, so the new NextItem
			// is the first item in the list.
			if (CurrentItem == item) {
				Pause();
				CurrentItem = null;
			}
			if (!_itemTransactionActive) {
				Device.BeginInvokeOnMainThread(RaiseItemsChangedEvent);
			}
			// PrepareItems frees items that are no longer current or next, rewinds the new next
			// item and refreshes tempos.
			PrepareItems();
		}
		public void RemoveItems(WMMediaItem[] items) {
			// The current item is cleared before the lock is taken, so the audio callback sees no
			// current item while the list shrinks.
			var containedCurrent = items.Contains(CurrentItem);
			if (containedCurrent) {
				Pause();
				CurrentItem = null;
			}
			lock (_itemsLock) {
				foreach (var item in items) {
					if (ShuffleMode) {
						_originalMediaItems.Remove(item);
						_mediaItems.Remove(item);
					} else {
						_mediaItems.Remove(item);
					}
				}
			}
			if (!_itemTransactionActive) {
				Device.BeginInvokeOnMainThread(RaiseItemsChangedEvent);
			}
			PrepareItems();
		}
		public void MoveItem(int fromIndex, int toIndex) {
			lock (_itemsLock) {
				// toIndex counts positions after the removal: moving 0 to 2 in [A,B,C] gives
				// [B,C,A]. Only the playing order changes; the unshuffled list keeps its order.
				var item = _mediaItems[fromIndex];
				_mediaItems.Remove(item);
				_mediaItems.Insert(toIndex, item);
			}
			if (!_itemTransactionActive) {
				Device.BeginInvokeOnMainThread(RaiseItemsChangedEvent);
			}
			PrepareItems();
		}
		public void RemoveAllItems() {
			// Turning shuffle off first makes _mediaItems the unshuffled list again, so the Clear
			// below empties the list the player then keeps.
			if (ShuffleMode)
				ShuffleMode = false;
			SinglePlayMode = false;
			if (IsPlaying) {
				Pause();
			}
			lock (_itemsLock) {
				CurrentItem = null;
				_mediaItems.Clear();
			}
			// Clearing the BPM history keeps a new playlist from inheriting the last tempo offset.
			LastValidBaseBpm = 0;
			LastValidBpmDelta = 0;
			if (!_itemTransactionActive) {
				Device.BeginInvokeOnMainThread(RaiseItemsChangedEvent);
			}
		}
		public void ClearCollectionInfo() {
			CollectionName = null;
			CollectionBpmRange = null;
			// This goes through the CollectionIdentifier setter, which asks the adapter for EQ
			// settings stored under null.
			CollectionIdentifier = null;
			CollectionType = null;
			CollectionArtwork = null;
		}
		/// <summary>
		/// Count and the indexer read the list without taking _itemsLock.
		/// </summary>
		public int Count { get { return _mediaItems.Count; } }
		public WMMediaItem this[int i] { get { return _mediaItems[i]; } }
		#endregion

		#region - Playlists: BPM -
		int _targetBPM;
		public int TargetBPM {
			get {
				return _targetBPM;
			}
			// Each assignment recomputes the tempo of every item and raises
			// ItemTempoRefreshedEvent for each one.
			set {
				_targetBPM = value;
				RefreshTargetTempoOfAllItems();
			}
		}

		/// <summary>
		/// Assigning the field directly skips the tempo refresh that the FixBPM setter performs.
		/// </summary>
		public bool _fixBPM = false;

		public bool FixBPM {
			get {
				return _fixBPM;
			}
			set {
				_fixBPM = value;
				RefreshTargetTempoOfAllItems();
			}
		}

		/// <summary>
		/// Returns -1 for a null item, so callers can tell a missing item from an unknown BPM of 0.
		/// </summary>
		public int OriginalBPMOfItem(WMMediaItem item) {
			if (item != null) {
				return item.OriginalBPM;
			}
			return -1;
		}
		public int BaseBPMOfItem(WMMediaItem item) {
			if (item != null) {
				return item.BaseBPM;
			}
			return -1;
		}
		private void RefreshTargetTempoOfAllItems() {
			foreach (var item in _mediaItems) {
				RefreshTargetTempoOfItem(item);
			}
		}
		/// <summary>
		/// Only the current item, and the next item when FixBPM is on, are time-stretched, with
		/// tempo = TargetBPM / OriginalBPM. For example, 128 / 120 gives about 1.067. Every other
		/// item, and any item where either value is 0 or less, plays at tempo 1.
		/// </summary>
		private void RefreshTargetTempoOfItem(WMMediaItem item) {
			if (item != null) {
				int matchedBPM = OriginalBPMOfItem(item);
				if (matchedBPM > 0 && TargetBPM > 0) {
					if ((item == CurrentItem) || (item == NextItem && FixBPM)) {
						item.Tempo = (double)TargetBPM / matchedBPM;
					} else {
						item.Tempo = 1;
					}
				} else {
					item.Tempo = 1;
				}
				RaiseItemTempoRefreshedEvent(item);
			}
		}
		#endregion

		#region - Playlists: Playback -
		WMMediaItem _currentItem;
		public WMMediaItem CurrentItem {
			get {
				return _currentItem;
			}
			// Before switching, this records how far TargetBPM sits from the outgoing item's
			// BaseBPM. For example, BaseBPM 120 with TargetBPM 126 gives a delta of 6, which the
			// next item can inherit.
			private set {
				int previousBaseBpm = 0;
				int lastBPMDelta = 0;
				if (_currentItem != null && _currentItem.OriginalBPM > 0) {
					lastBPMDelta = TargetBPM - _currentItem.BaseBPM;
					previousBaseBpm = _currentItem.BaseBPM;
				}
				_currentItem = value;
				UpdateTargetBPMIfNecessary(lastBPMDelta, previousBaseBpm);
			}
		}
		public WMMediaItem NextItem {
			get {
				// With no current item, the first item is next. After the last item the order
				// wraps to index 0, and a current item that is no longer in the list also yields
				// index 0.
				if (CurrentItem == null) {
					if (_mediaItems.Count == 0) {
						return null;
					}
					return _mediaItems[0];
				} else {
					int i = _mediaItems.IndexOf(CurrentItem) + 1;
					if (i >= _mediaItems.Count) {
						i = 0;
					}
					return _mediaItems[i];
				}
			}
		}
		public int IndexOfCurrentItem {
			get {
				if (CurrentItem != null && _mediaItems.Contains(CurrentItem)) {
					return _mediaItems.IndexOf(CurrentItem);
				} else {
					return -1;
				}
			}
		}
		public int IndexOfItem(WMMediaItem item) {
			if(_mediaItems.Contains(item)) {
				return _mediaItems.IndexOf(item);
			} else {
				return -1;
			}
		}

		/// <summary>
		/// Sums CurrentDuration, which may vary with each item's tempo.
		/// </summary>
		public double TotalDuration {
			get {
				double sum = 0;
				foreach (var item in _mediaItems) {
					sum += item.CurrentDuration;
				}
				return sum;
			}
		}

		/// <summary>
		/// Adds the current item's remaining time to the full durations of the items after it. With
		/// no current item in the list, the whole list's duration is returned.
		/// </summary>
		public double TotalRemainingDuration {
			get {
				int index = IndexOfCurrentItem;
				if (index >= 0) {
					double sum = CurrentItem.Remaining;
					for (int i = index + 1; i < _mediaItems.Count; i++) {
						sum += _mediaItems[i].CurrentDuration;
					}
					return sum;
				} else {
					return TotalDuration;
				}
			}
		}
		/// <summary>
		/// Only the current item and the next one keep their state: the next item is rewound so it
		/// starts cleanly, and all others are freed. Tempos are refreshed last because the current
		/// and next items may have changed.
		/// </summary>
		private void PrepareItems() {
			foreach(var item in _mediaItems) {
				if(item != CurrentItem) {
					if(item == NextItem) {
						item.Rewind();
					} else {
						item.Free();
					}
				}
			}
			RefreshTargetTempoOfAllItems();
		}
		public void Play() {
			// With no current item, PlayItem starts the first item and calls Play again, this time
			// through the else branch.
			if (CurrentItem == null) {
				if (_mediaItems.Count > 0) {
					PlayItem(_mediaItems[0]);
				}
			} else {
				IsPlaying = true;
				// Bass.Start resumes the output that Pause stopped with Bass.Pause, and
				// ChannelPlay with restart set to true restarts the stream.
				Bass.Start();
				Bass.ChannelPlay(_outputStream, true);
			}
			Device.BeginInvokeOnMainThread(RaisePlaybackStatusChangedEvent);
		}
		public void Pause() {
			IsPlaying = false;
			// Bass.Pause stops the whole output device, so the stream callback is not called until
			// Play.
			Bass.Pause();
			Device.BeginInvokeOnMainThread(RaisePlaybackStatusChangedEvent);
		}
		public bool IsPlaying { get; private set; }
		public void PlayItem(WMMediaItem item, bool prepareOnly = false) {
			var oldItem = CurrentItem;
			// The item must not be null. Setting it runs the BPM carry-over, and the rewind makes
			// playback start from the beginning. With prepareOnly, the item becomes current but
			// playback stays paused.
			CurrentItem = item;
			CurrentItem.Rewind();
			if (prepareOnly) {
				Pause();
			} else {
				Play();
			}
			PrepareItems();
			Device.BeginInvokeOnMainThread(() => {
				RaiseSongChangedEvent(oldItem, item);
			});
		}
		/// <summary>
		/// Only the first item with a matching Identifier is updated.
		/// </summary>
		public void NotifyOriginalBpmChanged(string itemIdentifier, int bpm) {
			foreach (var item in _mediaItems) {
				if (item.Identifier != null && item.Identifier.Equals(itemIdentifier)) {
					SetOriginalBpm(item, bpm);
					return;
				}
			}
		}
		public void NotifyTargetBaseTempoChanged(string collectionIdentifier, string itemIdentifier, int bpm) {
			// Base tempo updates that belong to another collection are ignored.
			if (!collectionIdentifier.Equals(CollectionIdentifier)) {
				return;
			}
			foreach (var item in _mediaItems) {
				if (item.Identifier != null && item.Identifier.Equals(itemIdentifier)) {
					SetBaseBpm(item, bpm);
					return;
				}
			}
		}

		public async Task LoadOriginalBPMFromStorageAsync(WMMediaItem item) {
			// Only positive values are applied; a null or non-positive result leaves the item
			// unchanged.
			int? bpm = await StorageAdapter?.GetOriginalBPMAsync(item);
			if (bpm != null && bpm > 0) {
				SetOriginalBpm(item, bpm.Value);
			}
		}

		private void SetOriginalBpm(WMMediaItem item, int bpm) {
			item.OriginalBPM = bpm;
			RaiseItemChangedEvent(item);

			// When the playing item's BPM becomes known, TargetBPM is set to that BPM, which plays
			// it at tempo 1. A change to the next item only refreshes that item's tempo.
			if (item == CurrentItem) {
				TargetBPM = CurrentItem.OriginalBPM;
			} else if (item == NextItem) {
				RefreshTargetTempoOfItem(NextItem);
			}
		}

		private void SetBaseBpm(WMMediaItem item, int bpm) {
			item.BaseBPM = bpm;
			RaiseItemChangedEvent(item);

			// When the playing item's base tempo changes, TargetBPM follows it directly, so any
			// earlier offset is dropped.
			if (item == CurrentItem) {
				TargetBPM = CurrentItem.BaseBPM;
			} else if (item == NextItem) {
				RefreshTargetTempoOfItem(NextItem);
			}
		}
		#endregion

		#region - BPM -
		private int LastValidBaseBpm { get; set; }
		private int LastValidBpmDelta { get; set; }
		/// <summary>
		/// Example with an outgoing BaseBPM of 120, TargetBPM 126 (delta 6), and a new item with
		/// BaseBPM 100 and a known BPM. If FixBPM is off, TargetBPM becomes 106; if it is on,
		/// TargetBPM stays 126. A new item with an unknown BPM sets TargetBPM to 0 and keeps the
		/// delta of 6. The next known item then gets LastValidBaseBpm + 6 with FixBPM on, or its
		/// own BaseBPM + 6 with it off.
		/// </summary>
		private void UpdateTargetBPMIfNecessary(int lastBPMDelta, int lastBaseBpm) {
			if (CurrentItem != null) {
				if (CurrentItem.OriginalBPM <= 0) {
					// Unknown OriginalBPM → TargetBPM reset
					TargetBPM = 0;

					// Keep History
					if (lastBaseBpm > 0) {
						LastValidBpmDelta = lastBPMDelta;
					}
				} else {
					if (TargetBPM == 0) {
						// OriginalBPM available, but TargetBPM == 0
						// → Calculate BaseBPM + LastEditedDelta
						if (LastValidBaseBpm > 0) {
							if (FixBPM) {
								TargetBPM = LastValidBaseBpm + LastValidBpmDelta;
							} else {
								TargetBPM = CurrentItem.BaseBPM + LastValidBpmDelta;
							}
						} else {
							TargetBPM = CurrentItem.BaseBPM + lastBPMDelta;
						}
					} else {
						// OriginalBPM available, TargetBPM determined
						// → If FixBPM == false → Calculate BaseBPM + LastEditedDelta
						if (!FixBPM) {
							TargetBPM = CurrentItem.BaseBPM + lastBPMDelta;
						}
					}
					// Keep History
					LastValidBaseBpm = CurrentItem.BaseBPM;
					LastValidBpmDelta = lastBPMDelta;
				}
			}
		}
		/// <summary>
		/// Drops any manual offset. TargetBPM becomes the current item's BaseBPM, or 0 when there
		/// is no current item or its BPM is 0.
		/// </summary>
		public void ResetBPM() {
			if (CurrentItem == null) {
				TargetBPM = 0;
				return;
			} else if (CurrentItem.OriginalBPM == 0) {
				TargetBPM = 0;
			} else {
				TargetBPM = CurrentItem.BaseBPM;
			}
			RefreshTargetTempoOfAllItems();
		}
		#endregion

		#region - Shuffle and Single Song Play -
		private List<WMMediaItem> _originalMediaItems;
		Random _shuffleRandom = new Random();
		/// <summary>
		/// While shuffle is on this is the unshuffled order; otherwise it is the playing list
		/// itself.
		/// </summary>
		public IReadOnlyList<WMMediaItem> OriginalMediaItems {
			get {
				return _originalMediaItems ?? _mediaItems;
			}
		}
		/// <summary>
		/// Shuffle mode is defined by the unshuffled list being present. Turning it on keeps the
		/// existing list object as the original and builds a randomly keyed copy. The current item
		/// moves to the front of that copy, so playback continues from it. Turning it off restores
		/// the original list, which has received Add, Insert and Remove changes but not MoveItem
		/// changes.
		/// </summary>
		public bool ShuffleMode {
			get {
				return _originalMediaItems != null;
			}
			set {
				lock (_itemsLock) {
					if (_originalMediaItems == null && value == true) {
						_originalMediaItems = _mediaItems;
						_mediaItems = _originalMediaItems.Select(x => new { value = x, order = _shuffleRandom.Next() }).OrderBy(x => x.order).Select(x => x.value).ToList();
						var curItem = CurrentItem;
						if (curItem != null) {
							_mediaItems.Remove(CurrentItem);
							_mediaItems.Insert(0, curItem);
						}
					} else if(_originalMediaItems != null && value == false) {
						_mediaItems = _originalMediaItems;
						_originalMediaItems = null;
					}
				}
				PrepareItems();
				Device.BeginInvokeOnMainThread(RaiseItemsChangedEvent);
			}
		}
		/// <summary>
		/// When this is set, the audio callback pauses after every item ends.
		/// </summary>
		public bool SinglePlayMode { get; set; }
		#endregion

	}
}
