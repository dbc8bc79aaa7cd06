/*
 * Login screen that configures its navigation header with no status bar height and a headphones
 * title image, binds to a new login view model, and hides the new-account label and link on iOS,
 * while telling the navigation host to hide the mini player and show the main navigation.
 */
using AlviRel.View.Basic;
using AlviRel.Localization;
using AlviRel.ViewModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CalneZa.View;

namespace AlviRel.View
{
    /// <summary>
    /// Login View Screen
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WowLoginView : DSNavigationView, IWowNavigationView
    {
        public WowLoginView()
        {
            // Runs first so the XAML-created NewAccountLabel and NewAccountLink exist before the
            // iOS branch changes them.
            InitializeComponent();
            StatusBarHeight = 0;
            TitleImage = ImageSource.FromFile("headphones");
            BindingContext = new WowLoginViewModel();
            
            if (Device.RuntimePlatform == Device.iOS)
            {
                // One chained assignment hides both controls together.
                NewAccountLabel.IsVisible = NewAccountLink.IsVisible = false;
            }
        }

    #region IWowNavigationView

        /// <summary>
        ///  Show or hide MiniPlayer
        /// </summary>
        public bool ShowMiniPlayer { get; set; } = false;

        /// <summary>
        ///  Show or hide MainNavigation
        /// </summary>
        public bool ShowWowNavigation { get; set; } = true;

    #endregion
    }
}
