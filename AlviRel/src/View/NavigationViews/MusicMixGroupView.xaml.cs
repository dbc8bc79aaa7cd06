/*
 * Code-behind for a navigation page with a search bar and new-folder and new-playlist buttons; one
 * constructor binds a MusicMixGroupViewModel and takes its title.
 */
using CalneZa.View;
using AlviRel.View.Basic;
using AlviRel.ViewModel.NavigationViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View.NavigationViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [XamlFilePath("View/NavigationViews/MusicMixGroupView.xaml")]
    public partial class MusicMixGroupView : DSNavigationView, IWowNavigationView
    {
        public bool ShowWowNavigation { get; set; } = true;
        public bool ShowMiniPlayer { get; set; } = true;
        public MusicMixGroupView()
        {
            InitializeComponent();
            // Only this parameterless constructor removes the new-folder button border on Android.
            if (Device.RuntimePlatform == Device.Android)
                NewFolderButton.BorderWidth = 0;

            StatusBarHeight = 0;
        }
        public MusicMixGroupView(MusicMixGroupViewModel viewModel)
        {
            InitializeComponent();

            StatusBarHeight = 0;
            
            Title = viewModel.Title;

            BindingContext = viewModel;
        }
        public override void OnAppear()
        {
            base.OnAppear();
            // Clears search focus each time the page comes back into view.
            SearchBar.Unfocus();
            // At a width of, say, 400, both buttons drop to size 15, and nothing here restores the
            // size if the width later grows.
            if(Width < 450)
            {
                NewFolderButton.FontSize = 15;
                NewPlaylistButton.FontSize = 15;
            }
        }
    }
}
