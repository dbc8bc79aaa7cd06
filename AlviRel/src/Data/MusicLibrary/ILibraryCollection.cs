/*
 * Contract for a named group of library items with artwork and an identifier; only the name and
 * subtitle are settable, everything else is read-only.
 */
using Xamarin.Forms;

namespace AlviRel.Data.MusicLibrary;

public interface ILibraryCollection
{
    string CollectionName { get; set; }
    
    string CollectionSubtitle { get; set; }

    ILibraryItem[] Items { get; }
    
    ImageSource Artwork { get; }
    
    ImageSource PreviewArtwork { get; }

    string Identifier { get; }
    
    bool ContainsNonplayableStreamingSongs { get; }
    
    bool IsFolder { get; }
}
