/*
 * Mirrors the shared player instance into bindable properties and commands for a playback screen.
 * OnAppear subscribes to the player's and the music manager's events, refreshes the UI and starts
 * a one-second timer. OnDisappear stops that timer and removes the same handlers, and OnDetach
 * disposes the item view models. Commands change the player's state directly and then raise change
 * notifications for the properties they affect. Comments stored on the playing item's mix file are
 * read through MusicManager, drawn as waveform markers and edited through dialogs opened from a
 * long press or the comment button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CalneZa.Model;
using AlviRel.Data;
using AlviRel.Data.API.Service;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.Services;
using AlviRel.View.Basic;
using AlviRel.View.DialogViews;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using WMMediaPlayer = AlviRel.Model.WMMediaPlayer;

namespace AlviRel.ViewModel {
    /// <summary>
    /// Nearly every property reads the player's state live on each get rather than caching it, so a
    /// binding only refreshes when OnPropertyChanged is raised for that name.
    /// </summary>
    public class PlayerViewModel : DSNavigationViewModel {

        #region Properties
        /// <summary>
        /// Holds one view model per player item, in the player's order. The constructor fills it,
        /// ItemsChangedEvent rebuilds it, and OnDetach disposes and clears it.
        /// </summary>
        public DSObservableRangeCollection<MediaItemViewModel> MediaItems { get; set; } = new DSObservableRangeCollection<MediaItemViewModel>();
        /// <summary>
        /// Read by the one-second timer callback, which ends the timer by returning false when this
        /// is false. OnAppear sets it before starting the timer and OnDisappear clears it.
        /// </summary>
        private bool _timerShouldFire { get; set; } = true;
        /// <summary>
        /// While set, Tick skips its position updates. SliderValueChanged resets it to false when a
        /// drag ends.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// Computed once in the constructor from the subscription flag and raised by no change
        /// notification, so later subscription changes do not affect an already built view model.
        /// </summary>
        public bool ShowWaveform { get; set; }
        /// <summary>
        /// Replaced as a whole by RefreshUserCommentMarkers, which adds one marker per comment that
        /// has a time position.
        /// </summary>
        public DSObservableRangeCollection<WowWaveformMarker> PositionMarkers { get; private set; } = new DSObservableRangeCollection<WowWaveformMarker>();

        #region ICommand properties
        public ICommand ShuffleCommand { get; private set; }
        public ICommand SinglePlayCommand { get; private set; }
        public ICommand EqualizerCommand { get; private set; }
        public ICommand UserCommentCommand { get; private set; }
        public ICommand RewCommand { get; private set; }
        public ICommand PlayPauseCommand { get; private set; }
        public ICommand FwdCommand { get; private set; }
        public ICommand BPMUpCommand { get; private set; }
        public ICommand BPMDownCommand { get; private set; }
        public ICommand ResetCommand { get; private set; }
        public ICommand BpmTapCommand { get; private set; }
        public ICommand BpmTapInfoCommand { get; private set; }
        public ICommand FixCommand { get; private set; }
        public ICommand SliderValueChangedCommand { get; private set; }
        public ICommand SliderPositionLongPressCommand { get; private set; }
        public ICommand ItemSelectedCommand { get; private set; }
        public ICommand ItemOptionsCommand { get; private set; }
        #endregion
        #endregion

        //Constructor
        public PlayerViewModel() : base() {

            ShuffleCommand = new Command(Shuffle);
            SinglePlayCommand = new Command(SinglePlay);
            EqualizerCommand = new Command(Equalizer);
            // UserComment and SliderLongPress return tasks, so they are wrapped in the async
            // command type, while the other handlers are synchronous.
            UserCommentCommand = new DSAsyncCommand(UserComment);
            SliderPositionLongPressCommand = new DSAsyncCommand<object>(SliderLongPress);
            RewCommand = new Command(Rew);
            PlayPauseCommand = new Command(PlayPause);
            FwdCommand = new Command(Fwd);
            BPMUpCommand = new Command(BPMUp);
            BPMDownCommand = new Command(BPMDown);
            ResetCommand = new Command(Reset);
            BpmTapCommand = new Command<int>(BpmTapped);
            BpmTapInfoCommand = new Command(BpmTapInfo);
            FixCommand = new Command(Fix);
            SliderValueChangedCommand = new Command(SliderValueChanged);
            // ItemSelected receives the tapped MediaItemViewModel as its command parameter.
            ItemSelectedCommand = new Command<MediaItemViewModel>(ItemSelected);

            ShowWaveform = PurchaseService.Instance.Status.HasFlag(SubscriptionStatus.Access);

            // Copies the player's current queue by index, so the list starts in the same order as
            // the player.
            for (int i = 0; i < WMMediaPlayer.WMMediaPlayer.Instance.Count; i++) {
                MediaItems.Add(new MediaItemViewModel(WMMediaPlayer.WMMediaPlayer.Instance[i]));
            }
        }



        /// <summary>
        /// Subscribes to the events here and unsubscribes in OnDisappear, which keeps the singleton
        /// player from calling into this view model while it is off screen.
        /// </summary>
        public override void OnAppear() {
            base.OnAppear();
            WMMediaPlayer.WMMediaPlayer.Instance.PlaybackStatusChangedEvent += PlaybackStatusChangedEvent;
            WMMediaPlayer.WMMediaPlayer.Instance.SongChangedEvent += SongChangedEvent;
            WMMediaPlayer.WMMediaPlayer.Instance.ItemChangedEvent += ItemChangedEvent;
            WMMediaPlayer.WMMediaPlayer.Instance.ItemsChangedEvent += ItemsChangedEvent;
            WMMediaPlayer.WMMediaPlayer.Instance.ItemTempoRefreshedEvent += ItemTempoRefreshedEvent;
            WMMediaPlayer.WMMediaPlayer.Instance.EQSettingsChangedEvent += EQSettingsChangedEvent;
            MusicManager.Instance.MixesChangedEvent += MixesChangedEvent;
            // Refreshes everything at once because player changes made while the page was hidden
            // raised no notifications here.
            UpdateUI();
            OnPropertyChanged(nameof(AudioFileSource));

            _timerShouldFire = true;
            // Device.StartTimer repeats the callback every second for as long as it returns true.
            Device.StartTimer(TimeSpan.FromSeconds(1), () => {
                //Used for updating the Position and remaining slide
                if (!_timerShouldFire) {
                    return false;
                }
                Tick();
                return true;
            });

            //overly convoluted way of scrolling to the currently playing item (if any) to make it appear after loading
            Device.BeginInvokeOnMainThread(async () => {
                await Task.Delay(500);
                object currentItem = null;
                foreach (var item in MediaItems) {
                    if (item.MediaItem == WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem) {
                        currentItem = item;
                        break;
                    }
                }
                CurrentItemChangedEvent?.Invoke(this, new CurrentItemChangedEventArgs { Item = currentItem });
            });
        }
        /// <summary>
        /// Removes exactly the handlers that OnAppear added. Clearing _timerShouldFire stops the
        /// timer at its next tick, up to a second later.
        /// </summary>
        public override void OnDisappear() {
            base.OnDisappear();
            _timerShouldFire = false;
            WMMediaPlayer.WMMediaPlayer.Instance.PlaybackStatusChangedEvent -= PlaybackStatusChangedEvent;
            WMMediaPlayer.WMMediaPlayer.Instance.SongChangedEvent -= SongChangedEvent;
            WMMediaPlayer.WMMediaPlayer.Instance.ItemChangedEvent -= ItemChangedEvent;
            WMMediaPlayer.WMMediaPlayer.Instance.ItemsChangedEvent -= ItemsChangedEvent;
            WMMediaPlayer.WMMediaPlayer.Instance.ItemTempoRefreshedEvent -= ItemTempoRefreshedEvent;
            WMMediaPlayer.WMMediaPlayer.Instance.EQSettingsChangedEvent -= EQSettingsChangedEvent;
            MusicManager.Instance.MixesChangedEvent -= MixesChangedEvent;
        }
        /// <summary>
        /// Disposes every item view model before clearing the list, so their resources are released
        /// when the page is detached.
        /// </summary>
        public override void OnDetach() {
            base.OnDetach();
            MediaItems.ForEach(x => x.Dispose());
            MediaItems.Clear();
        }

        /// <summary>
        /// Refreshes only when the changed mix shares a title Id with a listed item. For example, a
        /// mix containing title 7 triggers UpdateUI only if some item's CorrespondingMixFile has
        /// Title.Id 7, and a null Mix is ignored.
        /// </summary>
        private void MixesChangedEvent(object sender, MusicManager.MusicMixesChangedEventArgs e) {
            if (e.Mix != null) {
                if (e.Mix.MusicFiles.Any(x => MediaItems.Any(y => y.CorrespondingMixFile?.Title.Id == x.Title.Id))) {
                    UpdateUI();
                }
            }
        }

        /// <summary>
        /// Called each second by the timer. It raises the time-based properties so the slider and
        /// the labels advance.
        /// </summary>
        private void Tick() {
            if (_isDragging) {
                return;
            }
            OnPropertyChanged(nameof(Position));
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(Remaining));
            OnPropertyChanged(nameof(TotalRemaining));
        }

        /// <summary>
        /// newValue is the slider fraction between 0 and 1 and is unboxed as a double. A drag that
        /// ends with no current item only clears the dragging flag.
        /// </summary>
        public void SliderValueChanged(object newValue) {
            _isDragging = false;
            if (WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem != null) {
                var fraction = (double)newValue;
                var duration = WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem.CurrentDuration;
                // A target inside the last five seconds is moved back by five seconds' worth of
                // fraction, and Math.Max keeps the result from going below 0. On a 200-second
                // track, any fraction whose time is past 195 seconds is pulled back.
                if (fraction * duration > duration - 5) {
                    fraction = Math.Max(0, fraction - 5 / duration);
                }
                WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem.CurrentPosition = WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem.CurrentDuration * fraction;
                OnPropertyChanged(nameof(Progress));
            }
        }
        /// <summary>
        /// Within the first 5 seconds of an item this jumps to the previous item, and otherwise it
        /// restarts the current one. At index 0 within those 5 seconds nothing happens.
        /// </summary>
        private void Rew() {

            if (WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem != null) {
                if (WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem.CurrentPosition < 5) {
                    var previousIndex = WMMediaPlayer.WMMediaPlayer.Instance.IndexOfCurrentItem - 1;
                    if (previousIndex >= 0) {
                        WMMediaPlayer.WMMediaPlayer.Instance.PlayItem(WMMediaPlayer.WMMediaPlayer.Instance[previousIndex]);
                    }
                } else {
                    WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem.CurrentPosition = 0;
                }
            }
        }
        private void Fwd() {
            // Does nothing on the last item, because NextItem is null there.
            if (WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem != null && WMMediaPlayer.WMMediaPlayer.Instance.NextItem != null) {
                WMMediaPlayer.WMMediaPlayer.Instance.PlayItem(WMMediaPlayer.WMMediaPlayer.Instance.NextItem);
            }
        }
        private void ItemSelected(MediaItemViewModel itemVm) {
            WMMediaPlayer.WMMediaPlayer.Instance.PlayItem(itemVm.MediaItem);
        }
        /// <summary>
        /// Sets the button image right away instead of waiting for the status event. Starting
        /// playback may also show a playback info dialog without waiting for it.
        /// </summary>
        private void PlayPause() {
            if (WMMediaPlayer.WMMediaPlayer.Instance.IsPlaying) {
                WMMediaPlayer.WMMediaPlayer.Instance.Pause();
                PlayPauseImageSource = ImageSource.FromFile("play");
            } else {
                WMMediaPlayer.WMMediaPlayer.Instance.Play();
                PlayPauseImageSource = ImageSource.FromFile("pause");
                TaskUtilities.FireAndForgetAsync(DialogService.Instance.ShowPlaybackInfoIfNecessaryAsync());
            }
            OnPropertyChanged(nameof(PlayPauseImageSource));
        }
        /// <summary>
        /// Raises the target by one BPM up to a cap of 180, so at 180 it stays at 180. The
        /// notification is raised either way.
        /// </summary>
        private void BPMUp() {
            if (WMMediaPlayer.WMMediaPlayer.Instance.TargetBPM < 180) {
                WMMediaPlayer.WMMediaPlayer.Instance.TargetBPM += 1;
            }
            OnPropertyChanged(nameof(CurrentBPM));
        }
        /// <summary>
        /// Lowers the target by one BPM down to a floor of 60.
        /// </summary>
        private void BPMDown() {
            if (WMMediaPlayer.WMMediaPlayer.Instance.TargetBPM > 60) {
                WMMediaPlayer.WMMediaPlayer.Instance.TargetBPM -= 1;
            }
            OnPropertyChanged(nameof(CurrentBPM));
        }
        private void Reset() {
            WMMediaPlayer.WMMediaPlayer.Instance.ResetBPM();
            OnPropertyChanged(nameof(CurrentBPM));
        }
        /// <summary>
        /// Tapped tempos outside 60 to 180 are ignored. A tap of 200, for example, leaves TargetBPM
        /// unchanged.
        /// </summary>
        private void BpmTapped(int value) {
            if (value >= 60 && value <= 180) {
                WMMediaPlayer.WMMediaPlayer.Instance.TargetBPM = value;
            }
            OnPropertyChanged(nameof(CurrentBPM));
        }
        private void BpmTapInfo() {
            DialogService.Instance.ShowBpmTapMessage();
        }
        /// <summary>
        /// Toggles the tempo lock and refreshes both the lock icon and the boolean bound to it.
        /// </summary>
        private void Fix() {
            WMMediaPlayer.WMMediaPlayer.Instance.FixBPM = !WMMediaPlayer.WMMediaPlayer.Instance.FixBPM;
            OnPropertyChanged(nameof(TempoLockImageSource));
            OnPropertyChanged(nameof(TempoLocked));
        }

        private void PlaybackStatusChangedEvent(object sender, WMMediaPlayer.WMMediaPlayer.PlaybackStatusChangedEventArgs e) {
            UpdateUI();
        }

        /// <summary>
        /// Unlike the loop in OnAppear, this loop has no break, so the last matching view model
        /// wins. AudioFileSource is raised so the waveform source follows the new song.
        /// </summary>
        private void SongChangedEvent(object sender, WMMediaPlayer.WMMediaPlayer.SongChangedEventArgs e) {
            UpdateUI();
            object currentItem = null;
            foreach (var item in MediaItems) {
                if (item.MediaItem == WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem) {
                    currentItem = item;
                }
            }
            CurrentItemChangedEvent.Invoke(this, new CurrentItemChangedEventArgs { Item = currentItem });
            OnPropertyChanged(nameof(AudioFileSource));
        }
        /// <summary>
        /// Disposes the old view models before building a fresh list for the new queue.
        /// ReplaceRange then swaps the whole collection in one operation.
        /// </summary>
        private void ItemsChangedEvent(object sender, WMMediaPlayer.WMMediaPlayer.ItemsChangedEventArgs e) {
            MediaItems.ForEach(x => x.Dispose());
            object currentItem = null;
            var itemsList = new List<MediaItemViewModel>();
            for (int i = 0; i < WMMediaPlayer.WMMediaPlayer.Instance.Count; i++) {
                var mivm = new MediaItemViewModel(WMMediaPlayer.WMMediaPlayer.Instance[i]);
                itemsList.Add(mivm);
                if (mivm.MediaItem == WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem) {
                    currentItem = mivm;
                }
            }
            MediaItems.ReplaceRange(itemsList);
        }
        /// <summary>
        /// Raised when the current item's data changes, so this refreshes the tempo-related
        /// properties and the list binding.
        /// </summary>
        private void ItemChangedEvent(object sender, WMMediaPlayer.WMMediaPlayer.ItemChangedEventArgs e) {

            OnPropertyChanged(nameof(CanTimeShift));
            OnPropertyChanged(nameof(CurrentBPM));
            OnPropertyChanged(nameof(MediaItems));
            OnPropertyChanged(nameof(BpmRangeString));
        }
        /// <summary>
        /// Any tempo refresh can change the range string, but CurrentBPM is only raised when the
        /// refreshed item is the one playing.
        /// </summary>
        private void ItemTempoRefreshedEvent(object sender, WMMediaPlayer.WMMediaPlayer.ItemTempoRefreshedEventArgs e) {
            if (e.Item == WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem) {
                OnPropertyChanged(nameof(CurrentBPM));
            }
            OnPropertyChanged(nameof(BpmRangeString));
        }

        /// <summary>
        /// Item is a MediaItemViewModel from MediaItems, or null when no listed item matches the
        /// current item.
        /// </summary>
        public class CurrentItemChangedEventArgs : EventArgs {
            public object Item { get; set; }
        }
        public event EventHandler<CurrentItemChangedEventArgs> CurrentItemChangedEvent;

        /// <summary>
        /// Remembers which item's cover was last shown, so the collection cover is rebuilt only
        /// after the playing item changes.
        /// </summary>
        private string DisplayedCoverItemIdentifier { get; set; }

        /// <summary>
        /// Collection artwork takes precedence. Otherwise the cover is rebuilt from the playing mix
        /// or library collection only when the current item's identifier differs from the
        /// remembered one. With no current item, the null-conditional comparison yields null rather
        /// than false, so the cover is left as it is.
        /// </summary>
        private void UpdateUI() {

            var currentItem = WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem;

            //Cover image
            if (WMMediaPlayer.WMMediaPlayer.Instance.CollectionArtwork != null) {
                CoverImageSource = WMMediaPlayer.WMMediaPlayer.Instance.CollectionArtwork.ArtworkImageSource;
            } else if(currentItem?.Identifier.Equals(DisplayedCoverItemIdentifier) == false) {
                //Cover
                var playingCollection = PlayerManager.Instance.GetPlayingCollection();
                if (playingCollection is MusicMix mix) {
                    CoverImageSource = ArtworkManager.GetMusicMixArtwork(mix);
                } else if (playingCollection is Data.MusicLibrary.ILibraryCollection collection) {
                    CoverImageSource = ArtworkManager.GetLibraryCollectionArtwork(collection);
                }
            }
            // Updated on every call, including to null, so the next change of item rebuilds the
            // cover.
            DisplayedCoverItemIdentifier = currentItem?.Identifier;

            if (WMMediaPlayer.WMMediaPlayer.Instance.IsPlaying) {
                PlayPauseImageSource = ImageSource.FromFile("pause");
            } else {
                PlayPauseImageSource = ImageSource.FromFile("play");
            }


            // Markers are rebuilt before the notifications are raised, so listeners read the
            // refreshed collection.
            RefreshUserCommentMarkers();
            RaisePropertyChangedEvents();
        }

        private void RaisePropertyChangedEvents() {
            OnPropertyChanged(nameof(ShowCollectionInfo));
            OnPropertyChanged(nameof(CoverImageSource));
            OnPropertyChanged(nameof(PlayPauseImageSource));
            OnPropertyChanged(nameof(CollectionTitle));
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(Remaining));
            OnPropertyChanged(nameof(TotalRemaining));
            OnPropertyChanged(nameof(CanTimeShift));
            OnPropertyChanged(nameof(CurrentBPM));
            OnPropertyChanged(nameof(TempoLockImageSource));
            OnPropertyChanged(nameof(TempoLocked));
            OnPropertyChanged(nameof(ShuffleImageSource));
            OnPropertyChanged(nameof(ShuffleMode));
            OnPropertyChanged(nameof(SinglePlayMode));
            OnPropertyChanged(nameof(EqualizerImageSource));
            OnPropertyChanged(nameof(EqualizerMode));
            OnPropertyChanged(nameof(ShowUserCommentButton));
            OnPropertyChanged(nameof(UserCommentImageSource));
            OnPropertyChanged(nameof(HasUserComment));
        }



        #region UI Properties

        public ImageSource CoverImageSource { get; set; }
        public ImageSource PlayPauseImageSource { get; set; }
        /// <summary>
        /// The collection header is shown only when the queue holds more than one item.
        /// </summary>
        public bool ShowCollectionInfo => WMMediaPlayer.WMMediaPlayer.Instance.Count > 1;
        public string CollectionTitle => WMMediaPlayer.WMMediaPlayer.Instance.CollectionName;

        public double Position {
            get {
                if (WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem != null) {
                    return WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem.CurrentPosition;
                }
                return 0;
            }
        }
        /// <summary>
        /// Position divided by duration, as the slider's 0 to 1 fraction. It is 0 with no current
        /// item.
        /// </summary>
        public double Progress {
            get {
                if (WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem != null) {
                    return WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem.CurrentPosition / WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem.CurrentDuration;
                }
                return 0;
            }
        }
        /// <summary>
        /// Seconds left in the current item, and 0 when there is none.
        /// </summary>
        public double Remaining {
            get {
                if (WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem != null) {
                    return WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem.CurrentDuration - WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem.CurrentPosition;
                }
                return 0;
            }
        }
        public double TotalRemaining => WMMediaPlayer.WMMediaPlayer.Instance.TotalRemainingDuration;
        /// <summary>
        /// Time shifting is offered only when the current item has a known original BPM greater
        /// than 0.
        /// </summary>
        public bool CanTimeShift => WMMediaPlayer.WMMediaPlayer.Instance.OriginalBPMOfItem(WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem) > 0;
        /// <summary>
        /// Shows "n/a" while the target BPM is 0 or less.
        /// </summary>
        public string CurrentBPM {
            get {
                if (WMMediaPlayer.WMMediaPlayer.Instance.TargetBPM > 0) {
                    return WMMediaPlayer.WMMediaPlayer.Instance.TargetBPM.ToString();
                }
                return "n/a";
            }
        }
        /// <summary>
        /// A range supplied by the collection wins. Otherwise the items' BaseBPM values are scanned
        /// in queue order, and items with 0 are skipped without updating lastBpmValue.
        /// </summary>
        public string BpmRangeString {
            get {
                if (WMMediaPlayer.WMMediaPlayer.Instance.CollectionBpmRange != null) {
                    return WMMediaPlayer.WMMediaPlayer.Instance.CollectionBpmRange;
                } else {
                    int lowestBpm = 0;
                    int highestBpm = 0;
                    int lastBpmValue = 0;
                    for (int i = 0; i < WMMediaPlayer.WMMediaPlayer.Instance.Count; i++) {
                        int itemBpm = WMMediaPlayer.WMMediaPlayer.Instance[i].BaseBPM;
                        if (itemBpm > 0) {
                            if (itemBpm > 0) {
                                if (itemBpm < lowestBpm || lowestBpm == 0) {
                                    // The lowest value only moves to a BPM strictly greater than
                                    // the previous item's BPM minus 10. For 120, 100, 125 the
                                    // result is "120 - 125 BPM", because 100 is not above 110. For
                                    // 120, 115 the result is "115 - 120 BPM".
                                    if (lastBpmValue == 0 || itemBpm > (lastBpmValue - 10)) {
                                        lowestBpm = itemBpm;
                                    }
                                }
                            }
                            // The highest value has no such restriction and takes the plain
                            // maximum.
                            if (itemBpm > 0 && itemBpm > highestBpm) {
                                highestBpm = itemBpm;
                            }
                            lastBpmValue = itemBpm;
                        }
                    }

                    // Equal bounds give a single value such as "120 BPM". When no item has a BPM,
                    // a translated text is shown instead.
                    if (lowestBpm > 0) {
                        if (lowestBpm == highestBpm) {
                            return $"{lowestBpm} BPM";
                        } else {
                            return $"{lowestBpm} - {highestBpm} BPM";
                        }
                    } else {
                        return "NoBpm".Translate();
                    }
                }
            }
        }
        public ImageSource TempoLockImageSource {
            get {
                return ImageSource.FromFile(WMMediaPlayer.WMMediaPlayer.Instance.FixBPM ? "lock_closed" : "lock_open");
            }
        }
        public bool TempoLocked => WMMediaPlayer.WMMediaPlayer.Instance.FixBPM;
        /// <summary>
        /// Toggles shuffle on the player and refreshes both the icon and the boolean.
        /// </summary>
        public void Shuffle() {
            WMMediaPlayer.WMMediaPlayer.Instance.ShuffleMode = !WMMediaPlayer.WMMediaPlayer.Instance.ShuffleMode;
            OnPropertyChanged(nameof(ShuffleImageSource));
            OnPropertyChanged(nameof(ShuffleMode));
        }
        public ImageSource ShuffleImageSource {
            get {
                if (WMMediaPlayer.WMMediaPlayer.Instance.ShuffleMode) {
                    return ImageSource.FromFile("shuffle_green");
                } else {
                    return ImageSource.FromFile("shuffle");
                }
            }
        }
        public bool ShuffleMode => WMMediaPlayer.WMMediaPlayer.Instance.ShuffleMode;
        /// <summary>
        /// Toggles single-play mode on the player. Only the boolean is raised, because no icon
        /// depends on it.
        /// </summary>
        public void SinglePlay() {
            WMMediaPlayer.WMMediaPlayer.Instance.SinglePlayMode = !WMMediaPlayer.WMMediaPlayer.Instance.SinglePlayMode;
            OnPropertyChanged(nameof(SinglePlayMode));
        }
        public bool SinglePlayMode => WMMediaPlayer.WMMediaPlayer.Instance.SinglePlayMode;
        /// <summary>
        /// The dialog is not awaited. Resulting EQ changes come back through
        /// EQSettingsChangedEvent.
        /// </summary>
        public void Equalizer() {
            TaskUtilities.FireAndForgetAsync(DialogService.Instance.ShowEqualizerDialogAsync());
        }
        public ImageSource EqualizerImageSource {
            get {
                // The icon is green when boost is on or the curve is not linear. With null
                // settings it stays plain.
                if (WMMediaPlayer.WMMediaPlayer.Instance.EQSettings?.Boost == true ||
                    (WMMediaPlayer.WMMediaPlayer.Instance.EQSettings != null && !WMMediaPlayer.WMMediaPlayer.Instance.EQSettings.IsLinearEQ)) {
                    return ImageSource.FromFile("eq_green");
                } else {
                    return ImageSource.FromFile("eq");
                }
            }
        }
        /// <summary>
        /// Uses the same condition as EqualizerImageSource, so the icon and this flag always agree.
        /// </summary>
        public bool EqualizerMode => WMMediaPlayer.WMMediaPlayer.Instance.EQSettings?.Boost == true ||
                (WMMediaPlayer.WMMediaPlayer.Instance.EQSettings != null && !WMMediaPlayer.WMMediaPlayer.Instance.EQSettings.IsLinearEQ);

        private void EQSettingsChangedEvent(object sender, EventArgs e) {
            OnPropertyChanged(nameof(EqualizerImageSource));
            OnPropertyChanged(nameof(EqualizerMode));
        }

        /// <summary>
        /// Shown only with subscription access and when the playing item has a mix file whose title
        /// is not a silence entry.
        /// </summary>
        public bool ShowUserCommentButton {
            get {
                if (!PurchaseService.Instance.Status.HasFlag(SubscriptionStatus.Access)) {
                    return false;
                }
                // The playing item is the first view model whose IsPlaying is true.
                var mediaItem = MediaItems?.FirstOrDefault(x => x.IsPlaying);
                return mediaItem?.CorrespondingMixFile != null && mediaItem.CorrespondingMixFile.Title.Type != TitleType.Silence;
            }
        }
        /// <summary>
        /// The general comment is the first one without a time position. The getter waits
        /// synchronously for the stored comments, and the bubble turns green when that comment's
        /// text is non-empty.
        /// </summary>
        public ImageSource UserCommentImageSource {
            get {
                var mediaItem = MediaItems?.FirstOrDefault(x => x.IsPlaying);
                if (mediaItem?.CorrespondingMixFile != null) {
                    var comment = Task.Run(async () => {
                        var comments = await MusicManager.Instance.MixFileGetComments(mediaItem.CorrespondingMixFile);
                        return comments.FirstOrDefault(x => !x.Position.HasValue)?.UserComment;
                    }).GetAwaiter().GetResult();
                    if (!string.IsNullOrEmpty(comment)) {
                        return ImageSource.FromFile("comment_bubble_green");
                    }
                }
                return ImageSource.FromFile("comment_bubble");
            }
        }
        /// <summary>
        /// Uses the same lookup as UserCommentImageSource and reports whether a non-empty general
        /// comment exists.
        /// </summary>
        public bool HasUserComment {
            get {
                var mediaItem = MediaItems?.FirstOrDefault(x => x.IsPlaying);
                if (mediaItem?.CorrespondingMixFile != null) {
                    var comment = Task.Run(async () => {
                        var comments = await MusicManager.Instance.MixFileGetComments(mediaItem.CorrespondingMixFile);
                        return comments.FirstOrDefault(x => !x.Position.HasValue)?.UserComment;
                    }).GetAwaiter().GetResult();
                    if (!string.IsNullOrEmpty(comment)) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Opens the dialog for the playing mix file's general comment, and does nothing when the
        /// playing item has no mix file.
        /// </summary>
        public async Task UserComment() {
            var mediaItem = MediaItems?.FirstOrDefault(x => x.IsPlaying);
            if (mediaItem?.CorrespondingMixFile != null) {
                await DialogService.Instance.ShowMusicMixFileDefaultUserCommentDialog(mediaItem.CorrespondingMixFile);
            }
        }

        /// <summary>
        /// position is the slider fraction. Without an active subscription, with a non-double
        /// argument, or when the playing item is a silence title or has no mix file, nothing
        /// happens.
        /// </summary>
        public async Task SliderLongPress(object position) {
            if (!SubscriptionHelper.CheckActiveSubscription()) {
                return;
            }
            var mediaItem = MediaItems?.FirstOrDefault(x => x.IsPlaying);
            if (position is double fraction) {
                if (mediaItem?.CorrespondingMixFile != null && mediaItem.CorrespondingMixFile.Title.Type != TitleType.Silence) {
                    var foundComment = await CommentAtFraction(fraction);
                    // The time defaults to the long-pressed point, truncated to whole seconds, and
                    // is replaced by an existing nearby comment's position so that an edit
                    // overwrites that comment.
                    int commentPosition = SecondsForFraction(fraction);
                    commentPosition = foundComment?.Position ?? commentPosition;
                    // Formats the time as minutes and two-digit seconds. For 125 this gives
                    // "2:05".
                    var commentPositionString = $"{((int)(commentPosition / 60.0)).ToString()}:{(commentPosition % 60).ToString("D2")}";
                    await UserCommentView.ShowDialogAsync($"{mediaItem.CorrespondingMixFile.Title.TitleName}\n{commentPositionString}", foundComment?.UserComment, async (comment) => {
                        // A comment is saved, and the info dialog shown, only when the entered
                        // text differs from the existing one.
                        if (comment != foundComment?.UserComment) {
                            await MusicManager.Instance.MixFileSetComment(mediaItem.CorrespondingMixFile, comment, commentPosition);
                            await DialogService.Instance.ShowCommentInfoIfNecessaryAsync();
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Finds the first comment whose position lies within a fortieth of the title's duration of
        /// the pressed time. For a 200-second title pressed at 0.5 (100 s), the tolerance is 5 s,
        /// so a comment at 103 s matches and one at 106 s does not.
        /// </summary>
        private async Task<TitleUserComment> CommentAtFraction(double fraction) {
            var mediaItem = MediaItems?.FirstOrDefault(x => x.IsPlaying);
            if (mediaItem?.CorrespondingMixFile != null && mediaItem.CorrespondingMixFile.Title.Type != TitleType.Silence) {
                var seconds = mediaItem.CorrespondingMixFile.Title.Duration * fraction;
                var comments = await MusicManager.Instance.MixFileGetComments(mediaItem.CorrespondingMixFile);
                var minDelta = mediaItem.CorrespondingMixFile.Title.Duration / 40.0;
                return comments.FirstOrDefault(x => x.Position.HasValue && Math.Abs(x.Position.Value - seconds) < minDelta);
            }
            return null;
        }
        /// <summary>
        /// Converts the fraction to whole seconds of the playing title by truncation. It returns -1
        /// when no eligible mix file is playing.
        /// </summary>
        private int SecondsForFraction(double fraction) {
            var mediaItem = MediaItems?.FirstOrDefault(x => x.IsPlaying);
            if (mediaItem?.CorrespondingMixFile != null && mediaItem.CorrespondingMixFile.Title.Type != TitleType.Silence) {
                var seconds = mediaItem.CorrespondingMixFile.Title.Duration * fraction;
                return (int)seconds;
            }
            return -1;
        }
        /// <summary>
        /// Works like CommentAtFraction but takes a time in seconds directly, with the same
        /// tolerance of a fortieth of the duration.
        /// </summary>
        private async Task<TitleUserComment> CommentAtPosition(double seconds) {
            var mediaItem = MediaItems?.FirstOrDefault(x => x.IsPlaying);
            if (mediaItem?.CorrespondingMixFile != null && mediaItem.CorrespondingMixFile.Title.Type != TitleType.Silence) {
                var comments = await MusicManager.Instance.MixFileGetComments(mediaItem.CorrespondingMixFile);
                double minDelta = (mediaItem.CorrespondingMixFile.Title.Duration / 40.0);
                return comments.FirstOrDefault(x => x.Position.HasValue && Math.Abs(x.Position.Value - seconds) < minDelta);
            }
            return null;
        }

        /// <summary>
        /// Each comment that has a position becomes a 3-wide marker placed at its position divided
        /// by the title's duration. Comments without a position are skipped, and when nothing
        /// eligible is playing the marker list ends up empty.
        /// </summary>
        private void RefreshUserCommentMarkers() {
            var positions = new List<WowWaveformMarker>();
            var mediaItem = MediaItems?.FirstOrDefault(x => x.IsPlaying);
            if (mediaItem?.CorrespondingMixFile != null) {
                // Waits synchronously for the stored comments, so UpdateUI holds until they are
                // loaded.
                var comments = Task.Run(async () => {
                    return await MusicManager.Instance.MixFileGetComments(mediaItem.CorrespondingMixFile);
                }).GetAwaiter().GetResult();
                if (comments != null) {
                    foreach (var comment in comments) {
                        if (comment.Position.HasValue) {
                            positions.Add(new WowWaveformMarker {
                                RelativePosition = comment.Position.Value / mediaItem.CorrespondingMixFile.Title.Duration,
                                Width = 3,
                                BackgroundColor = Color.FromHex("#00ffc0")
                            });
                        }
                    }
                }
            }
            PositionMarkers.ReplaceRange(positions);
        }
        /// <summary>
        /// Exposes the current item's source as a string for the waveform view, or null when
        /// nothing is current or the source is null.
        /// </summary>
        public string AudioFileSource {
            get {
                var currentItem = WMMediaPlayer.WMMediaPlayer.Instance.CurrentItem;
                if (currentItem != null) {
                    return currentItem.Source?.ToString();
                }
                return null;
            }
        }
        #endregion
    }
}
