using Xamarin.Forms;

namespace AlviRel.Model.WMMediaPlayer
{
    /// <summary>
    /// Artwork in an image file.
    /// </summary>
    public class WMFileArtworkSource : IWMArtworkSource
    {
        public WMFileArtworkSource(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public ImageSource ArtworkImageSource
        {
            get { return ImageSource.FromFile(Path); }
        }
    }
}
