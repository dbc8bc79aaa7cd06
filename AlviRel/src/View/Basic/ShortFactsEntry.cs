/*
 * Pairs an image with an array of strings; neither property is initialized, so both start null.
 */
using Xamarin.Forms;

namespace AlviRel.View.Basic
{
    public class ShortFactsEntry
    {
        public ImageSource Image { get; set; }
        public string[] Entries { get; set; }
    }
}
