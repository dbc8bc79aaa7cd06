/*
 * Lists the files and direct subfolders of one music folder, filtered by space-separated search
 * text and ordered by a chosen sort key. OnAppear subscribes to the music manager's change event
 * and runs Filter. Filter disposes the previous rows and builds a new list of row view models on a
 * worker thread, then calls Sort. Sort copies FilteredItems, sorts the copy and publishes it as
 * Items with change notifications. When a playlist is passed in, selecting a file offers to add it
 * to that playlist instead of playing it, and ShowOptions turns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.Model;
using AlviRel.Services;
using CalneZa.Model;
using Xamarin.Forms;
using System.Windows.Input;
using AlviRel.Helpers;
using AlviRel.Data.Database.Model;
using AlviRel.ViewModel.CommonDataTemplates;
using Acr.UserDialogs;

namespace AlviRel.ViewModel
{
    public class MyMixxTracksViewModel : DSNavigationViewModel
    {
        public string FilterString
        { get; private set; }
        public ICommand FilterCommand
        { get; private set; }

        /// <summary>
        /// Returns null for the MyMixx root folder and the folder's name otherwise; HasFolderName
        /// uses the same test, so the two always agree.
        /// </summary>
        public string FolderName
        {
            get
            {
                if (Folder.MyFolder.Type != Data.Database.Model.Folder.FolderType.MyMixxRoot)
                {
                    return Folder.MyFolder.Name;
                }
                else
                {
                    return null;
                }
            }
        }
        public bool HasFolderName
        {
            get
            {
                return (Folder.MyFolder.Type != Data.Database.Model.Folder.FolderType.MyMixxRoot);
            }
        }

        #region SORTING
        /// <summary>
        /// In each arrow pair only the arrow matching the current SortOrder is green and the rest
        /// are white. Sort raises property changes for all six arrows, so their bindings refresh
        /// after every sort.
        /// </summary>
        public ImageSource ArtistSortDownImageSource
        {
            get
            {
                if (SortOrder == MyMixxSortOrder.ArtistAsc)
                {
                    return ImageSource.FromFile("down_green");
                }
                else
                {
                    return ImageSource.FromFile("down_white");
                }
            }
        }
        public ImageSource ArtistSortUpImageSource
        {
            get
            {
                if (SortOrder == MyMixxSortOrder.ArtistDesc)
                {
                    return ImageSource.FromFile("up_green");
                }
                else
                {
                    return ImageSource.FromFile("up_white");
                }
            }
        }
        public ImageSource TitleSortDownImageSource
        {
            get
            {
                if (SortOrder == MyMixxSortOrder.TitleAsc)
                {
                    return ImageSource.FromFile("down_green");
                }
                else
                {
                    return ImageSource.FromFile("down_white");
                }
            }
        }
        public ImageSource TitleSortUpImageSource
        {
            get
            {
                if (SortOrder == MyMixxSortOrder.TitleDesc)
                {
                    return ImageSource.FromFile("up_green");
                }
                else
                {
                    return ImageSource.FromFile("up_white");
                }
            }
        }
        public ImageSource BpmSortDownImageSource
        {
            get
            {
                if (SortOrder == MyMixxSortOrder.BpmAsc)
                {
                    return ImageSource.FromFile("down_green");
                }
                else
                {
                    return ImageSource.FromFile("down_white");
                }
            }
        }
        public ImageSource BpmSortUpImageSource
        {
            get
            {
                if (SortOrder == MyMixxSortOrder.BpmDesc)
                {
                    return ImageSource.FromFile("up_green");
                }
                else
                {
                    return ImageSource.FromFile("up_white");
                }
            }
        }
        #endregion //SORTING

        public ICommand NewFolderCommand
        {
            get;
            private set;
        }
        public ICommand SortCommand
        {
            get;
            private set;
        }
        public ICommand ItemSelectedCommand
        {
            get;
            private set;
        }
        public ICommand ItemOptionsCommand
        {
            get;
            private set;
        }
        public ICommand ItemCommentCommand
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Items being null makes Items?.Count null, and null == 0 is false, so a list not yet
        /// built does not count as empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return Items?.Count == 0;
            }
        }
        /// <summary>
        /// Holds the unsorted rows from the last Filter. Sort copies this list into Items, so both
        /// lists reference the same row objects.
        /// </summary>
        public List<object> FilteredItems
        {
            get;
            set;
        }

        public List<object> Items
        {
            get;
            set;
        }

        public MusicFolder Folder
        {
            get;
            set;
        }
        /// <summary>
        /// This playlist is used when selecting a song to add to a playlist inside MyMixx
        /// this way it uses the same
        /// </summary>
        /// <value>The playlist.</value>
        public MusicMix Playlist
        {
            get;
            set;
        } = null;

        /// <summary>
        /// True only when no playlist was given; in playlist mode the row options are not offered.
        /// </summary>
        public bool ShowOptions
        {
            get
            {
                return Playlist == null;
            }
        }

        /// <summary>
        /// Starts at TitleAsc and is kept across Filter calls, because Filter calls Sort with no
        /// parameter, which leaves the order unchanged.
        /// </summary>
        private MyMixxSortOrder SortOrder
        {
            get;
            set;
        } = MyMixxSortOrder.TitleAsc;

        /// <summary>
        /// The filter string is carried into subfolder pages by ItemSelected, so a child page opens
        /// already filtered by the same text.
        /// </summary>
        public MyMixxTracksViewModel(MusicFolder parentFolder, MusicMix autoAddPlaylist, string filterString = null)
        {
            Folder = parentFolder;
            Playlist = autoAddPlaylist;
            FilterString = filterString;
            NewFolderCommand = new DSAsyncCommand(NewFolder);
            SortCommand = new DSAsyncCommand<string>(Sort);
            FilterCommand = new DSAsyncCommand<string>(Filter);
            ItemSelectedCommand = new DSAsyncCommand<Object>(ItemSelected);
            ItemOptionsCommand = new DSAsyncCommand<Object>(ItemOptions);
            ItemCommentCommand = new DSAsyncCommand<Object>(ItemComment);
        }

        /// <summary>
        /// Every appearance subscribes and refilters. The filter runs fire-and-forget, so OnAppear
        /// returns before the list is built.
        /// </summary>
        public override void OnAppear()
        {
            base.OnAppear();

            MusicManager.Instance.MixesChangedEvent += MixesChangedEvent;

            TaskUtilities.FireAndForgetAsync(Filter(FilterString));
        }
        /// <summary>
        /// Work is marshalled to the main thread before refiltering, so Filter and its loading
        /// dialog start there. A refresh happens only when the changed folder is Downloads, the
        /// MyMixx root or this folder, or when the changed mix belongs to a MyMixx group.
        /// </summary>
        private void MixesChangedEvent(object sender, MusicManager.MusicMixesChangedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () => 
            {
                if (e.Folder == MusicManager.Instance.Downloads || 
                    e.Folder == MusicManager.Instance.MyMixxRootFolder ||  
                    e.Folder == Folder ||
                    (e.Mix != null && e.Mix.Group.Type == TitleGroup.GroupType.MyMixx)) // If the Event's Folder is in the same hierarchy this folder is in.
                {
                    await Filter(FilterString);
                }
            });
        }

        /// <summary>
        /// Pairs with the subscription in OnAppear. Each appearance adds the handler again, so
        /// without this removal a page shown twice would refilter twice per event.
        /// </summary>
        public override void OnDisappear()
        {
            base.OnDisappear();

            MusicManager.Instance.MixesChangedEvent -= MixesChangedEvent;
        }

        /// <summary>
        /// Disposes and clears FilteredItems. Items is a separate list that is left in place, but
        /// it holds the same row objects, so its rows are disposed too.
        /// </summary>
        public override void OnDetach()
        {
            base.OnDetach();
            if (FilteredItems != null)
            {
                FilteredItems.ForEach((x) =>
                 {
                     if (x is IDisposable y)
                     {
                         y.Dispose();
                     }
                 });
                FilteredItems.Clear();
            }
        }
        /// <summary>
        /// Stores the text and shows a loading dialog while the new rows are built off the main
        /// thread. For example, "deep house" becomes the tokens ["deep", "house"]. Files are
        /// matched against the tokens, and a subfolder is kept when its name matches all tokens or
        /// any of its direct files matches. Folder rows get height 60. Sort runs after the loading
        /// dialog closes and shows its own.
        /// </summary>
        public async Task Filter(string text)
        {
            FilterString = text;
            using (UserDialogs.Instance.Loading("", null, null, true))
            {
                
                await Task.Run(async () =>
                {
                    // The old rows are disposed before the new list exists. Items still holds them
                    // until Sort replaces it.
                    if (FilteredItems != null)
                    {
                        FilteredItems.ForEach((x) =>
                        {
                            if (x is IDisposable y)
                            {
                                y.Dispose();
                            }
                        });
                    }
                    string[] searchTokens = null;
                    // Null or empty text leaves searchTokens null, so subfolders are not filtered.
                    // The split is on single spaces, so "a  b" yields three tokens, one of them
                    // empty.
                    if (!String.IsNullOrEmpty(FilterString))
                    {
                        searchTokens = FilterString.Split(' ');
                    }
                    // Built apart and then shown, so that overlapping filters change no list that is shown.
                    var newItems = new List<object>();
                    List<MusicMixFile> filteredFiles;

                    // The root folder searches through MusicManager with the whole filter string
                    // rather than the tokens.
                    if (Folder.MyFolder.Type == Data.Database.Model.Folder.FolderType.MyMixxRoot)
                    {
                        filteredFiles = MusicManager.Instance.SearchMyMixxFiles(FilterString);
                    }
                    else
                    {
                        filteredFiles = Folder.MusicFiles.Where((x) =>
                        {
                            return MusicManager.FilterMatch(x, searchTokens);
                        }).ToList();
                    }

                    // Rows get the tokens to highlight only when there is at least one token;
                    // otherwise HighlightedTokens is null.
                    newItems.AddRange(filteredFiles.Select((x) =>
                    {
                        return new MusicMixFileTableEntryViewModel(x)
                        {
                            IncludeTitleNumbersInDisplayName = false,
                            HighlightedTokens = searchTokens != null && searchTokens.Any() ? searchTokens : null
                        };
                    }));

                    // Only direct subfolders are listed, and the file match checks only the files
                    // directly inside each subfolder.
                    List<MusicFolder> subfolders = Folder.SubFolders.ToList();
                    if (searchTokens != null)
                    {
                        subfolders = subfolders.Where(x =>
                        {
                            if (StringAdditions.StringWordMatchesAllTokens(x.MyFolder.Name, searchTokens) ||
                                x.MusicFiles.Any(y => MusicManager.FilterMatch(y, searchTokens)))
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }).ToList();
                    }

                    foreach (MusicFolder subFolder in subfolders)
                    {
                        newItems.Add(new MusicSubFolderTableEntryViewModel(subFolder)
                        {
                            Height = 60
                        });
                    }
                    FilteredItems = newItems;
                });
            }
            await Sort();
        }

        /// <summary>
        /// Maps the parameter strings such as "bpm_desc" to a SortOrder; null or an unknown string
        /// keeps the current order. Sorting happens on a copy on a worker thread, and the copy
        /// becomes Items.
        /// </summary>
        public async Task Sort(string param = null)
        {
            if (param != null)
            {
                if (param.Equals("artist_asc"))
                {
                    SortOrder = MyMixxSortOrder.ArtistAsc;
                }
                else if (param.Equals("artist_desc"))
                {
                    SortOrder = MyMixxSortOrder.ArtistDesc;
                }
                else if (param.Equals("title_asc"))
                {
                    SortOrder = MyMixxSortOrder.TitleAsc;
                }
                else if (param.Equals("title_desc"))
                {
                    SortOrder = MyMixxSortOrder.TitleDesc;
                }
                else if (param.Equals("bpm_asc"))
                {
                    SortOrder = MyMixxSortOrder.BpmAsc;
                }
                else if (param.Equals("bpm_desc"))
                {
                    SortOrder = MyMixxSortOrder.BpmDesc;
                }
            }

            OnPropertyChanged("ArtistSortDownImageSource");
            OnPropertyChanged("ArtistSortUpImageSource");
            OnPropertyChanged("TitleSortDownImageSource");
            OnPropertyChanged("TitleSortUpImageSource");
            OnPropertyChanged("BpmSortDownImageSource");
            OnPropertyChanged("BpmSortUpImageSource");

            using (UserDialogs.Instance.Loading("", null, null, true))
            {
                // The copy is sorted, not FilteredItems or the list bound to the view, so the
                // shown list is not reordered while the sort runs.
                List<object> sort = new List<object>(FilteredItems);
                await Task.Run(() =>
                {
                    sort.Sort((m1, m2) =>
                   {
                       object key1 = null;
                       object key2 = null;
                       var f1 = m1 as MusicMixFileTableEntryViewModel;
                       var f2 = m2 as MusicMixFileTableEntryViewModel;
                       var folder1 = m1 as MusicSubFolderTableEntryViewModel;
                       var folder2 = m2 as MusicSubFolderTableEntryViewModel;

                       if (f1 != null && f2 != null)
                       {
                           // Descending orders swap the operands rather than negating the result.
                           // For ArtistDesc, f2's artist is compared with f1's.
                           switch (SortOrder)
                           {
                               case MyMixxSortOrder.ArtistAsc:
                                   key1 = f1.File.Title.Artist;
                                   key2 = f2.File.Title.Artist;
                                   break;
                               case MyMixxSortOrder.ArtistDesc:
                                   key1 = f2.File.Title.Artist;
                                   key2 = f1.File.Title.Artist;
                                   break;
                               case MyMixxSortOrder.TitleAsc:
                                   key1 = f1.File.Title.TitleName;
                                   key2 = f2.File.Title.TitleName;
                                   break;
                               case MyMixxSortOrder.TitleDesc:
                                   key1 = f2.File.Title.TitleName;
                                   key2 = f1.File.Title.TitleName;
                                   break;
                               case MyMixxSortOrder.BpmAsc:
                                   key1 = f1.File.Title.BPM;
                                   key2 = f2.File.Title.BPM;
                                   break;
                               case MyMixxSortOrder.BpmDesc:
                                   key1 = f2.File.Title.BPM;
                                   key2 = f1.File.Title.BPM;
                                   break;
                               default:
                                   break;
                           }
                       }
                       // Folders are Less than Files
                       else if (f1 != null && folder2 != null)
                       {
                           // A file placed against a folder returns 1, so folders come before
                           // files in every sort order.
                           return 1;
                       }
                       else if (folder1 != null && f2 != null)
                       {
                           return -1;
                       }
                       else if (folder1 != null && folder2 != null)
                       {
                           // Folders are ordered by name and reversed only for TitleDesc. Under
                           // ArtistDesc or BpmDesc they stay in ascending name order.
                           if (SortOrder == MyMixxSortOrder.TitleDesc)
                           {
                               key1 = folder2.Name;
                               key2 = folder1.Name;
                           }
                           else
                           {
                               key1 = folder1.Name;
                               key2 = folder2.Name;
                           }
                       }
                   // A null key sorts before a non-null one. Because descending orders swap the
                   // keys, nulls end up last there: in ArtistDesc, a track f1 with no artist
                   // becomes key2, and the comparison returns 1.
                   if (key1 == null && key2 == null)
                       {
                           return 0;
                       }
                       else if (key1 == null && key2 != null)
                       {
                           return -1;
                       }
                       else if (key1 != null && key2 == null)
                       {
                           return 1;
                       }
                   // Only int and string keys are compared. Keys of any other type, or of mixed
                   // types, fall through to return 0 and count as equal.
                   if (key1 is int && key2 is int)
                       {
                           int o1 = (int)key1;
                           int o2 = (int)key2;
                           return o1.CompareTo(o2);
                       }
                       if (key1 is string && key2 is string)
                       {
                           string s1 = (string)key1;
                           string s2 = (string)key2;
                           int res = s1.CompareTo(s2);
                           // Ties on the key are broken by ascending title even in descending
                           // orders. For example, two tracks by the same artist titled "X" and "Y"
                           // stay X before Y under ArtistDesc. Folders have no f1 or f2, so folder
                           // ties stay at 0.
                           if (res == 0)
                           {
                               if (!String.IsNullOrEmpty(f1?.File.Title.TitleName) && !String.IsNullOrEmpty(f2?.File.Title.TitleName))
                               {
                                   return f1.File.Title.TitleName.CompareTo(f2.File.Title.TitleName);
                               }
                           }
                           return res;
                       }
                       return 0;
                   });
                });
                // The sorted copy is published, and IsEmpty is raised as well because it is
                // derived from Items.
                Items = sort;
                OnPropertyChanged("Items");
                OnPropertyChanged("IsEmpty");
            }
        }

        private async Task NewFolder()
        {
            // Without a folder the command does nothing.
            if (this.Folder != null)
            {
                await DialogService.Instance.ShowNewSubgroupDialogAsync(Folder);
            }
        }

        // Touch handling

        private async Task ItemSelected(object obj)
        {
            // In playlist mode a new MusicMixFile is built from the row's title for the add
            // dialog, and the page navigates back only when the success dialog returns
            // BackToPlaylist. Otherwise the file plays and the player opens. A subfolder row opens
            // a child page that gets the same playlist and filter string.
            var fileVM = obj as MusicMixFileTableEntryViewModel;
            if (fileVM != null)
            {
                if (Playlist != null)
                {
                    if (await DialogService.Instance.ShowAddItemToMusicMixDialogAsync(Playlist, new MusicMixFile(fileVM.File.Title)))
                    {
                        if (await DialogService.Instance.ShowAddItemToMusicMixSuccessDialogAsync(Playlist) == DialogService.PlaylistAddItemSuccessAction.BackToPlaylist)
                        {
                            NavigationService.Instance.BackToPlaylists();
                        }
                    }
                }
                else
                {
                    PlayerManager.Instance.Play(fileVM.File);
                    NavigationService.Instance.OpenPlayer();
                }
            }
            else
            {
                var subFolderVM = obj as MusicSubFolderTableEntryViewModel;
                if (subFolderVM != null)
                {
                    NavigationService.Instance.MyMixxTracksFolder(subFolderVM.SubFolder, true, Playlist, FilterString);
                }
            }
        }
        private async Task ItemOptions(object obj)
        {
            var fileVM = obj as MusicMixFileTableEntryViewModel;
            if (fileVM != null)
            {
                // The second argument is true for any folder other than the MyMixx root, which is
                // passed as the third argument.
                await DialogService.Instance.ShowMusicMixFileOptionsDialogAsync(fileVM.File, this.Folder != MusicManager.Instance.MyMixxRootFolder, MusicManager.Instance.MyMixxRootFolder);
            }
            else
            {
                var folderVM = obj as MusicSubFolderTableEntryViewModel;
                if (folderVM != null)
                {
                    await DialogService.Instance.ShowMusicMixFolderOptionsDialogAsync(folderVM.SubFolder);
                }
            }

        }
        private async Task ItemComment(object obj)
        {
            // Only file rows open the comment dialog; folder rows are ignored.
            var fileVM = obj as MusicMixFileTableEntryViewModel;
            if (fileVM != null)
            {
                await DialogService.Instance.ShowMusicMixFileDefaultUserCommentDialog(fileVM.File, fileVM.DisplayName);
            }
        }
        /// <summary>
        /// Set from Sort's parameter strings. This class never uses the numeric values.
        /// </summary>
        public enum MyMixxSortOrder
        {
            ArtistAsc = 0,
            ArtistDesc,
            TitleAsc,
            TitleDesc,
            BpmAsc,
            BpmDesc
        }
    }
}
