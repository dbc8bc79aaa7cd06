/*
 * Contract for anything exposing one Xamarin.Forms image source as artwork.
 */
using Xamarin.Forms;

namespace AlviRel.Model.WMMediaPlayer
{
    public interface IWMArtworkSource
    {
        ImageSource ArtworkImageSource { get; }
    }
}
