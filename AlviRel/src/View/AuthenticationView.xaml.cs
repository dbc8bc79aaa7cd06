using CalneZa.View;
using AlviRel.Helpers;
using AlviRel.View.Basic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlviRel.View
{
    public partial class AuthenticationView : DSNavigationView, IWowNavigationView
    {
        public bool ShowMiniPlayer
        {
            get;
            set;
        }

        public bool ShowWowNavigation
        {
            get;
            set;
        } = true;

        public AuthenticationView()
        {
            InitializeComponent();

            StatusBarHeight = 0;

            TitleImage = ImageSource.FromFile("headphones");

            if (Device.RuntimePlatform == Device.Android)
            {
                TitleLabel.Text = "MusicLibraryAccess_Android".Translate();
            }
        }

        public override void OnAppear()
        {
            base.OnAppear();

            if ((Application.Current as App).IsTablet())
            {
                MessageLabel.FontSize = 20;
            }
        }
    }
}
