/*
 * Mirrors the shared player singletons into bindable properties for a compact player bar. The
 * constructor wires the two commands, subscribes to the PlayerManager status and track events, and
 * does an initial refresh. Both event handlers funnel into UpdateUI, which recomputes the cover,
 * the texts and the play/pause icon, then raises change notifications for all of them in one
 * batch. The cover is looked up again only when the current item's identifier differs from the one
 * recorded for the last cover.
 */
using System;
using System.ComponentModel;
using AlviRel.Data;
using AlviRel.Data.MusicLibrary;
using AlviRel.Model.WMMediaPlayer;
using AlviRel.Services;
using Xamarin.Forms;

namespace AlviRel.ViewModel
{
    public class SlimPlayerViewModel : INotifyPropertyChanged
    {
        private string DisplayedItemIdentifier { get; set; }


        public SlimPlayerViewModel()
        {
            PlayPauseCommand = new Command(PlayPause);
            OpenPlayerCommand = new Command(OpenPlayer);
            
            // Subscribing before the first refresh keeps the bar in sync with later status and
            // track changes, since every change is routed back through UpdateUI.
            PlayerManager.Instance.PlaybackStatusChangedEvent += PlaybackStatusChangedEvent;
            PlayerManager.Instance.PlayingSongChangedEvent += PlayingSongChangedEvent;

            UpdateUI(WMMediaPlayer.Instance.CurrentItem);
        }

        private void PlaybackStatusChangedEvent(object sender, PlayerManager.PlaybackStatusChangedEventArgs e)
        {
            UpdateUI(WMMediaPlayer.Instance.CurrentItem);
        }

        private void PlayingSongChangedEvent(object sender, PlayerManager.PlayingSongChangedEventArgs e)
        {
            // The event's item drives only the subtitles; the cover and its identifier are still
            // read from CurrentItem inside UpdateUI.
            UpdateUI(e.NewItem);
        }
        

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The item parameter decides only Subtitle1 and Subtitle2; everything else is read from
        /// the WMMediaPlayer singleton.
        /// </summary>
        private void UpdateUI(object item)
        {
            WMMediaItem mediaItem = WMMediaPlayer.Instance.CurrentItem;

            if (WMMediaPlayer.Instance.CollectionArtwork != null)
            {
                // Fix the albumc over for the first song of the collection when lauching a collection
                CoverImageSource = WMMediaPlayer.Instance.CollectionArtwork.ArtworkImageSource;
            }
            else if (mediaItem?.Identifier.Equals(DisplayedCoverItemIdentifier) == false)
            {
                // Reached when the current item's identifier differs from the last cover's, for
                // example on moving from track A to track B. A null item yields a null comparison,
                // which is not false, so the cover is left as it is.
                object collection = PlayerManager.Instance.GetPlayingCollection();

                // If the collection matches neither type, the previous cover stays.
                if (collection is Data.Model.MusicMix musicMix)
                {
                    CoverImageSource = ArtworkManager.GetMusicMixArtwork(musicMix);
                }
                else if (collection is ILibraryCollection libraryCollection)
                {
                    CoverImageSource = ArtworkManager.GetLibraryCollectionArtwork(libraryCollection);
                }
            }

            // This is recorded on every path, including the collection artwork branch, so a later
            // refresh for the same item skips the lookup.
            DisplayedCoverItemIdentifier = mediaItem?.Identifier;

            Title = WMMediaPlayer.Instance.CollectionName;

            // If the item matches neither type, both subtitles keep their previous values.
            if (item is Data.Model.MusicMixFile musicMixFile)
            {
                Subtitle1 = musicMixFile.Title.Artist;
                Subtitle2 = musicMixFile.Title.TitleName;
            }
            else if (item is ILibraryItem libraryItem)
            {
                Subtitle1 = libraryItem.Artist;
                Subtitle2 = libraryItem.Name;
            }

            
            if (WMMediaPlayer.Instance.IsPlaying)
            {
                // The icon shows the action a tap will perform, so playing shows pause.
                PlayPauseImageSource = ImageSource.FromFile("pause");
            }
            else
            {
                PlayPauseImageSource = ImageSource.FromFile("play");
            }

            // The properties have plain setters that raise nothing, so this batch is the only
            // thing that updates the bindings.
            RaisePropertyChangedEvents();
        }

        private void RaisePropertyChangedEvents()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShouldShow"));

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CoverImageSource)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PlayPauseImageSource)));

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Subtitle1)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Subtitle2)));
        }


        private string DisplayedCoverItemIdentifier { get; set; }

        public ImageSource CoverImageSource { get; set; }

        public ImageSource PlayPauseImageSource { get; set; }

        public string Title { get; set; }

        public string Subtitle1 { get; set; }

        public string Subtitle2 { get; set; }
        
        
        public System.Windows.Input.ICommand PlayPauseCommand { get; private set; }

        /// <summary>
        /// The icon is set to match the new state right after the call, and only that one property
        /// is announced.
        /// </summary>
        private void PlayPause()
        {
            if (WMMediaPlayer.Instance.IsPlaying)
            {
                WMMediaPlayer.Instance.Pause();
                PlayPauseImageSource = ImageSource.FromFile("play");
            }
            else
            {
                WMMediaPlayer.Instance.Play();
                PlayPauseImageSource = ImageSource.FromFile("pause");
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PlayPauseImageSource)));
        }


        public System.Windows.Input.ICommand OpenPlayerCommand { get; private set; }

        private void OpenPlayer()
        {
            NavigationService.Instance.OpenPlayer();
        }
    }
}
