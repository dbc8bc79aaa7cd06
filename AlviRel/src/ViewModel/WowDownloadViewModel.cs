/*
 * Lists a user's purchased mixes and backed-up playlists that are not yet on the device, lets the
 * user pick some, and imports them. ReloadItems fills Items with up to three DownloadCollection
 * groups from the download list service and the playlist backup service, dropping anything already
 * present locally. Selection state lives on each DownloadItem, and CanStartDownload and
 * AllSelected are recomputed from it whenever ItemSelected or All raise their notifications.
 * StartDownload imports the selected mixes one by one, then the selected playlists, then reloads
 * the list and returns to the root page unless the user cancelled.
 */
using CalneZa;
using CalneZa.Model;
using CalneZa.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AlviRel.Data;
using AlviRel.Data.API.Model;
using AlviRel.Data.API.Service;
using AlviRel.Data.Database;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Import;
using AlviRel.Data.Model;
using AlviRel.Data.MusicLibrary;
using AlviRel.Helpers;
using AlviRel.Model;
using AlviRel.Services;
using AlviRel.View.Basic;
using Xamarin.Forms;

namespace AlviRel.ViewModel
{
    public class WowDownloadViewModel : DSNavigationViewModel
    {
        /// <summary>
        /// Decides which group a DownloadItem lands in, and which import path and options dialog
        /// StartDownload and ItemOptions use for it.
        /// </summary>
        public enum CollectionType
        {
            WOWMix = 0,
            CDMix = 1,
            Playlist = 2
        }

        /// <summary>
        /// One titled group on the screen; HasItems is computed from Count and raises no change
        /// notification of its own.
        /// </summary>
        public class DownloadCollection : System.Collections.ObjectModel.ObservableCollection<DownloadItem>
        {
            public string Name { get; set; }

            public bool HasItems
            {
                get
                {
                    return this.Count > 0;
                }
            }

            public bool Separated { get; set; }
        }

        /// <summary>
        /// A selectable row built either from a purchased download or from a playlist key; only the
        /// fields that belong to its kind are filled.
        /// </summary>
        public class DownloadItem : DSNavigationViewModel
        {
            public DownloadListItem Item { get; set; }

            public PlaylistBackupService.PlaylistKey PlaylistKey { get; set; }

            public string Name { get; set; }

            public string Extension { get; set; }

            public long ValidUntil { get; set; }

            public bool IsSelected { get; set; } = false;

            public CollectionType ItemType { get; set; }

            public ICommand OptionsCommand { get; set; }

            /// <summary>
            /// Playlist rows keep the key for ImportPlaylist and the playlist options dialog, while
            /// Item and Extension stay null.
            /// </summary>
            public DownloadItem(PlaylistBackupService.PlaylistKey key)
            {
                Name = key.Name;
                PlaylistKey = key;
                ItemType = CollectionType.Playlist;
            }

            public DownloadItem(DownloadListItem item)
            {
                // cd starts at 1, so a missing disc number adds no suffix, and a failed TryParse
                // sets cd to 0, which adds none either. Example: Title "Mix" with DiscNumber "2"
                // gives "Mix (CD2)", while DiscNumber "1" gives just "Mix".
                int cd = 1;
                if (item.DiscNumber != null)
                {
                    int.TryParse(item.DiscNumber, out cd);
                }

                string cdText = "CD" + item.DiscNumber;
                string name = item.Title + ((cd > 1) ? " (" + cdText + ")" : "");
                DateTime? validUntil = item.GetValidUntil();

                // A copy: the shown name stays out of the list that DownloadListService keeps.
                Item = Newtonsoft.Json.JsonConvert.DeserializeObject<DownloadListItem>(Newtonsoft.Json.JsonConvert.SerializeObject(item));
                Name = name;
                Item.Title = name;
                Extension = item.AppFileExtension;
                // Stored as Unix seconds, with 0 when GetValidUntil returns null.
                ValidUntil = (validUntil != null) ? new DateTimeOffset(validUntil.Value).ToUnixTimeSeconds() : 0;
                // Additional downloads go to the CD group, all others to the mix group.
                ItemType = item.IsAdditionalDownload ? CollectionType.CDMix : CollectionType.WOWMix;
            }
        }

        /// <summary>
        /// Bound groups in a fixed order: mixes, CDs, then playlists when the download list loaded,
        /// or only playlists when it came back null. CanStartDownload reads them by index.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<DownloadCollection> Items { get; set; } = new System.Collections.ObjectModel.ObservableCollection<DownloadCollection>();

        public ICommand StartDownloadCommand { get; set; }

        public ICommand AllCommand { get; set; }

        public ICommand LaterCommand { get; set; }

        public ICommand ItemSelectedCommand { get; set; }

        #region Overrides
        /// <summary>
        /// The list is rebuilt on each appearance without awaiting it, so the page shows before
        /// loading finishes.
        /// </summary>
        public override void OnAppear()
        {
            base.OnAppear();
            TaskUtilities.FireAndForgetAsync(ReloadItems());
        }
        #endregion

        #region Constructor
        public WowDownloadViewModel()
        {
            StartDownloadCommand = new DSAsyncCommand(StartDownload);
            AllCommand = new Command(All);
            LaterCommand = new Command(Later);
            ItemSelectedCommand = new Command<DownloadItem>(ItemSelected);
        }
        #endregion

        #region ReloadItems
        public async Task ReloadItems()
        {
            // Clearing first means that a reload started from ItemOptions or StartDownload
            // discards all current selections.
            Items.Clear();
            var loading = await DSLoadingView.ShowLoading(StringAdditions.Translate("Loading"), null, (OnPlatform<string>)Application.Current.Resources["NormalFont"]);

            bool noPurchases = false;
            bool connectionError = false;
            DownloadListItem[] downloads = await DownloadListService.Instance.GetDownloadsAsync();
            // Only a null result counts as a connection failure; an empty array does not.
            connectionError = downloads == null;

            if (downloads != null)
            {
                DownloadCollection downloadMixes = new DownloadCollection() { Name = StringAdditions.Translate("MyDownloads"), Separated = true };
                DownloadCollection cdMixes = new DownloadCollection() { Name = StringAdditions.Translate("MyCDs"), Separated = true };

                IEnumerable<TitleGroup> downloadedGroups = await TitleGroupRepository.GetAll();

                foreach (DownloadListItem download in downloads)
                {
                    // Skips downloads whose Id matches a title group already stored in the local
                    // repository, so only items not on the device are offered.
                    if (!downloadedGroups.Any(x => x.Id == download.Id))
                    {
                        DownloadItem item = new DownloadItem(download);
                        item.OptionsCommand = new DSAsyncCommand<DownloadItem>(ItemOptions);

                        if (item.ItemType == CollectionType.WOWMix)
                        {
                            downloadMixes.Add(item);
                        }
                        else
                        {
                            cdMixes.Add(item);
                        }
                    }
                }

                // Set only when the list loaded but nothing was left after filtering, whether the
                // account owns nothing or everything is already downloaded.
                if (!downloadMixes.Any() && !cdMixes.Any())
                {
                    noPurchases = true;
                }

                // An empty CD group keeps its slot at index 1 but gets a blank name.
                if (cdMixes.Count == 0)
                {
                    cdMixes.Name = "";
                }

                Items.Add(downloadMixes);
                Items.Add(cdMixes);
            }

            DownloadCollection playlists = new DownloadCollection() { Name = StringAdditions.Translate("MyPlaylists"), Separated = true };
            IEnumerable<PlaylistBackupService.PlaylistKey> playlistKeys = await PlaylistBackupService.Instance.GetPlaylistsFromShopApi();

            if (playlistKeys != null)
            {
                // Local mixes are copied to an array once, so every key is compared against the
                // same snapshot.
                var localMixes = MusicManager.Instance.Playlists.MusicMixes.ToArray();

                foreach (var key in playlistKeys)
                {
                    // Keys without a name are dropped, as are playlists whose Id matches the group
                    // of a mix already in the library.
                    if (key.Name != null)
                    {
                        if (!localMixes.Any(x => x.Group.Id == key.Id))
                        {
                            playlists.Add(new DownloadItem(key) { OptionsCommand = new DSAsyncCommand<DownloadItem>(ItemOptions) });
                        }
                    }
                }
            }

            Items.Add(playlists);
            await loading.Dismiss();

            // The alert follows a fixed priority: noPurchases first, then connection error, then
            // the generic message. Example: the download list came back null and no playlists
            // remain, so noPurchases is false and connectionError true, which gives the no-network
            // alert. Each case then leaves for the root page.
            if (Items.All(x => x.Count == 0))
            {
                if (noPurchases)
                {
                    await DSAlertView.ShowAlert(StringAdditions.Translate("NoBoughtItems"));
                }
                else if (connectionError)
                {
                    await DSAlertView.ShowAlert(StringAdditions.Translate("NoNetworkTitle"), StringAdditions.Translate("NoNetworkMessage"));
                }
                else
                {
                    await DSAlertView.ShowAlert(StringAdditions.Translate("NoDownloadItems"));
                }

                NavigationService.Instance.Root();
            }
        }
        #endregion

        #region StartDownload
        /// <summary>
        /// Counts selections in the first three groups only, and copes with fewer groups while a
        /// reload is still filling Items.
        /// </summary>
        public bool CanStartDownload
        {
            get
            {
                int c = Items.Count > 0 ? Items[0].Count(x => x.IsSelected) : 0;
                int l = Items.Count > 1 ? Items[1].Count(x => x.IsSelected) : 0;
                int p = Items.Count > 2 ? Items[2].Count(x => x.IsSelected) : 0;

                return c > 0 || l > 0 || p > 0;
            }
        }

        /// <summary>
        /// Toggles in place and raises the notifications that the row and both computed properties
        /// need, since none of them notify on their own.
        /// </summary>
        public void ItemSelected(DownloadItem item)
        {
            item.IsSelected = !item.IsSelected;
            item.OnPropertyChanged("IsSelected");

            if (Items.Count > 0)
            {
                OnPropertyChanged("CanStartDownload");
            }
            OnPropertyChanged("AllSelected");
        }

        /// <summary>
        /// Mix rows open the download options dialog with the copied Item, and playlist rows open
        /// the playlist options dialog; a true result rebuilds the whole list.
        /// </summary>
        public async Task ItemOptions(DownloadItem item)
        {
            if (item.ItemType == CollectionType.WOWMix || item.ItemType == CollectionType.CDMix)
            {
                if (await DialogService.Instance.ShowAccountDownloadOptionsAsync(item.Item))
                {
                    await ReloadItems();
                }
            }
            else if (item.PlaylistKey != null)
            {
                if (await DialogService.Instance.ShowAccountPlaylistOptionsAsync(item.PlaylistKey))
                {
                    await ReloadItems();
                }
            }
        }

        public async Task StartDownload()
        {
            // Both queries are deferred, so each enumeration, Count included, re-reads the current
            // selection across all groups.
            IEnumerable<DownloadItem> downloadItems = from x in Items from y in x where y.IsSelected && y.ItemType != CollectionType.Playlist select y;
            IEnumerable<DownloadItem> playlistItems = from x in Items from y in x where y.IsSelected && y.ItemType == CollectionType.Playlist select y;

            bool isCancelled = false;

            var cts = new System.Threading.CancellationTokenSource();

            // One progress view serves both import phases and is dismissed at whichever point the
            // run ends.
            var progressView = await WowShopImportView.Show(API.UserEmail, null);

            int current = 0;
            int count = downloadItems.Count();

            string importOf = StringAdditions.Translate("Import");
            string ofString = StringAdditions.Translate("ImportOf");

            bool errors = false;
            string error = null;

            // Cancelling marks the run and cancels the token shared by every mix import; the loop
            // checks the flag only before starting the next item.
            progressView.CancelAction = () =>
            {
                isCancelled = true;
                cts.Cancel();
            };

            foreach (var item in downloadItems)
            {
                if (isCancelled)
                {
                    break;
                }

                try
                {
                    progressView.Subtitle = $"{importOf} {current + 1} {StringAdditions.Translate("Of")} {count}";
                    progressView.CurrentProductTitle = item.Name;
                    progressView.Progress = 0;
                    progressView.CancelAction = () =>
                    {
                        isCancelled = true;
                        cts.Cancel();
                    };
                    await MusicMixImporter.ImportFromApi(item.Item, progressView.ProgressHandler, cts.Token);
                }
                catch (WowException ex)
                {
                    await Device.InvokeOnMainThreadAsync(async () =>
                    {
                        await progressView.DismissAsync();
                    });

                    // A known issue closes the progress view and is handled without setting
                    // errors, and the loop then moves on to the next item.
                    ExceptionHandler.HandleKnownIssue(ex);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.LogException(ex, true);

                    // The first unexpected failure records the error and cancels the shared token,
                    // so later mix imports in this loop receive a cancelled token. isCancelled
                    // stays false, so the playlist phase and the final reload still run, and
                    // failures after the token was cancelled are only logged.
                    if (!cts.IsCancellationRequested)
                    {
                        errors = true;
                        error = ex.Message;

                        cts.Cancel();
                    }
                }

                ++current;
            }

            // One toast covers any number of failed mix imports.
            if (errors)
            {
                var toast = new Acr.UserDialogs.ToastConfig(StringAdditions.Translate("DownloadErrorMessage"));
                toast.BackgroundColor = Xamarin.Forms.Color.FromHex("#77000000");
                toast.MessageTextColor = Xamarin.Forms.Color.White;
                toast.Position = Acr.UserDialogs.ToastPosition.Bottom;

                Acr.UserDialogs.UserDialogs.Instance.Toast(toast);
            }

            var errorPlaylists = new List<DownloadItem>();

            // Playlists are imported only if the user did not cancel, and clearing CancelAction
            // means this phase offers no cancel.
            if (playlistItems.Count() > 0 && !isCancelled)
            {
                progressView.CancelAction = null;

                foreach (var item in playlistItems)
                {
                    try
                    {
                        progressView.Subtitle = StringAdditions.Translate("MyPlaylists");
                        progressView.CurrentProductTitle = item.Name;

                        // Each playlist is first tried with false. A KeyNotFoundException queues
                        // it for an optional retry with true, and any other failure is ignored.
                        await MusicMixImporter.ImportPlaylist(item.PlaylistKey, progressView.ProgressHandler, GetLibraryAccess, false);
                    }
                    catch (KeyNotFoundException)
                    {
                        errorPlaylists.Add(item);
                    }
                    catch (Exception)
                    {
                    }

                    ++current;
                }

                if (errorPlaylists.Count > 0)
                {
                    string title = StringAdditions.Translate("PlaylistImportErrorTitle");
                    string message = StringAdditions.Translate("PlaylistImportErrorMessage");
                    string yes = StringAdditions.Translate("PlaylistImportAnyway");

                    string action = await WowDialog.ShowActionsAlertAsync(title,
                        message,
                        new string[] { yes },
                            (OnPlatform<string>)Application.Current.Resources["NormalBoldFont"],
                            (OnPlatform<string>)Application.Current.Resources["BookFont"],
                        true, TextAlignment.Center);

                    // The retry runs only when the user picked the import-anyway action, and
                    // failures during it are ignored.
                    if (yes.Equals(action))
                    {
                        foreach (var item in errorPlaylists)
                        {
                            try
                            {
                                progressView.Subtitle = StringAdditions.Translate("MyPlaylists");
                                progressView.CurrentProductTitle = item.Name;

                                await MusicMixImporter.ImportPlaylist(item.PlaylistKey, progressView.ProgressHandler, GetLibraryAccess, true);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }

                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    await progressView.DismissAsync();
                });
            }

            // With ConfigureAwait(false) the method may resume off the main thread, so the UI work
            // that follows is marshalled back explicitly.
            await MusicManager.Instance.ReloadGroups().ConfigureAwait(false);

            // Dismisses the progress view if it is still shown, as happens when the playlist phase
            // was skipped.
            if (progressView.NavigationPage != null)
            {
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    await progressView.DismissAsync();
                });
            }

            // After a cancel the screen keeps its current list and selections and stays open.
            if (!isCancelled)
            {
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    await ReloadItems();
                });

                NavigationService.Instance.Root();
            }
        }
        #endregion

        #region Get Library Access
        /// <summary>
        /// Passed to ImportPlaylist as the way to obtain music library access, and returns a fresh
        /// access check after any prompt.
        /// </summary>
        public async Task<bool> GetLibraryAccess()
        {
            bool hasLibraryAccess = await MusicLibraryManager.Instance.HasLibraryAccessAsync().ConfigureAwait(false);

            // The non-short-circuit & awaits CanRequestLibraryAccessAsync even when access is
            // already granted. The prompt appears only when access is missing and can be
            // requested.
            if (!hasLibraryAccess & await MusicLibraryManager.Instance.CanRequestLibraryAccessAsync().ConfigureAwait(false))
            {
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    string title = StringAdditions.Translate("MusicLibraryAccess");
                    string message = StringAdditions.Translate("MusicLibraryPlaylistImportMessage");
                    string allow = StringAdditions.Translate("Allow");

                    // Only an accepted dialog leads to the system request; declining leaves access
                    // as it was.
                    if (await WowDialog.ShowActionAlertAsync(title, message, allow.ToUpperInvariant(),
                     (OnPlatform<string>)Application.Current.Resources["BookBoldFont"],
                     (OnPlatform<string>)Application.Current.Resources["BookFont"],
                     TextAlignment.Center).ConfigureAwait(false))
                    {
                        await MusicLibraryManager.Instance.RequestLibraryAccessAsync().ConfigureAwait(false);
                    }
                });
            }

            return await MusicLibraryManager.Instance.HasLibraryAccessAsync().ConfigureAwait(false);
        }
        #endregion

        /// <summary>
        /// Returns false as soon as any row is unselected, and also when there are no rows at all.
        /// </summary>
        public bool AllSelected
        {
            get
            {
                int count = 0;

                foreach (var x in Items)
                {
                    foreach (var y in x)
                    {
                        if (!y.IsSelected)
                        {
                            return false;
                        }
                        ++count;
                    }
                }

                return count > 0;
            }
        }

        /// <summary>
        /// Selects every row in every group, playlists included, and notifies both computed
        /// properties once at the end.
        /// </summary>
        private void All()
        {
            foreach (var x in Items)
            {
                foreach (var y in x)
                {
                    y.IsSelected = true;
                    y.OnPropertyChanged("IsSelected");
                }
            }

            OnPropertyChanged("CanStartDownload");
            OnPropertyChanged("AllSelected");
        }

        /// <summary>
        /// Returns to the root page without importing anything or clearing selections.
        /// </summary>
        public void Later()
        {
            NavigationService.Instance.Root();
        }
    }
}
