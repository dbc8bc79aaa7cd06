/*
 * Read-only contract for one library entry: display text, an identifier and Uri for locating it,
 * artwork images and a flag for whether it has any, and numeric duration, BPM and custom track
 * number.
 */
using System;
using Xamarin.Forms;

namespace AlviRel.Data.MusicLibrary
{
    public interface ILibraryItem
    {
        string Name { get; }
        
        string Identifier { get; }

        /// <summary>
        /// The explicit public modifier on interface members changes nothing; they are public
        /// either way.
        /// </summary>
        public Uri ItemUri { get; }

        public bool HasArtwork { get; }
        
        public ImageSource PreviewArtwork { get; }

        public ImageSource Artwork { get; }
        
        public string Album { get; }
        
        public string Artist { get; }

        public double Duration { get; }

        public int BPM { get; }

        public int CustomTrackNo { get; }
    }
}
