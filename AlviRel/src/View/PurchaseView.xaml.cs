/*
 * Code-behind for a purchase page built on DSNavigationView: the constructor loads the XAML and
 * sets a title image, both IWowNavigationView flags start false, and each appearance enlarges the
 * message text on tablets.
 */
using AlviRel.Localization;
using AlviRel.View.Basic;
using AlviRel.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace AlviRel.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PurchaseView : CalneZa.View.DSNavigationView, IWowNavigationView
    {
        public bool ShowWowNavigation { get; set; } = false;

        public bool ShowMiniPlayer { get; set; } = false;

        public PurchaseView()
        {
            InitializeComponent();

            TitleImage = ImageSource.FromFile("headphones");
        }

        public override void OnAppear()
        {
            base.OnAppear();

            // On other devices the XAML font size is kept; later appearances just reassign the
            // same value.
            if((Xamarin.Forms.Application.Current as App).IsTablet())
            {
                MessageLabel.FontSize = 20;
            }
        }
    }
}
