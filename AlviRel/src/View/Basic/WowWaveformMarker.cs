/*
 * Plain data for one marker image on the waveform slider: its 0..1 position, its width, its image
 * source and its fill colour.
 */
using Xamarin.Forms;
using BindableObject = Xamarin.Forms.BindableObject;
namespace AlviRel.View.Basic
{
    public class WowWaveformMarker
    {
        public double RelativePosition { get; set; }
        public double Width { get; set; }
        public ImageSource Source { get; set; }
        public Color BackgroundColor { get; set; }

        public WowWaveformMarker()
        {
        }
    }
}
