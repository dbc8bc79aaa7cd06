/*
 * Code-behind for a compiled XAML navigation view; it adds no behavior beyond loading its markup.
 */
using CalneZa.View;
using AlviRel.Localization;
using AlviRel.View.Basic;
using AlviRel.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NoPlaylistView : DSNavigationView
    {
        public NoPlaylistView()
        {
            // Builds the controls declared in the XAML, so the view would stay empty without this
            // call.
            InitializeComponent();
        }
    }
}
