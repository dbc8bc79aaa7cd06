using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data.Database;
using AlviRel.Helpers;
using Xamarin.Forms;

namespace AlviRel.Data.MusicLibrary
{
	/// <summary>
	/// The device's music library: the platform's IMusicLibrary (from DependencyService) without the
	/// collections and titles the user has hidden. The hidden ones are kept in the database.
	/// </summary>
	public class MusicLibraryManager
	{
		public static MusicLibraryManager Instance { get; } = new MusicLibraryManager();

		public event EventHandler LibraryCollectionsChangedEvent;
		public event EventHandler LibraryTitlesChangedEvent;

		static IMusicLibrary Library => DependencyService.Get<IMusicLibrary>();

		HashSet<string> _hiddenCollections;
		HashSet<string> _hiddenTitles;

		HashSet<string> HiddenCollections => _hiddenCollections ??= new HashSet<string>(MusicLibraryRepository.GetAllHiddenCollections().Result.Select(x => x.CollectionIdentifier));
		HashSet<string> HiddenTitles => _hiddenTitles ??= new HashSet<string>(MusicLibraryRepository.GetAllHiddenTitles().Result.Select(x => x.Identifier));

		/// <summary>
		/// True when there are no tokens, or the name or the artist matches all of them as words.
		/// </summary>
		public static bool FilterMatch(ILibraryItem item, string[] tokens)
		{
			return tokens == null || item.Name.StringWordMatchesAllTokens(tokens) || item.Artist.StringWordMatchesAllTokens(tokens);
		}

		public bool HasPlaylists => Library.HasPlaylists;
		public bool HasTitles => Library.HasTitles;
		public bool HasAlbums => Library.HasAlbums;
		public bool SupportsSortingTitlesByBpm => Library.SupportsSortingTitlesByBpm;

		public Task<bool> HasLibraryAccessAsync() => Library.HasLibraryAccessAsync();
		public Task<bool> CanRequestLibraryAccessAsync() => Library.CanRequestLibraryAccessAsync();
		public Task RequestLibraryAccessAsync() => Library.RequestLibraryAccessAsync();

		public ILibraryCollection[] LoadRootPlaylists() => Visible(Library.Playlists);
		public ILibraryCollection[] LoadAlbums() => Visible(Library.Albums);
		public ILibraryCollection[] LoadPlaylistsInPlaylistFolder(ILibraryCollection parent) => Visible(Library.LoadPlaylistsInPlaylistFolder(parent));

		public ILibraryItem[] LoadTitles(MusicLibraryTitlesSortOrder? sortOrder = null)
		{
			return Library.LoadTitles(sortOrder).Where(x => !HiddenTitles.Contains(x.Identifier)).ToArray();
		}

		ILibraryCollection[] Visible(ILibraryCollection[] collections)
		{
			return collections?.Where(x => !HiddenCollections.Contains(x.Identifier)).ToArray();
		}

		public async Task HideCollection(ILibraryCollection collection)
		{
			await MusicLibraryRepository.AddHiddenCollection(collection.Identifier).ConfigureAwait(false);
			HiddenCollections.Add(collection.Identifier);
			LibraryCollectionsChangedEvent?.Invoke(this, EventArgs.Empty);
		}

		public async Task HideItem(ILibraryItem item)
		{
			await MusicLibraryRepository.AddHiddenTitle(item.Identifier).ConfigureAwait(false);
			HiddenTitles.Add(item.Identifier);
			LibraryTitlesChangedEvent?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// The library on the device may have changed: the screens load it again.
		/// </summary>
		public void Reload()
		{
			LibraryCollectionsChangedEvent?.Invoke(this, EventArgs.Empty);
			LibraryTitlesChangedEvent?.Invoke(this, EventArgs.Empty);
		}
	}
}
