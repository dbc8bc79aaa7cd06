/*
 * Adds a constructor that hands the dialog transition to the base view, then builds this view's
 * XAML controls.
 */
using CalneZa.View;
using Xamarin.Forms.Xaml;

namespace AlviRel.View.NavigationViews
{
    public partial class MusicMixGroupView : DSNavigationView , Basic.IWowNavigationView
    {
        public MusicMixGroupView(IAsyncDialogTransition asyncDialogTransition)
            : base(asyncDialogTransition)
        {
            // This runs after the base constructor has received the transition.
            InitializeComponent();
        }
    }
}
