/*
 * A compiled-XAML navigation view that sets its play column to width 60 when it appears in an app
 * that reports a tablet.
 */
using CalneZa.View;
using AlviRel.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SlimPlayerView : DSNavigationView
    {
        public SlimPlayerView()
        {
            InitializeComponent();
        }

        public override void OnAppear()
        {
            base.OnAppear();

            // If the current application is not an App, or is not a tablet, the column keeps the
            // width set in XAML.
            if (Application.Current is App app && app.IsTablet())
                this.PlayColumn.Width = 60;
        }
    }
}
