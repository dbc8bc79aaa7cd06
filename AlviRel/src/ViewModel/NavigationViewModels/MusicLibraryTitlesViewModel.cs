/*
 * Presents the music library's titles as a list that can be searched, filtered by a BPM range and
 * sorted. Sort, Filter and SetBpmRange all end in Filter. Filter reloads the titles in the current
 * SortOrder on a background task, keeps those matching the search tokens and BPM range, and
 * publishes them as FilteredItems. While the page is shown, library change events rerun the
 * filter. Tapping an item either adds it to AutoAddMusicMix through dialogs or plays it and opens
 * the player.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using CalneZa.Model;
using AlviRel.Data;
using AlviRel.Data.Model;
using AlviRel.Data.MusicLibrary;
using AlviRel.Helpers;
using AlviRel.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlviRel.ViewModel.NavigationViewModels
{
    public class MusicLibraryTitlesViewModel : DSNavigationViewModel
    {
        public string FilterString { get; private set; }
        public ICommand FilterCommand { get; private set; }
        public ICommand BpmRangeCommand { get; private set; }

        /// <summary>
        /// Null means no BPM filtering; otherwise Item1 and Item2 are inclusive lower and upper
        /// bounds, as tested in Filter.
        /// </summary>
        Tuple<int, int> BpmRange { get; set; }
        public string BpmRangeString
        {
            get
            {
                // With no range the translated "all" label is shown; a range of (90, 120) reads
                // "90 - 120".
                if (BpmRange == null)
                    return StringAdditions.Translate("BpmAll");
                else
                    return $"{BpmRange.Item1} - {BpmRange.Item2}";
            }
        }

        public bool CanFilterByBpm => MusicLibraryManager.Instance.SupportsSortingTitlesByBpm;

        /// <summary>
        /// The four arrow image properties below turn green only for the artist and title orders,
        /// so BpmAsc and BpmDesc leave every arrow white.
        /// </summary>
        MusicLibraryTitlesSortOrder SortOrder { get; set; } = MusicLibraryTitlesSortOrder.TitleAsc;

        public ImageSource ArtistSortDownImageSource => SortOrder == MusicLibraryTitlesSortOrder.ArtistAsc ? ImageSource.FromFile("down_green") : ImageSource.FromFile("down_white");
        public ImageSource ArtistSortUpImageSource => SortOrder == MusicLibraryTitlesSortOrder.ArtistDesc ? ImageSource.FromFile("up_green") : ImageSource.FromFile("up_white");

        public ImageSource TitleSortDownImageSource => SortOrder == MusicLibraryTitlesSortOrder.TitleAsc ? ImageSource.FromFile("down_green") : ImageSource.FromFile("down_white");
        public ImageSource TitleSortUpImageSource => SortOrder == MusicLibraryTitlesSortOrder.TitleDesc ? ImageSource.FromFile("up_green") : ImageSource.FromFile("up_white");

        public ICommand SortCommand { get; private set; }

        public ICommand ItemSelectedCommand { get; private set; }
        public ICommand ItemOptionsCommand { get; private set; }

        public List<MusicLibraryTitleTableEntryViewModel> FilteredItems { get; set; }

        public MusicMix AutoAddMusicMix { get; set; }
        /// <summary>
        /// Options are hidden while the list picks titles for a mix, because a tap then adds to
        /// that mix.
        /// </summary>
        public bool ShowOptions { get => AutoAddMusicMix == null; }

        public MusicLibraryTitlesViewModel() : base()
        {
            this.SortCommand = new DSAsyncCommand<string>(Sort);
            this.FilterCommand = new DSAsyncCommand<string>(Filter);
            this.BpmRangeCommand = new DSAsyncCommand(SetBpmRange);
            this.ItemSelectedCommand = new DSAsyncCommand<MusicLibraryTitleTableEntryViewModel>(ItemSelected);
            this.ItemOptionsCommand = new DSAsyncCommand<MusicLibraryTitleTableEntryViewModel>(ItemOptions);
        }

        #region Lifecycle

        public override void OnAppear()
        {
            base.OnAppear();
            // The subscription exists only between OnAppear and OnDisappear, so changes while
            // hidden trigger no reload; on first appearance FilterString is still null, which
            // loads every title.
            MusicLibraryManager.Instance.LibraryTitlesChangedEvent += LibraryTitlesChangedEvent;
            TaskUtilities.FireAndForgetAsync(this.Filter(this.FilterString));
        }

        void LibraryTitlesChangedEvent(object sender, EventArgs e)
        {
            // The event may be raised off the UI thread, so the reload is marshalled to the main
            // thread before it starts.
            Device.BeginInvokeOnMainThread(() =>
            {
                TaskUtilities.FireAndForgetAsync(this.Filter(this.FilterString));
            });
        }

        public override void OnDisappear()
        {
            base.OnDisappear();
            MusicLibraryManager.Instance.LibraryTitlesChangedEvent -= LibraryTitlesChangedEvent;
        }

        public override void OnDetach()
        {
            base.OnDetach();

            // Entries are disposed when the page detaches, mirroring the disposal Filter does
            // before each rebuild.
            this.FilteredItems?.ForEach(x => x?.Dispose());
            this.FilteredItems?.Clear();
        }

        #endregion

        #region Commands

        public async Task Sort(string param = null)
	{
		// A null or unrecognised parameter keeps the current order but still refreshes the arrows
		// and reloads the list.
		if (param != null)
		{
			if (param.Equals("artist_asc"))
				SortOrder = MusicLibraryTitlesSortOrder.ArtistAsc;
			else if (param.Equals("artist_desc"))
				SortOrder = MusicLibraryTitlesSortOrder.ArtistDesc;
			else if (param.Equals("title_asc"))
				SortOrder = MusicLibraryTitlesSortOrder.TitleAsc;
			else if (param.Equals("title_desc"))
				SortOrder = MusicLibraryTitlesSortOrder.TitleDesc;
			else if (param.Equals("bpm_asc"))
				SortOrder = MusicLibraryTitlesSortOrder.BpmAsc;
			else if (param.Equals("bpm_desc"))
				SortOrder = MusicLibraryTitlesSortOrder.BpmDesc;
		}

            // The arrow images are computed from SortOrder and have no setters, so each needs an
            // explicit change notification.
            base.OnPropertyChanged(nameof(ArtistSortDownImageSource));
            base.OnPropertyChanged(nameof(ArtistSortUpImageSource));
            base.OnPropertyChanged(nameof(TitleSortDownImageSource));
            base.OnPropertyChanged(nameof(TitleSortUpImageSource));

        await this.Filter(this.FilterString);
        }

        public async Task Filter(string text)
        {
            // Stored first because the background task reads FilterString rather than the
            // argument, and later Sort and SetBpmRange calls reuse it.
            this.FilterString = text;
            using (UserDialogs.Instance.Loading())
            {
                // Old entries are disposed and cleared before the replacement list is built.
                this.FilteredItems?.ForEach(x => x?.Dispose());
                this.FilteredItems?.Clear();

                this.FilteredItems = await Task.Run(async () =>
                {
                    var libItems = MusicLibraryManager.Instance.LoadTitles(this.SortOrder);

                    // Splits on single spaces, so "deep house" gives two tokens; a null or empty
                    // filter passes null tokens to FilterMatch.
                    string[] searchTokens = String.IsNullOrEmpty(this.FilterString) ? null : this.FilterString.Split(' ');

                    var filteredItems = new List<MusicLibraryTitleTableEntryViewModel>();

                    foreach (var item in libItems)
                    {
                        var include = MusicLibraryManager.FilterMatch(item, searchTokens);

                        if (include && this.BpmRange != null)
                        {
                            // The tempo is looked up only for items that already match the text
                            // and only when a range is set. If it is zero or less and the library
                            // supports BPM sorting, the library's own BPM is used. With a range of
                            // (100, 130), no stored tempo and a library BPM of 128, the title is
                            // included.
                            var tempo = await TempoManager.Instance.GetFileTempoAsync(item.ItemUri, item.Identifier, false).ConfigureAwait(false);
                            if (tempo <= 0 && MusicLibraryManager.Instance.SupportsSortingTitlesByBpm)
                                tempo = item.BPM;

                            include = tempo >= this.BpmRange.Item1 && tempo <= this.BpmRange.Item2;
                        }

                        if (include)
                            filteredItems.Add(new MusicLibraryTitleTableEntryViewModel(item) { IncludeTitleNumbersInDisplayName = false });
                    }

                    return filteredItems;
                });
            }

            // Raised after the loading indicator is disposed, so the list binding refreshes once
            // with the complete result.
            base.OnPropertyChanged(nameof(this.FilteredItems));
        }
        public async Task SetBpmRange()
        {
            var selectionResult = await DialogService.Instance.ShowBpmRangeSelectionDialogAsync();
            // Cancelling keeps the previous range and leaves the list as it is.
            if (selectionResult.UserCancelled)
                return;

            // The range label is refreshed before the list is rebuilt with the new bounds.
            this.BpmRange = selectionResult.SelectedRange;
            base.OnPropertyChanged(nameof(BpmRangeString));

            await this.Filter(this.FilterString);
        }

        async Task ItemSelected(MusicLibraryTitleTableEntryViewModel titleVm)
        {
            if (AutoAddMusicMix != null)
            {
                MusicMixFile musicMixFile = null;
                using (UserDialogs.Instance.Loading())
                {
                    musicMixFile = await MusicManager.Instance.CreateMixFile(titleVm.Item);
                }

                // If no mix file could be created, selection ends silently with no dialog.
                if (musicMixFile == null)
                    return;

                var added = await DialogService.Instance.ShowAddItemToMusicMixDialogAsync(this.AutoAddMusicMix, musicMixFile);
                if (!added)
                    return;

                var action = await DialogService.Instance.ShowAddItemToMusicMixSuccessDialogAsync(this.AutoAddMusicMix);
                // Only the BackToPlaylist choice navigates away; any other choice keeps the user
                // on this list to pick more titles.
                if (action == DialogService.PlaylistAddItemSuccessAction.BackToPlaylist)
                    NavigationService.Instance.BackToPlaylists();
            }
            else
            {
                 // Outside mix mode, a tap starts playback of the title and then shows the player.
                 PlayerManager.Instance.Play(titleVm.Item);
                 NavigationService.Instance.OpenPlayer();
            }
        }
        
        async Task ItemOptions(MusicLibraryTitleTableEntryViewModel titleVm)
        {
            await DialogService.Instance.ShowLibraryItemOptionsDialogAsync(titleVm.Item, true);
        }
        #endregion
    }
}
