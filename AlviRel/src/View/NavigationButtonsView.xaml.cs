/*
 * Sets the music library label's translated text by platform at construction, then, each time
 * OnAppear runs on a tablet, centres four labels and sets their right-hand columns to 50 units.
 */
using CalneZa.View;
using AlviRel.Helpers;
using AlviRel.Localization;
using AlviRel.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavigationButtonsView : DSNavigationView
    {
        
        public NavigationButtonsView()
        {
            InitializeComponent();

            // iOS reads a separate translation key, so this label's text can differ from other
            // platforms.
            if (Device.RuntimePlatform == Device.iOS)
            {
               MusicLibraryLabel.Text = "MusicLibraryIOS".Translate();
            } else
            {
                MusicLibraryLabel.Text = "MusicLibrary".Translate();
             }
           
        }

        public override void OnAppear()
        {
            base.OnAppear();
            // Requires Application.Current to be an App, because the as-cast yields null
            // otherwise.
            if ((Application.Current as App).IsTablet())
            {
                MyDownloadsLabel.HorizontalTextAlignment = TextAlignment.Center;
                // The double converts implicitly to an absolute GridLength of 50.
                MyDownloadsRightColumn.Width = 50;

                MyMixxLabel.HorizontalTextAlignment = TextAlignment.Center;
                MyMixxRightColumn.Width = 50;

                MyPlaylistsLabel.HorizontalTextAlignment = TextAlignment.Center;
                MyPlaylistsRightColumn.Width = 50;

                MusicLibraryLabel.HorizontalTextAlignment = TextAlignment.Center;
                MusicLibraryRightColumn.Width = 50;
            }
           
        }
    }
}
