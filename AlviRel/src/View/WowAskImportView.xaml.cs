/*
 * Navigation page that shows a headphones title image, reserves no status bar height, and enlarges
 * its message text on tablets when it appears.
 */
using CalneZa.View;
using AlviRel.View.Basic;
using AlviRel.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WowAskImportView : DSNavigationView, IWowNavigationView
    {
        public bool ShowMiniPlayer { get; set; }
        public bool ShowWowNavigation { get; set; } = true;

        public WowAskImportView()
        {
            InitializeComponent();

            StatusBarHeight = 0;
            TitleImage = ImageSource.FromFile("headphones");
        }

        public override void OnAppear()
        {
            base.OnAppear();

            // Runs on every appearance, after the base handling; other devices keep the font size
            // set in the markup.
            if((App.Current as App).IsTablet())
            {
                MessageLabel.FontSize = 20;
            }
        }
    }
}
