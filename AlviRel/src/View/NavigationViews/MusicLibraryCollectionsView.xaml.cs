/*
 * Code-behind for a music library collections page; the view-model constructor binds the page to
 * its view model, and each appearance clears search bar focus.
 */
using Xamarin.Forms;
using AlviRel.View.Basic;
using AlviRel.ViewModel.NavigationViewModels;
using CalneZa.View;

namespace AlviRel.View.NavigationViews
{
    public partial class MusicLibraryCollectionsView : DSNavigationView, IWowNavigationView
    {
        public bool ShowWowNavigation { get; set; } = true;

        public bool ShowMiniPlayer { get; set; } = true;

        public MusicLibraryCollectionsView()
        {
            // Design Time
            InitializeComponent();

            StatusBarHeight = 0;
        }

        public MusicLibraryCollectionsView(MusicLibraryCollectionsViewModel vm)
        {
            // Run Time

            InitializeComponent ();

            // Set after InitializeComponent, matching the design-time constructor, so both paths
            // start with the same value.
            StatusBarHeight = 0;

            BindingContext = vm;
        }

        public override void OnAppear()
        {
            // Base handling runs first; the unfocus then repeats on every appearance, not just the
            // first.
            base.OnAppear();

            // Unfocus the search bar
            SearchBar.Unfocus();
        }
    }
}
