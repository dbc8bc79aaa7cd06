/*
 * Builds a Xamarin.Forms dialog page from its XAML and optionally binds it to a supplied view
 * model.
 */
using Xamarin.Forms;
using CalneZa.View;
using AlviRel.ViewModel.DialogViewModels;

namespace AlviRel.View.DialogViews
{
    public partial class MusicMixFileOptionsView : DSNavigationView
    {
        public MusicMixFileOptionsView()
        {
            InitializeComponent();
        }
        public MusicMixFileOptionsView(MusicMixFileOptionsViewModel vm)
        {
            InitializeComponent();
            // Assigned after InitializeComponent, so the XAML bindings resolve against the given
            // view model.
            BindingContext = vm;
        }
    }
}
