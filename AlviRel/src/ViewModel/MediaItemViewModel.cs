/*
 * Wraps one play-queue media item for binding and tracks whether it came from a mix file or a
 * library item. The constructor asks PlayerManager which collection entry produced the media item,
 * builds the four async commands and subscribes to three singleton events. The event handlers only
 * raise PropertyChanged, so bindings re-read the computed properties; nothing here caches their
 * values. The move, comment and mix-aware options actions depend on CorrespondingMixFile, so they
 * do nothing for library items. The singletons keep references to this object through its handlers
 * until Dispose unsubscribes them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.MusicLibrary;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.Model.WMMediaPlayer;
using AlviRel.Services;
using AlviRel.View.DialogViews;
using CalneZa.Model;

#nullable enable

namespace AlviRel.ViewModel
{
    public class MediaItemViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The corresponding media item in the media player of this library item
        /// </summary>
        public WMMediaItem MediaItem { get; set; }

        /// <summary>
        /// If the player items are for mix file items this is set to the MusicMixFile the media 
        /// item was played from. This is null if the media item was played from the library.
        /// </summary>
        public MusicMixFile? CorrespondingMixFile { get; set; }
        private MusicMix? _containingMusicMix;
        /// <summary>
        /// Lazily cached, but only when the file's mix is the playing collection; otherwise it
        /// stays null and the lookup repeats on every read. Once set it is never cleared, even if
        /// another collection starts playing.
        /// </summary>
        private MusicMix? ContainingMusicMix
        {
            get
            {
                if (_containingMusicMix == null && CorrespondingMixFile != null)
                {
                    MusicMix? mix = MusicManager.Instance.MusicMixForFile(CorrespondingMixFile);
                    // Sets _containingMusicMix to the mix only if its the one playing
                    if (PlayerManager.Instance.GetPlayingCollection() == mix)
                    {
                        _containingMusicMix = mix;
                    }
                }
                return _containingMusicMix;
            }
        }

        /// <summary>
        /// If the player item were played from the library this is set to the LibraryAlbum, 
        /// LibraryArtist or LibrarySong it were played from. This is null if the item were
        /// played from a mix
        /// </summary>
        public ILibraryItem? CorrespondingLibraryItem { get; set; }

        // Property changed for render updates
        public event PropertyChangedEventHandler? PropertyChanged; // Need this, or binding won't update upon call

        // Automatically uses the display name of the player item, as the player item
        // knows how to look it up from a mix (if one is set) or from a change media tags property.
        public string DisplayName { get => MediaItem.DisplayName ?? ""; }

        public string DisplayNameShort { get => MediaItem.DisplayNameShort ?? ""; }
        public double Duration { get => MediaItem.CurrentDuration; }
        /// <summary>
        /// Identity comparison, so a distinct media item with equal data never counts as playing.
        /// </summary>
        public bool IsPlaying { get => ReferenceEquals(MediaItem, WMMediaPlayer.Instance.CurrentItem); }
        /// <summary>
        /// Excluding the playing item keeps IsPlaying, IsNext and NotPlayingNotNext mutually
        /// exclusive, even when the same item is both current and next.
        /// </summary>
        public bool IsNext { get => !IsPlaying && ReferenceEquals(MediaItem, WMMediaPlayer.Instance.NextItem); }
        public bool NotPlayingNotNext { get => !IsPlaying && !IsNext; }
        /// <summary>
        /// A tempo of zero or below shows as an empty string, so 0 gives "" and 128 gives "128".
        /// </summary>
        public string BPMString { get { if (MediaItem.BaseBPM <= 0) { return ""; } return MediaItem.BaseBPM.ToString(); } }

        /// <summary>
        /// True when the mix file has at least one comment of any position, not only a
        /// position-less one. False for library items and for a null comment array.
        /// </summary>
        public bool HasDefaultComment { get 
            {
                if (CorrespondingMixFile == null)
                {
                    return false;
                }

                // We need to run this synchronously, as we use it to update styles
                // in the guis.
                TitleUserComment[] comments = Task.Run(async () =>
                {
                    return await MusicManager.Instance.MixFileGetComments(CorrespondingMixFile);
                }).GetAwaiter().GetResult();
                
                if (comments == null)
                {
                    return false;
                }

                return comments.Length > 0;
            }
        }

        public IDSAsyncCommand MoveUpCommand { get; private set; }
        public IDSAsyncCommand MoveDownCommand { get; private set; }
        public IDSAsyncCommand OptionsCommand { get; private set; }
        public IDSAsyncCommand CommentCommand { get; private set; }

        public MediaItemViewModel(WMMediaItem mediaItem)
        {
            MediaItem = mediaItem;
            // Look up the mix file or library item the media item was played from
            object foundItem = PlayerManager.Instance.ItemForMediaItem(mediaItem);
            if (foundItem is MusicMixFile mixFile)
            {
                CorrespondingMixFile = mixFile;
            }
            else if (foundItem is ILibraryItem libraryItem)
            {
                CorrespondingLibraryItem = libraryItem;
            }

            MoveUpCommand = new DSAsyncCommand(MoveUp);
            MoveDownCommand = new DSAsyncCommand(MoveDown);
            OptionsCommand = new DSAsyncCommand(Options);
            CommentCommand = new DSAsyncCommand(UserComment);
            // When these properties changes the styles in the gui should change
            // when the item does stopped playing or started playing (and is next and/or playing)
            PlayerManager.Instance.PlayingSongChangedEvent += PlayingSongChangedEvent;
            PlayerManager.Instance.ItemUpdatedEvent += ItemUpdatedEvent;
            MusicManager.Instance.MixesChangedEvent += this.MixesChangedEvent;
        }

        private void MixesChangedEvent(object? sender, MusicManager.MusicMixesChangedEventArgs e)
        {
            // Matching is done by title id rather than by file reference, so a change to any mix
            // containing the same title refreshes the comment indicator.
            if (e.Mix != null && e.Mix.MusicFiles.Any(x => x.Title.Id == CorrespondingMixFile?.Title.Id))
            {
                InvokePropertyChanged("HasDefaultComment");
            }
        }

        private void ItemUpdatedEvent(object? sender, PlayerManager.ItemUpdatedEventArgs e)
        {
            if (e.Item == CorrespondingMixFile || e.Item == CorrespondingLibraryItem)
            {
                InvokePropertyChanged("Duration");
                InvokePropertyChanged("BPMString");
            }
        }

        /// <summary>
        /// All three flags derive from the player's current and next items, so any song change may
        /// flip each of them.
        /// </summary>
        private void PlayingSongChangedEvent(object? sender, PlayerManager.PlayingSongChangedEventArgs e)
        {
            InvokePropertyChanged("IsPlaying");
            InvokePropertyChanged("IsNext");
            InvokePropertyChanged("NotPlayingNotNext");
        }

        private void InvokePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private async Task Options()
        {
            if (CorrespondingMixFile != null)
            {
                // The second argument is true only when the file's mix is the collection now
                // playing.
                await DialogService.Instance.ShowMusicMixFileOptionsDialogAsync(CorrespondingMixFile, ContainingMusicMix != null, null);
            }
            else if (CorrespondingLibraryItem != null )
            {
                await DialogService.Instance.ShowLibraryItemOptionsDialogAsync(CorrespondingLibraryItem, false);
            }
        }
        private async Task UserComment()
        {
            if (CorrespondingMixFile != null)
            {
                TitleUserComment[] comments = await MusicManager.Instance.MixFileGetComments(CorrespondingMixFile);
                // The default comment is the one without a position.
                TitleUserComment? defaultComment = comments.Where(x => x.Position == null).FirstOrDefault();
                // Opens the default-comment dialog when a default exists or there are no comments
                // at all. Otherwise the first positioned comment is edited instead.
                if (defaultComment != null || comments.Length == 0)
                {
                    await DialogService.Instance.ShowMusicMixFileDefaultUserCommentDialog(CorrespondingMixFile, DisplayName);
                }
                else
                {
                    // Reached only when the array is non-empty and holds no position-less comment,
                    // so Position has a value here.
                    TitleUserComment firstComment = comments.First()!;
                    // Formats the position as minutes and zero-padded seconds. For example, 125
                    // gives 125/60 = 2 and 125%60 = 5, so the text is "2:05".
                    string pos = $"{((int)(firstComment.Position!.Value / 60)).ToString()}:{((int)(firstComment.Position!.Value % 60)).ToString("D2")}";
                    await UserCommentView.ShowDialogAsync(CorrespondingMixFile.Title.TitleName + $"\n{pos}", firstComment.UserComment!,
                        async (comment) =>
                        {
                            // Saves only when the text changed, and keeps the comment at its
                            // original position.
                            if (comment != firstComment.UserComment)
                            {
                                await MusicManager.Instance.MixFileSetComment(CorrespondingMixFile, comment, firstComment.Position);
                            }
                        });
                }
            }
        }

        /// <summary>
        /// Checks only that some collection is playing, not that it is this file's mix.
        /// </summary>
        public bool CanMove { get => CorrespondingMixFile != null && PlayerManager.Instance.GetPlayingCollection() != null; }

        public async Task MoveUp()
        {
            if (CorrespondingMixFile != null)
            {
                // First we find out what is the correct index for incoming and outgoing
                MusicMix? mix = MusicManager.Instance.MusicMixForFile(CorrespondingMixFile);
                if (mix == null)
                {
                    return;
                }
                // The mix's list order is the play order being changed, so the move works on list
                // indices.
                int curIndex = mix.MusicFiles.IndexOf(CorrespondingMixFile);
                // An index of 0 (already first) or -1 (not found) leaves the order unchanged.
                if (curIndex > 0)
                {
                    await mix.MoveMusicMixFile(curIndex, curIndex - 1, true);
                }
            }
        }

        public async Task MoveDown()
        {
            if (CorrespondingMixFile != null)
            {
                // First we find out what is the correct index for incoming and outgoing
                MusicMix? mix = MusicManager.Instance.MusicMixForFile(CorrespondingMixFile);
                if (mix == null)
                {
                    return;
                }
                int curIndex = mix.MusicFiles.IndexOf(CorrespondingMixFile);
                // The last item cannot move down, so nothing happens for it.
                if (curIndex >= 0 && curIndex < mix.MusicFiles.Count - 1)
                {
                    await mix.MoveMusicMixFile(curIndex, curIndex + 1, true);
                }
            }
        }

        /// <summary>
        /// Must be called when the view model is discarded. Otherwise the singleton events keep it
        /// alive and keep raising PropertyChanged on it.
        /// </summary>
        public void Dispose()
        {
            // Whe removes the event handlers so the whole class can be garbage collected
            PlayerManager.Instance.PlayingSongChangedEvent -= PlayingSongChangedEvent;
            PlayerManager.Instance.ItemUpdatedEvent -= ItemUpdatedEvent;
            MusicManager.Instance.MixesChangedEvent -= this.MixesChangedEvent;
        }
    }
}
