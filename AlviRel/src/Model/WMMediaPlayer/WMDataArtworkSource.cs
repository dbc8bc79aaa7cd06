using System.IO;
using Xamarin.Forms;

namespace AlviRel.Model.WMMediaPlayer
{
    /// <summary>
    /// Artwork held as encoded image data.
    /// </summary>
    public class WMDataArtworkSource : IWMArtworkSource
    {
        public WMDataArtworkSource(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }

        public ImageSource ArtworkImageSource
        {
            get { return ImageSource.FromStream(() => new MemoryStream(Data)); }
        }
    }
}
