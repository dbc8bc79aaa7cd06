/*
 * Shows one playable library collection as a list entry that is itself an observable list of title
 * entries, filled only while the entry is expanded. The constructor subscribes to the library
 * manager's change event. On a change, an expanded entry rebuilds its children on the main thread.
 * Artwork is fetched lazily on a worker thread. Dispose removes the subscription and disposes the
 * children, so the owner must call it when discarding the entry.
 */
using CalneZa.Model;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.MusicLibrary;
using Xamarin.Forms;

namespace AlviRel.ViewModel.NavigationViewModels
{
	public class MusicLibraryCollectionTableEntryViewModel : DSObservableRangeCollection<MusicLibraryTitleTableEntryViewModel>, IDisposable
	{
		public ILibraryCollection Collection { get; private set; }

		private ImageSource _artwork;

		public MusicLibraryCollectionTableEntryViewModel(ILibraryCollection collection)
		{
			Collection = collection;
			// This handler keeps the entry attached to the manager singleton until Dispose removes
			// it.
			Data.MusicLibrary.MusicLibraryManager.Instance.LibraryCollectionsChangedEvent += LibraryCollectionsChangedEvent;
		}

		private void LibraryCollectionsChangedEvent(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				// Only an expanded entry (Count > 0) is rebuilt, so a library change never expands
				// a collapsed entry.
				if (Count > 0)
				{
					LoadChildren();
				}
			});
		}

		public ImageSource Artwork
		{
			get
			{
				if (_artwork != null)
				{
					return _artwork;
				}

				// The first read returns null and starts the load. LoadArtworkAsync then raises
				// PropertyChanged, so the binding reads again and gets the cached image.
				TaskUtilities.FireAndForgetAsync(LoadArtworkAsync());

				return null;
			}
		}

		private async Task LoadArtworkAsync()
		{
			await Task.Run(() =>
			{
				_artwork = ArtworkManager.GetLibraryCollectionArtwork(Collection);
			});

			OnPropertyChanged(new PropertyChangedEventArgs(nameof(Artwork)));
		}

		public string Name { get => Collection.CollectionName; }

		public string Subtitle { get => Collection.CollectionSubtitle; }

		/// <summary>
		/// This adds up the item durations, so an empty collection gives 0.
		/// </summary>
		public double Duration { get => Collection.Items.Select(x => x.Duration).Sum(); }

		public void LoadChildren()
		{
			// The snapshot is taken and its entries are disposed before ReplaceRange swaps in a
			// fresh entry for each item. The Select is deferred, so ReplaceRange itself creates
			// the new entries.
			var oldItems = this.ToList();
			oldItems.ForEach(x => x.Dispose());

			var newItems = Collection.Items.Select(x => new MusicLibraryTitleTableEntryViewModel(x));
			ReplaceRange(newItems);
		}

		public void UnloadChildren()
		{
			if (Count > 0)
			{
				var oldItems = this.ToList();
				// The list is emptied first and the snapshot is disposed afterwards, so observers
				// see the removal before the entries are torn down.
				Clear();
				oldItems.ForEach(x => x.Dispose());
			}
		}

		public void Dispose()
		{
			Data.MusicLibrary.MusicLibraryManager.Instance.LibraryCollectionsChangedEvent -= LibraryCollectionsChangedEvent;
			UnloadChildren();
		}
	}
}
