using Xamarin.Forms;

namespace AlviRel.ViewModel
{
    public class ShortFactsEntry
    {
        public ImageSource Image { get; set; }
        public string[] Entries { get; set; }
    }
}
