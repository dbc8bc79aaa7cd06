/*
 * Wraps a Xamarin.Forms ImageSource as an artwork source; the image is fixed at construction,
 * while the raw Data bytes are set separately and are not derived from it.
 */
using Xamarin.Forms;

namespace AlviRel.Model.WMMediaPlayer
{
    public class WMImageSourceArtworkSource : IWMArtworkSource
    {
        private ImageSource _imageSource;

        public byte[] Data { get; set; }

        public WMImageSourceArtworkSource(ImageSource source)
        {
            _imageSource = source;
        }

        public ImageSource ArtworkImageSource
        {
            get { return _imageSource; }
        }
    }
}
