/*
 * Navigation bar view that shrinks its title font on narrow widths, re-checking on every size
 * change.
 */
using AlviRel.Model.Converter;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavigationBarView : CalneZa.View.DSNavigationView
    {
        public NavigationBarView()
        {
            InitializeComponent();
            // Subscribed after InitializeComponent so TitleLabel exists when the handler runs.
            this.SizeChanged += NavigationBarView_SizeChanged;
        }

        private void NavigationBarView_SizeChanged(object sender, System.EventArgs e)
        {
            // Strictly greater: a width of exactly 350 still gets 13.
            if(Width > 350)
                TitleLabel.FontSize = 15;
            else
                TitleLabel.FontSize = 13;
        }
    }
}
