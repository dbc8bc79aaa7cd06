/*
 * Defines six title sort orders and the contract a music library backend fulfils: collection
 * arrays for artists, albums and playlists, title loading, availability flags, access permission
 * handling and lookups by identifier or Uri.
 */
using System;
using System.Threading.Tasks;

namespace AlviRel.Data.MusicLibrary;

public enum MusicLibraryTitlesSortOrder
{
    ArtistAsc,
    ArtistDesc,
    TitleAsc,
    TitleDesc,
    BpmAsc,
    BpmDesc,
}

public interface IMusicLibrary
{
    ILibraryCollection[] Artists { get; }
    
    ILibraryCollection[] Albums { get; }
    
    ILibraryCollection[] Playlists { get; }
    
    /// <summary>
    /// A null sortOrder leaves the title order to the implementation.
    /// </summary>
    ILibraryItem[] LoadTitles(MusicLibraryTitlesSortOrder? sortOrder = null);
    
    /// <summary>
    /// Takes a parent collection and returns the playlists held inside it.
    /// </summary>
    ILibraryCollection[] LoadPlaylistsInPlaylistFolder(ILibraryCollection parent);

    bool HasArtists { get; }

    bool HasAlbums { get; }
    
    bool HasTitles { get; }

    bool HasPlaylists { get; }
    
    bool SupportsSortingTitlesByBpm { get; }

    bool HasFileLibrary { get; }

    Task<bool> HasLibraryAccessAsync();
    
    Task<bool> CanRequestLibraryAccessAsync();
    
    /// <summary>
    /// Returns no result, so the outcome has to be learned by querying HasLibraryAccessAsync again.
    /// </summary>
    Task RequestLibraryAccessAsync();

    /// <summary>
    /// Title, album and artist are optional extra hints besides the identifier, each defaulting to
    /// null.
    /// </summary>
    ILibraryItem FindLibraryItem(string identifier, string title = null, string album = null, string artist = null);
    
    bool ItemExists(Uri itemUri);

    ILibraryCollection FindLibraryCollection(string identifier, string collectionName = null);
}
