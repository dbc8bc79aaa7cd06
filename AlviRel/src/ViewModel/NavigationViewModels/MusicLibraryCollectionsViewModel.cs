/*
 * Drives a library screen that lists collections in one of two modes. The root mode takes its
 * collections from a loader function. The nested mode works inside a parent collection: a folder
 * shows its child playlists, and a playlist shows only itself, already expanded. Filter builds the
 * entry view models on a worker thread and swaps them in on the main thread, disposing the old
 * ones. Expansion is remembered by identifier, so it survives every rebuild. Selecting an item
 * plays it, expands it or opens a nested screen. When AutoAddMusicMix is set, selecting a title
 * adds it to that mix instead.
 */
using Acr.UserDialogs;
using CalneZa.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AlviRel.Data;
using AlviRel.Data.Model;
using AlviRel.Data.MusicLibrary;
using AlviRel.Helpers;
using AlviRel.Services;
using Xamarin.Forms;

namespace AlviRel.ViewModel.NavigationViewModels
{
	public class MusicLibraryCollectionsViewModel : DSNavigationViewModel
	{
		/// <summary>
		/// These are the identifiers of collections whose titles are shown. Filter consults them on
		/// each rebuild, and ExpandItem keeps them current.
		/// </summary>
		private List<string> ExpandedItemIds { get; set; } = new List<string>();

		private string _filterString;

		/// <summary>
		/// A non-null value switches the screen into add-to-mix mode: titles go into this mix
		/// instead of playing, and OptionsEnabled turns false.
		/// </summary>
		public MusicMix AutoAddMusicMix { get; set; }

		/// <summary>
		/// Only the first constructor sets this, and Filter gives it precedence over Collection.
		/// </summary>
		private Func<ILibraryCollection[]> CollectionsLoader { get; set; }

		private ILibraryCollection Collection { get; set; }

		/// <summary>
		/// This is false while FilteredItems is still null before the first Filter finishes, and
		/// true only for an empty result.
		/// </summary>
		public bool IsEmpty { get => FilteredItems?.Count == 0; }

		public bool ShowFilterField { get => Collection == null || Collection.IsFolder; }

		public bool OptionsEnabled { get => AutoAddMusicMix == null; }

		public ICommand FilterCommand { get; private set; }

		public string FilterString
		{
			get => _filterString;
			set => _filterString = value;
		}

		public List<object> FilteredItems { get; private set; }

		public bool CanFilter { get => Collection == null || !Collection.IsFolder; }

		public ICommand SelectCommand { get; private set; }

		public ICommand ExpandItemCommand { get; private set; }

		public ICommand ItemOptionsCommand { get; private set; }

		public ICommand TitleOptionsCommand { get; private set; }

		private string _title;
		/// <summary>
		/// An explicitly set title wins. Otherwise the parent collection's name is used, which
		/// leaves the root mode without a title null.
		/// </summary>
		public string Title
		{
			get
			{
				if (_title == null && Collection != null)
				{
					return Collection.CollectionName;
				}

				return _title;
			}
			set => _title = value;
		}

		public MusicLibraryCollectionsViewModel(Func<ILibraryCollection[]> collectionsLoader)
		{
			CollectionsLoader = collectionsLoader;
			Init();
		}

		public MusicLibraryCollectionsViewModel(ILibraryCollection parentCollection)
		{
			Collection = parentCollection;
			// The parent is pre-expanded, so a playlist screen shows its titles at once.
			ExpandedItemIds.Add(parentCollection.Identifier);
			Init();
		}

		private void Init()
		{
			FilterCommand = new DSAsyncCommand<string>(Filter);
			SelectCommand = new DSAsyncCommand<object>(SelectItem);
			ExpandItemCommand = new Command<object>(ExpandItem);
			ItemOptionsCommand = new DSAsyncCommand<object>(ItemOptions);
			TitleOptionsCommand = new DSAsyncCommand<MusicLibraryTitleTableEntryViewModel>(TitleOptions);
		}

		public override void OnAppear()
		{
			base.OnAppear();

			// Each time the screen appears, the list is rebuilt with the current filter text.
			TaskUtilities.FireAndForgetAsync(Filter(FilterString));
			// The screen receives library changes only while visible, because OnDisappear removes
			// this handler.
			Data.MusicLibrary.MusicLibraryManager.Instance.LibraryCollectionsChangedEvent += LibraryCollectionsChangedEvent;
		}

		public override void OnDisappear()
		{
			base.OnDisappear();
			Data.MusicLibrary.MusicLibraryManager.Instance.LibraryCollectionsChangedEvent -= LibraryCollectionsChangedEvent;
		}

		public override void OnDetach()
		{
			base.OnDetach();
			// Disposing the entries also unsubscribes each collection entry from the library
			// event.
			if (FilteredItems != null)
			{
				FilteredItems.ForEach(x =>
				{
					if (x is IDisposable disposable)
					{
						disposable.Dispose();
					}
				});
				FilteredItems.Clear();
			}
		}

		private void LibraryCollectionsChangedEvent(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				// The event may arrive on any thread, so the rebuild is started from the main
				// thread.
				TaskUtilities.FireAndForgetAsync(Filter(FilterString));
			});
		}

		public async Task Filter(string text)
		{
			FilterString = text;

			// The loading indicator closes when Task.Run ends. The swap it queues to the main
			// thread can run after that.
			using (UserDialogs.Instance.Loading(""))
			{
				await Task.Run(() =>
				{
					string[] searchTokens = null;
					if (!string.IsNullOrEmpty(FilterString))
					{
						// The text is split on single spaces, so "live rock" gives the tokens
						// "live" and "rock". A collection stays if its name or subtitle matches
						// any token.
						searchTokens = FilterString.Split(' ');
					}

					List<object> newItems = new List<object>();
					List<ILibraryCollection> itemCollections = new List<ILibraryCollection>();

					if (CollectionsLoader != null)
					{
						ILibraryCollection[] subItemCollections = CollectionsLoader();
						if (subItemCollections != null)
						{
							itemCollections.AddRange(subItemCollections);
						}
					}
					else if (Collection != null)
					{
						if (Collection.IsFolder)
						{
							ILibraryCollection[] subItemCollections = MusicLibraryManager.Instance.LoadPlaylistsInPlaylistFolder(Collection);
							if (subItemCollections != null)
							{
								itemCollections.AddRange(subItemCollections);
							}
						}
						else
						{
							itemCollections.Add(Collection);

							// A playlist screen always shows its one collection expanded.
							if (!ExpandedItemIds.Contains(Collection.Identifier))
							{
								ExpandedItemIds.Add(Collection.Identifier);
							}
						}
					}

					// Names are compared in lower case, so "beta" sorts before "Zulu". Filtering
					// afterwards keeps that order.
					itemCollections.Sort((x, y) => { return x.CollectionName.ToLowerInvariant().CompareTo(y.CollectionName.ToLowerInvariant()); });

					if (searchTokens != null)
					{
						itemCollections = itemCollections.Where(x => x.CollectionName.StringWordMatchesAnyTokens(searchTokens) || x.CollectionSubtitle.StringWordMatchesAnyTokens(searchTokens)).ToList();
					}

					foreach (ILibraryCollection itemCollection in itemCollections)
					{
						object newItem = null;

						if (itemCollection.IsFolder)
						{
							newItem = new MusicLibraryFolderTableEntryViewModel(itemCollection);
						}
						else
						{
							newItem = new MusicLibraryCollectionTableEntryViewModel(itemCollection);

							// Children of remembered collections are loaded here on the worker
							// thread, before the list reaches the UI.
							if (ExpandedItemIds.Contains(itemCollection.Identifier))
							{
								(newItem as MusicLibraryCollectionTableEntryViewModel)?.LoadChildren();
							}
						}

						newItems.Add(newItem);
					}

					Device.BeginInvokeOnMainThread(() =>
					{
						// The old entries are disposed before being replaced, which drops their
						// event subscriptions.
						if (FilteredItems != null)
						{
							FilteredItems.ForEach(x =>
							{
								if (x is IDisposable disposable)
								{
									disposable.Dispose();
								}
							});
							FilteredItems.Clear();
						}
						FilteredItems = newItems;
						OnPropertyChanged("FilteredItems");
						OnPropertyChanged("IsEmpty");
					});
				});
			}
		}

		public async Task SelectItem(object item)
		{
			if (item is MusicLibraryCollectionTableEntryViewModel collectionVm)
			{
				// The condition is false when Items is null or empty, so tapping such a collection
				// does nothing.
				if (collectionVm.Collection.Items?.Length > 0)
				{
					if (AutoAddMusicMix == null)
					{
						PlayerManager.Instance.Play(collectionVm.Collection, 0, true);
						NavigationService.Instance.OpenPlayer();
					}
					else
					{
						// In add-to-mix mode, tapping a collection toggles its titles instead of
						// playing it.
						ExpandItem(item);
					}
				}
			}
			else if (item is MusicLibraryTitleTableEntryViewModel titleVm)
			{
				if (AutoAddMusicMix != null)
				{
					MusicMixFile mixFile = null;

					using (UserDialogs.Instance.Loading(""))
					{
						mixFile = await MusicManager.Instance.CreateMixFile(titleVm.Item);
					}

					// A failed mix-file creation ends the flow without a dialog.
					if (mixFile == null)
					{
						return;
					}

					var result = await DialogService.Instance.ShowAddItemToMusicMixDialogAsync(AutoAddMusicMix, mixFile);

					if (!result)
					{
						return;
					}

					var addItemResult = await DialogService.Instance.ShowAddItemToMusicMixSuccessDialogAsync(AutoAddMusicMix);

					if (addItemResult == DialogService.PlaylistAddItemSuccessAction.BackToPlaylist)
					{
						NavigationService.Instance.BackToPlaylists();
					}
				}
				else
				{
					// Title entries live inside collection entries, not in FilteredItems itself,
					// so the code searches for the collection entry holding the tapped title.
					object collection = FilteredItems.Where(x =>
					{
						MusicLibraryCollectionTableEntryViewModel collectionsVm = x as MusicLibraryCollectionTableEntryViewModel;
						return collectionsVm?.Contains(titleVm) == true;
					}).FirstOrDefault();

					ILibraryCollection libraryCollection = (collection as MusicLibraryCollectionTableEntryViewModel)?.Collection;
					if (libraryCollection != null)
					{
						// Playback starts at the title's position in the collection, for example
						// at index 3 for the fourth item.
						PlayerManager.Instance.Play(libraryCollection, Array.IndexOf(libraryCollection.Items, titleVm.Item), true);
						NavigationService.Instance.OpenPlayer();
					}
				}
			}
			else if (item is MusicLibraryFolderTableEntryViewModel folderVm)
			{
				// The nested screen inherits the add-to-mix target and the filter text.
				NavigationService.Instance.MusicLibraryCollection(new MusicLibraryCollectionsViewModel(folderVm.Collection) { AutoAddMusicMix = this.AutoAddMusicMix, FilterString = FilterString }, true);
			}
		}

		/// <summary>
		/// Toggles expansion. An entry with children collapses and its identifier is forgotten. An
		/// empty entry loads its titles and is remembered. Other item types are ignored.
		/// </summary>
		public void ExpandItem(object item)
		{
			if (item is MusicLibraryCollectionTableEntryViewModel collectionVm)
			{
				if (collectionVm.Count > 0)
				{
					collectionVm.UnloadChildren();
					ExpandedItemIds.Remove(collectionVm.Collection.Identifier);
				}
				else
				{
					if (collectionVm.Collection.ContainsNonplayableStreamingSongs)
					{
						// The info dialog is not awaited, and the titles load regardless.
						TaskUtilities.FireAndForgetAsync(DialogService.Instance.ShowStreamingSongsInfoDialogAsync());
					}

					collectionVm.LoadChildren();
					ExpandedItemIds.Add(collectionVm.Collection.Identifier);
				}
			}
		}

		public async Task ItemOptions(object item)
		{
			// Only collection entries have an options dialog; folders and titles are ignored here.
			if (item is MusicLibraryCollectionTableEntryViewModel collectionVm)
			{
				await DialogService.Instance.ShowLibraryCollectionOptionsDialogAsync(collectionVm.Collection);
			}
		}

		public async Task TitleOptions(MusicLibraryTitleTableEntryViewModel titleVm)
		{
			await DialogService.Instance.ShowLibraryItemOptionsDialogAsync(titleVm.Item);
		}
	}
}
