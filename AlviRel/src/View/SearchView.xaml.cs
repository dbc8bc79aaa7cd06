/*
 * Shows a search page with no status bar height and a headphones title image, giving the search
 * bar focus on its first appearance only and taking that focus away each time the page disappears.
 */
using CalneZa.View;
using AlviRel.Localization;
using AlviRel.View.Basic;
using AlviRel.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchView : DSNavigationView, IWowNavigationView
    {
        public bool ShowWowNavigation { get; set; } = true;
        public bool ShowMiniPlayer { get; set; } = true;

        public SearchView()
        {
            InitializeComponent();

            this.StatusBarHeight = 0;
            TitleImage = ImageSource.FromFile("headphones");
        }
        /// <summary>
        /// Starts true and is cleared after the first focus, so later reappearances leave the
        /// search bar unfocused.
        /// </summary>
        bool _once = true;
        public override void OnAppear()
        {
            base.OnAppear();

            if (_once)
            {
                SearchBar.Focus();
                _once = false;
            }
        }

        public override void OnDisappear()
        {
            base.OnDisappear();
            SearchBar.Unfocus();
        }
    }
}
