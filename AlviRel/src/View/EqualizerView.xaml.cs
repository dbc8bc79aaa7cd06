/*
 * Code-behind for a page built from compiled XAML, whose close handler asks the shared navigation
 * service to dismiss this page as a modal.
 */
using System;
using AlviRel.Services;
using AlviRel.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EqualizerView : CalneZa.View.DSNavigationView
    {
        public EqualizerView()
        {
            // Builds the controls declared in the XAML, so it must run before they are used.
            InitializeComponent();
        }
        private void Close_Clicked(object sender, EventArgs e) {
            NavigationService.Instance.DismissModal(this, true);
        }
    }
}
