/*
 * Wraps one library item as a bindable list row that formats its display text and exposes its
 * duration and playing state. The constructor subscribes to the player manager's song-changed
 * event. Dispose must be called to unsubscribe, since the long-lived manager otherwise keeps the
 * row alive. When the song changes, only rows holding the old or new item raise a change for
 * IsPlaying, so their views re-read it.
 */
using System;
using System.ComponentModel;
using AlviRel.Data;
using AlviRel.Data.MusicLibrary;

namespace AlviRel.ViewModel.NavigationViewModels
{
    public class MusicLibraryTitleTableEntryViewModel : INotifyPropertyChanged, IDisposable
    {

        public ILibraryItem Item { get; private set; }
        public bool IncludeTitleNumbersInDisplayName { get; set; } = true;

        public MusicLibraryTitleTableEntryViewModel(ILibraryItem item)
        {
            this.Item = item;
            PlayerManager.Instance.PlayingSongChangedEvent += PlayingSongChangedEvent;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void PlayingSongChangedEvent(object sender, PlayerManager.PlayingSongChangedEventArgs e)
        {
            // Matching is by reference, so only the same item instance counts. Both the old and
            // the new row notify, so one turns off and the other turns on.
            if (this.Item == e.OldItem || this.Item == e.NewItem)
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsPlaying"));
            }
        }

        public string DisplayName
        {
            get
            {
                try
                {
                    if (IncludeTitleNumbersInDisplayName && Item.CustomTrackNo > 0)
                    {
                        // For track 3, the prefix is "03  ". A name "03 Intro" drops its "03 ", so
                        // the result is "03  Artist - Intro" without the number appearing twice.
                        var prefix = $"{Item.CustomTrackNo:D2}" + "  ";
                        var song = Item.Name ?? "";
                        var numberPrefix = $@"{Item.CustomTrackNo:D2}" + " ";
                        if (song.IndexOf(numberPrefix) == 0)
                        {
                            song = song.Substring(numberPrefix.Length);
                        }
                        return prefix + Item.Artist + " - " + song;
                    }
                    else
                    {
                        return Item.Artist + " - " + Item.Name;
                    }
                }
                catch { }
                // Any exception while formatting ends here, so the row still shows text.
                return "n/a";
            }
        }

        public double Duration
        {
            get
            {
                return Item.Duration;
            }
        }

        public bool IsPlaying
        {
            get
            {
                object playingItem = PlayerManager.Instance.GetPlayingItem();
                // The null check keeps every row from reporting playing when nothing plays.
                return playingItem != null && Item == playingItem;
            }
        }

        public void Dispose()
        {
            PlayerManager.Instance.PlayingSongChangedEvent -= PlayingSongChangedEvent;
        }
    }
}
