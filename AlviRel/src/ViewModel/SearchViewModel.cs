/*
 * Searches local playlists, mixes and custom playlists for a space-separated query and shows
 * matching mixes as disposable entry view models. Search stores the query and calls ReloadAsync,
 * which filters and sorts on a background task and then swaps SearchResults on the main thread. An
 * empty query navigates back to the root instead. While the page is visible it reruns the stored
 * query whenever mixes change, and on detach it disposes and drops the results. Selecting a mix or
 * a file entry starts playback and opens the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Acr.UserDialogs;
using CalneZa.Model;
using AlviRel.Data;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.Services;
using AlviRel.ViewModel.CommonDataTemplates;
using AlviRel.ViewModel.NavigationViewModels;
using Xamarin.Forms;

namespace AlviRel.ViewModel
{
    public class SearchViewModel : DSNavigationViewModel
    {
        #region Commands

        public string SearchString { get; set; }

        public IDSAsyncCommand<string> SearchCommand { get; private set; }

        public ICommand SelectCommand { get; private set; }

        public ICommand ExpandItemCommand { get; private set; }

        public ICommand ItemOptionsCommand { get; private set; }

        #endregion Commands

        public List<MusicMixTableEntryViewModel> SearchResults { get; private set; } = new List<MusicMixTableEntryViewModel>();

        // The search has no add mode, so a result's options are always there.
        public bool OptionsEnabled => true;

        /// <summary>
        /// Tells "no matches" apart from "nothing searched yet": an empty list with a null or empty
        /// SearchString reports false.
        /// </summary>
        public bool HasZeroSearchResults
        {
            get
            {
                return SearchResults.Count == 0 && !string.IsNullOrEmpty(SearchString);
            }
        }

        public SearchViewModel()
        {
            SearchCommand = new DSAsyncCommand<string>(
                Search,
                null);

            SelectCommand = new Command<object>(SelectItem);
            ExpandItemCommand = new Command<MusicMixTableEntryViewModel>(ExpandItem);
            ItemOptionsCommand = new DSAsyncCommand<MusicMixTableEntryViewModel>(ItemOptions, null);
        }

        public override void OnAppear()
        {
            base.OnAppear();

            // Subscribing here and removing the same handler in OnDisappear limits automatic
            // reloads to while the page is shown.
            MusicManager.Instance.MixesChangedEvent += MixesChangedEvent;
        }

        public override void OnDisappear()
        {
            base.OnDisappear();

            MusicManager.Instance.MixesChangedEvent -= MixesChangedEvent;
        }

        public override void OnDetach()
        {
            base.OnDetach();

            // Prevent future crash due to encounted disposed VM
            SearchResults.ForEach(x => (x as IDisposable)?.Dispose());
            SearchResults.Clear();
        }

        /// <summary>
        /// Only posts the reload; ReloadAsync shows the loading dialog itself and moves the
        /// filtering to a background task.
        /// </summary>
        private void MixesChangedEvent(object sender, MusicManager.MusicMixesChangedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await ReloadAsync();
            });
        }

        public async System.Threading.Tasks.Task Search(string text)
        {
            // Go back
            if (string.IsNullOrEmpty(text))
            {
                NavigationService.Instance.Root();
                return;
            }

            // Kept so later mix-change reloads reuse the same query.
            SearchString = text;
            await ReloadAsync();
        }

        #region Private functions

        private async System.Threading.Tasks.Task ReloadAsync()
        {
            // SearchString stays null until the first non-empty search, so a mix change before
            // then does nothing.
            if (SearchString == null)
            {
                return;
            }

            // Splits on single spaces: "rock live" gives "rock" and "live", while consecutive
            // spaces also produce empty tokens.
            var searchTokens = SearchString.Split(' ');

            // The loading indicator is disposed once the background task finishes; by then the
            // result swap has only been posted to the main thread, not necessarily run.
            using (UserDialogs.Instance.Loading(""))
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    var filteredMusicMixes = new List<MusicMix>();

                    filteredMusicMixes.AddRange(MusicManager.Instance.AllMusicMixesWithType(TitleGroup.GroupType.Playlist));
                    filteredMusicMixes.AddRange(MusicManager.Instance.AllMusicMixesWithType(TitleGroup.GroupType.MyMixx));
                    filteredMusicMixes.AddRange(MusicManager.Instance.AllMusicMixesWithType(TitleGroup.GroupType.CustomPlaylist));

                    // A mix is kept if its name matches any token or if at least one of its files
                    // passes MusicManager.FilterMatch with the tokens.
                    filteredMusicMixes = filteredMusicMixes.Where(x => x.Name.StringWordMatchesAnyTokens(searchTokens) || x.MusicFiles.Where(y => MusicManager.FilterMatch(y, searchTokens)).Any()).ToList();

                    // Sorting by lower-cased group name puts results of the same group together;
                    // List.Sort is not stable, so order within a group is not guaranteed.
                    filteredMusicMixes.Sort((x, y) => x.Group.Name.ToLowerInvariant().CompareTo(y.Group.Name.ToLowerInvariant()));

                    var newItems = new List<MusicMixTableEntryViewModel>();

                    foreach (var mix in filteredMusicMixes)
                    {
                        var item = new MusicMixTableEntryViewModel(mix)
                        {
                            HighlightedTokens = searchTokens != null && searchTokens.Any() ? searchTokens : null
                        };

                        newItems.Add(item);
                    }

                    // Old entries are disposed before the list is replaced, and because
                    // SearchResults is a plain List the property is reassigned and announced
                    // rather than changed in place.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Avoid memory leak
                        SearchResults.ForEach(x => (x as IDisposable)?.Dispose());
                        SearchResults.Clear();

                        SearchResults = newItems;

                        OnPropertyChanged(nameof(SearchResults));
                        OnPropertyChanged(nameof(HasZeroSearchResults));
                    });
                });
            }
        }

        public void SelectItem(object item)
        {
            // Play music mix
            if (item is MusicMixTableEntryViewModel mixModel)
            {
                PlayerManager.Instance.Play(mixModel.Mix);
                NavigationService.Instance.OpenPlayer();
                return;
            }

            // Play music mix at specific index
            if (item is MusicMixFileTableEntryViewModel fileModel)
            {
                // A file entry plays its owning mix from that file's position; when no mix owns
                // the file nothing happens.
                var mix = MusicManager.Instance.MusicMixForFile(fileModel.File);

                if (mix != null)
                {
                    PlayerManager.Instance.Play(mix, mix.MusicFiles.IndexOf(fileModel.File));
                    NavigationService.Instance.OpenPlayer();
                }
            }
        }

        public void ExpandItem(MusicMixTableEntryViewModel mixVm)
        {
            // Navigate to collection using nav view model
            NavigationService.Instance.MusicMixGroup(new MusicMixGroupViewModel(mixVm.Mix));
        }

        public async System.Threading.Tasks.Task ItemOptions(MusicMixTableEntryViewModel mixVm)
        {
            await DialogService.Instance.ShowMusicMixOptionsDialogAsync(mixVm.Mix);
        }
        #endregion Private functions
    }
}
