/*
 * Shows the contents of one music folder, or of a single mix, as one sorted list mixing mix rows
 * and subfolder rows. It supports search filtering, expanding mixes into their files, and commands
 * to play, reorder, comment on or open options for items. Filter rebuilds the whole list on a
 * background task and hands it to the main thread, which disposes the previous rows before
 * swapping in the new ones. Expansion state is kept in ExpandedItemIds by mix group Id, so it
 * survives each rebuild. While visible, the page listens for mix changes on its own folder and
 * either refilters or pops itself. When AutoAddMusicMix is set, tapping a file adds it to that mix
 * instead of playing it, and this mode is passed down to subfolder pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AlviRel.Data;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.Services;
using AlviRel.ViewModel.CommonDataTemplates;
using Xamarin.Forms;
using CalneZa.Model;
using Acr.UserDialogs;

namespace AlviRel.ViewModel.NavigationViewModels
{
    public class MusicMixGroupViewModel : DSNavigationViewModel
    {
        /// <summary>
        /// Holds mix.Group.Id values. Filter checks this list so that rebuilt rows come back
        /// already expanded.
        /// </summary>
        private List<string> ExpandedItemIds { get; set; } = new List<string>();

        private string _filterString;

        /// <summary>
        /// A write-only setter that marks a mix to open expanded on the next Filter; null values
        /// and ids already present are ignored.
        /// </summary>
        public MusicMix AutoExpandMusicMix
        {
            set
            {
                if (value != null && !ExpandedItemIds.Contains(value.Group.Id))
                {
                    ExpandedItemIds.Add(value.Group.Id);
                }
            }
        }

        public MusicMix AutoAddMusicMix { get; set; }
        public MusicFolder MixGroup { get; private set; }
        public MusicMix Mix { get; private set; }

        /// <summary>
        /// True only once a list has been built and found empty. Before the first Filter completes,
        /// FilteredItems is null and this returns false.
        /// </summary>
        public bool IsEmpty => FilteredItems?.Count == 0;

        public bool ShowFilterField => MixGroup != null;

        public bool ShowCreateCustomMixButton
        {
            get
            {
                // True for the playlists root itself or for any folder that ContainsSubFolder
                // reports under it; it is always false on a single-mix page, where MixGroup is
                // null.
                return MixGroup != null && (MusicManager.Instance.Playlists == MixGroup || MusicManager.Instance.Playlists.ContainsSubFolder(MixGroup, true));
            }
        }

        public bool ShowCreateGroupButton
        {
            get
            {
                return MixGroup != null;
            }
        }

        public bool ShowHeaderButtons
        {
            get
            {
                return ShowCreateCustomMixButton || ShowCreateGroupButton;
            }
        }

        /// <summary>
        /// Item options are turned off while the page is being used to pick files to add to a mix.
        /// </summary>
        public bool OptionsEnabled => AutoAddMusicMix == null;

        public string FilterString
        {
            get
            {
                return _filterString;
            }
            set
            {
                _filterString = value;
            }
        }

        public ICommand FilterCommand { get; private set; }
        public List<object> FilteredItems { get; private set; }
        public bool CanFilter => MixGroup != null;

        public bool CanCreateMusicMix
        {
            get
            {
                return MixGroup != null && (MixGroup == MusicManager.Instance.Playlists || MusicManager.Instance.Playlists.ContainsSubFolder(MixGroup, true));
            }
        }

        public ICommand NewSubgroupCommand { get; private set; }
        public ICommand NewMusicMixCommand { get; private set; }

        public ICommand SelectCommand { get; private set; }
        public ICommand ExpandItemCommand { get; private set; }
        public ICommand ItemOptionsCommand { get; private set; }
        public ICommand ItemCommentCommand { get; private set; }

        public ICommand MoveFileUpCommand { get; private set; }
        public ICommand MoveFileDownCommand { get; private set; }
        public ICommand FileOptionsCommand { get; private set; }
        public ICommand FileCommentCommand { get; private set; }

        public string Title
        {
            get
            {
                // Folder titles take precedence; the mix name is used only on pages built from a
                // single mix, where MixGroup is null.
                if (MixGroup?.MyFolder.Type == Folder.FolderType.Sub)
                {
                    return MixGroup.MyFolder.Name;
                }
                else if (MixGroup?.MyFolder.Type == Folder.FolderType.DownloadsRoot)
                {
                    return "MyDownloads".Translate();
                }
                else if (MixGroup?.MyFolder.Type == Folder.FolderType.PlaylistsRoot)
                {
                    return "MyPlaylists".Translate();
                }
                else if (Mix != null)
                {
                    return Mix.Name;
                }

                return null;
            }
        }

        public MusicMixGroupViewModel(MusicFolder group)
        {
            this.MixGroup = group;

            Init();
        }

        public MusicMixGroupViewModel(MusicMix mix)
        {
            this.Mix = mix;

            // Ensures the single mix's row is built already expanded when Filter first runs.
            AutoExpandMusicMix = mix;

            Init();
        }

        private void Init()
        {
            this.FilterCommand = new DSAsyncCommand<string>(Filter);
            this.NewSubgroupCommand = new DSAsyncCommand(NewSubgroup);
            this.NewMusicMixCommand = new DSAsyncCommand(NewMusicMix);

            this.SelectCommand = new DSAsyncCommand<object>(SelectItem);
            // Uses a plain synchronous Command because ExpandItem only toggles rows in memory.
            // SelectItem also calls ExpandItem directly.
            this.ExpandItemCommand = new Xamarin.Forms.Command<object>(ExpandItem);
            this.ItemOptionsCommand = new DSAsyncCommand<object>(ItemOptions);
            this.ItemCommentCommand = new DSAsyncCommand<object>(ItemComment);

            this.MoveFileUpCommand = new DSAsyncCommand<MusicMixFileTableEntryViewModel>(MoveFileUp);
            this.MoveFileDownCommand = new DSAsyncCommand<MusicMixFileTableEntryViewModel>(MoveFileDown);
            this.FileOptionsCommand = new DSAsyncCommand<MusicMixFileTableEntryViewModel>(FileOptions);
            this.FileCommentCommand = new DSAsyncCommand<MusicMixFileTableEntryViewModel>(FileComment);
        }

        public override void OnAppear()
        {
            base.OnAppear();

            // Refilters with the stored FilterString every time the page appears, so a filter
            // handed over by a parent page takes effect on first display.
            TaskUtilities.FireAndForgetAsync(Filter(FilterString));

            // Subscribed on appear and removed on disappear. Changes made while the page is hidden
            // are picked up by the refilter on the next appear.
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

            // Rows that implement IDisposable are disposed when the page is detached, just as they
            // are when Filter replaces the list.
            FilteredItems?.ForEach(x => (x as IDisposable)?.Dispose());
            FilteredItems?.Clear();
        }

        void MixesChangedEvent(object sender, MusicManager.MusicMixesChangedEventArgs e)
        {
            // Only events for this exact folder object count. Single-mix pages have a null
            // MixGroup and never react.
            if (e.Folder != null && e.Folder == MixGroup)
            {
                Device.BeginInvokeOnMainThread(() => {
                    // A Removed event that carries no mix pops this page. An added or removed mix
                    // rebuilds the list with the current filter.
                    if (e.Type == MusicManager.MusicMixesChangeType.Removed && e.Mix == null)
                    {
                        NavigationService.Instance.Pop();
                    }
                    else if (e.Type == MusicManager.MusicMixesChangeType.Added || e.Type == MusicManager.MusicMixesChangeType.Removed)
                    {
                        TaskUtilities.FireAndForgetAsync(Filter(FilterString));
                    }
                });
            }
        }

        public async Task Filter(string text)
        {
            this.FilterString = text;

            // A loading indicator stays up while the background list is built.
            using (UserDialogs.Instance.Loading())
            {
                await Task.Run(() =>
                {
                    string[] searchTokens = null;

                    if (!string.IsNullOrEmpty(FilterString))
                    {
                        // Splits on single spaces, so "rock live" gives the tokens "rock" and
                        // "live". A null or empty filter leaves searchTokens null, which skips
                        // both filter steps below.
                        searchTokens = FilterString.Split(' ');
                    }

                    List<object> newItems = new List<object>();

                    // mixes

                    List<MusicMix> mixes = new List<MusicMix>();

                    if (MixGroup != null)
                    {
                        mixes = new List<MusicMix>(MixGroup.MusicMixes);
                    }
                    else if (Mix != null)
                    {
                        mixes.Add(Mix);
                    }

                    if (searchTokens != null)
                    {
                        // A mix is kept if its name matches any token, or if any of its files
                        // passes MusicManager.FilterMatch.
                        mixes = new List<MusicMix>(mixes.Where(x => x.Name.StringWordMatchesAnyTokens(searchTokens) || x.MusicFiles.Where(y => MusicManager.FilterMatch(y, searchTokens)).Any()));
                    }

                    foreach (var x in mixes)
                    {
                        var viewModel = new MusicMixTableEntryViewModel(x);
                        viewModel.HighlightedTokens = searchTokens;

                        // Rows for mixes whose group Id was remembered are loaded with their
                        // children, so they stay expanded across rebuilds.
                        if (ExpandedItemIds.Contains(x.Group.Id))
                        {
                            viewModel.LoadChildren(null);
                        }

                        newItems.Add(viewModel);
                    }

                    // subfolders

                    var subfolders = new List<MusicFolder>();

                    if (MixGroup != null)
                    {
                        subfolders = new List<MusicFolder>(MixGroup.SubFolders);
                    }

                    if (searchTokens != null)
                    {
                        // The test is stricter than for mixes: a subfolder's name must match all
                        // tokens, unless ContainsMusicMixMatchingSearchTokens finds a matching mix
                        // inside it.
                        subfolders = new List<MusicFolder>(subfolders.Where(x => x.MyFolder.Name.StringWordMatchesAllTokens(searchTokens) || x.ContainsMusicMixMatchingSearchTokens(searchTokens, true)));
                    }

                    foreach (var x in subfolders)
                    {
                        newItems.Add(new MusicSubFolderTableEntryViewModel(x));
                    }

                    // sortieren

                    newItems.Sort((x, y) =>
                    {
                        // Mixes and subfolders are interleaved by lowercase name. For example,
                        // folder "Alpha" and mix "beta" sort as Alpha, then beta.
                        var xName = string.Empty;
                        var yName = string.Empty;

                        if (x is MusicMixTableEntryViewModel xMix)
                        {
                            xName = xMix.Name;
                        }
                        else if (x is MusicSubFolderTableEntryViewModel xFolder)
                        {
                            xName = xFolder.Name;
                        }

                        if (y is MusicMixTableEntryViewModel yMix)
                        {
                            yName = yMix.Name;
                        }
                        else if (y is MusicSubFolderTableEntryViewModel yFolder)
                        {
                            yName = yFolder.Name;
                        }

                        return xName.ToLowerInvariant().CompareTo(yName.ToLowerInvariant());
                    });

                    // ergebnisse zuweisen

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Runs on the main thread. The old rows are disposed and cleared before
                        // the new list replaces them, and both the list and the empty state then
                        // raise change notifications for the UI.
                        FilteredItems?.ForEach(x => (x as IDisposable)?.Dispose());
                        FilteredItems?.Clear();

                        FilteredItems = newItems;

                        OnPropertyChanged(nameof(FilteredItems));
                        OnPropertyChanged(nameof(IsEmpty));
                    });
                });
            }
        }

        public async Task NewSubgroup()
        {
            if (MixGroup != null)
            {
                await DialogService.Instance.ShowNewSubgroupDialogAsync(MixGroup);
            }
        }

        public async Task NewMusicMix()
        {
            if (MixGroup != null)
            {
                await DialogService.Instance.ShowNewMusicMixDialogAsync(MixGroup);
            }
        }

        public async Task SelectItem(object item)
        {
            if (item is MusicMixTableEntryViewModel vm)
            {
                // Taps on mixes with no files, or a null file list, do nothing.
                if (vm.Mix.MusicFiles?.Count > 0)
                {
                    // In normal mode, tapping a mix plays it from the first file. In add mode, the
                    // tap toggles its expansion instead.
                    if (AutoAddMusicMix == null)
                    {
                        PlayerManager.Instance.Play(vm.Mix, 0, true);

                        NavigationService.Instance.OpenPlayer();
                    }
                    else
                    {
                        // close expander
                        ExpandItem(item);
                    }
                }
            }
            else if (item is MusicMixFileTableEntryViewModel fileVm)
            {
                if (AutoAddMusicMix != null)
                {
                    // Builds a new MusicMixFile from the tapped file's title. If the add dialog
                    // reports it was not executed, nothing further happens.
                    var executed = await DialogService.Instance.ShowAddItemToMusicMixDialogAsync(AutoAddMusicMix, new MusicMixFile(fileVm.File.Title));

                    if (!executed)
                    {
                        return;
                    }

                    var action = await DialogService.Instance.ShowAddItemToMusicMixSuccessDialogAsync(AutoAddMusicMix);

                    if (action == DialogService.PlaylistAddItemSuccessAction.BackToPlaylist)
                    {
                        NavigationService.Instance.BackToPlaylists();
                    }
                }
                else
                {
                    // Finds the mix that owns the file and starts playback at that file's index.
                    var mix = MusicManager.Instance.MusicMixForFile(fileVm.File);

                    if (mix != null)
                    {
                        PlayerManager.Instance.Play(mix, mix.MusicFiles.IndexOf(fileVm.File), true);

                        NavigationService.Instance.OpenPlayer();
                    }
                }
            }
            else  if (item is MusicSubFolderTableEntryViewModel folderVm)
            {
                // The child page inherits the add mode and the filter text, and its OnAppear
                // applies that filter.
                NavigationService.Instance.MusicMixGroup(new MusicMixGroupViewModel(folderVm.SubFolder) { AutoAddMusicMix = AutoAddMusicMix, FilterString = FilterString }, true);
            }
        }

        public void ExpandItem(object item)
        {
            if (item is MusicMixTableEntryViewModel vm)
            {
                // A row is treated as expanded when its Count equals the mix's file count; in that
                // case it collapses, and otherwise it loads its children.
                if (vm.Count == vm.Mix.MusicFiles.Count)
                {
                    vm.UnloadChildren();

                    ExpandedItemIds.Remove(vm.Mix.Group.Id);
                }
                else
                {
                    // The options tutorial runs fire-and-forget and only for mixes that are not
                    // custom playlists.
                    if (vm.Mix.Group.Type != TitleGroup.GroupType.CustomPlaylist)
                    {
                        TaskUtilities.FireAndForgetAsync(DialogService.Instance.ShowMixOptionsTutorialIfNecessaryAsync());
                    }

                    vm.LoadChildren(null);

                    ExpandedItemIds.Add(vm.Mix.Group.Id);
                }
            }
        }

        public async Task ItemOptions(object item)
        {
            if (item is MusicMixTableEntryViewModel vm)
            {
                await DialogService.Instance.ShowMusicMixOptionsDialogAsync(vm.Mix);
            }
            else if (item is MusicSubFolderTableEntryViewModel folderVm)
            {
                await DialogService.Instance.ShowMusicMixFolderOptionsDialogAsync(folderVm.SubFolder);
            }
        }

        public async Task ItemComment(object item)
        {
            if (item is MusicMixTableEntryViewModel vm)
            {
                await DialogService.Instance.ShowMusicMixCommentDialog(vm.Mix);
            }
        }

        public async Task MoveFileUp(MusicMixFileTableEntryViewModel file)
        {
            MusicMix mix = MusicManager.Instance.MusicMixForFile(file.File);

            if (mix == null)
            {
                return;
            }

            int fileIndex = mix.MusicFiles.IndexOf(file.File);

            // The first file cannot move up. For example, index 0 does nothing, while index 3
            // moves to index 2.
            if (fileIndex > 0)
            {
                await mix.MoveMusicMixFile(fileIndex, fileIndex - 1, true);
            }
        }

        public async Task MoveFileDown(MusicMixFileTableEntryViewModel file)
        {
            MusicMix mix = MusicManager.Instance.MusicMixForFile(file.File);

            if (mix == null)
            {
                return;
            }

            int fileIndex = mix.MusicFiles.IndexOf(file.File);

            // The last file, at index Count - 1, stays in place. For example, with 5 files, index
            // 4 does nothing and index 2 moves to index 3.
            if (fileIndex < mix.MusicFiles.Count - 1)
            {
                await mix.MoveMusicMixFile(fileIndex, fileIndex + 1, true);
            }
        }

        public async Task FileOptions(MusicMixFileTableEntryViewModel file)
        {
            await DialogService.Instance.ShowMusicMixFileOptionsDialogAsync(file.File, true, null);
        }

        public async Task FileComment(MusicMixFileTableEntryViewModel file)
        {
            await DialogService.Instance.ShowMusicMixFileDefaultUserCommentDialog(file.File, file.DisplayName);
        }
    }
}
