using CalneZa.View;
using AlviRel.View.FormsView;
using WowMusic.DataBase.Models;
using Xamarin.Forms.Xaml;

namespace AlviRel.View.NavigationViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MusicMixGroupView : DSNavigationView , Basic.IWowNavigationView
    {
        public MusicMixGroupView()
        {
            InitializeComponent();
        }

        public MusicMixGroupView(IAsyncDialogTransition asyncDialogTransition)
            : base(asyncDialogTransition)
        {
            InitializeComponent();
        }
    }
}
