/*
 * Code-behind for the offline-download screen. The XAML builds the grouped checklist, creates its
 * own view model and binds to it, so this class only sets navigation-view properties after the
 * markup loads.
 */
using AlviRel.ViewModel;
using CalneZa.View;
using AlviRel.View.Basic;
using CalneZa;

namespace AlviRel.View
{
    public partial class WowDownloadView : DSNavigationView, IWowNavigationView
    {
        #region Fields
        public bool ShowMiniPlayer { get; set; }
        public bool ShowWowNavigation { get; set; } = true;
        #endregion

        #region Constructor
        public WowDownloadView()
        {
            // Loads the XAML, which also creates the view model as binding context.
            InitializeComponent();

            StatusBarHeight = 0;
            TitleImage = Xamarin.Forms.ImageSource.FromFile("headphones");
        }
        #endregion
    }
}
