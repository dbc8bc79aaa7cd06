/*
 * Shows a playlist folder as a list entry. Although it derives from List<object>, it holds no
 * children itself. Its two text lines count the folder's direct children: Description counts
 * subfolders and Description2 counts playlists, each followed by a translated label. For example,
 * a folder with 2 subfolders and 5 playlists yields "2" and "5" with their labels.
 */
using System.Collections.Generic;
using System.Linq;
using AlviRel.Data;
using AlviRel.Data.MusicLibrary;
using AlviRel.Helpers;
using Xamarin.Forms;

namespace AlviRel.ViewModel.NavigationViewModels
{
	public class MusicLibraryFolderTableEntryViewModel : List<object>
	{
		public ILibraryCollection Collection { get; private set; }

		private string _description;
		private string _description2;

		public MusicLibraryFolderTableEntryViewModel(ILibraryCollection collection)
		{
			Collection = collection;
		}

		public ImageSource Artwork
		{
			get
			{
				return ImageSource.FromFile("wowfolder");
			}
		}

		public string Name { get => Collection.CollectionName; }

		public string Description
		{
			get
			{
				// Each text is built on first read and then cached, so later library changes do
				// not update it. Each property loads the folder contents separately.
				if (_description == null)
				{
					var folderText = "Folder(s)".Translate();
					var subItemCollections = MusicLibraryManager.Instance.LoadPlaylistsInPlaylistFolder(Collection);
					_description = $"{subItemCollections.Where(x => x.IsFolder).Count()} {folderText}";
				}

				return _description;
			}
		}

		public string Description2
		{
			get
			{
				if (_description2 == null)
				{
					var playlistsText = "Playlist(s)".Translate();
					var subItemCollections = MusicLibraryManager.Instance.LoadPlaylistsInPlaylistFolder(Collection);
					_description2 = $"{subItemCollections.Where(x => !x.IsFolder).Count()} {playlistsText}";
				}

				return _description2;
			}
		}
	}
}
