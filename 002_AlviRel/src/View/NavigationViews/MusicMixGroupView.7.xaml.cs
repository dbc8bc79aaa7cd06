using System.Net.Http;
using CalneZa.View;
using AlviRel.View.Basic;
using AlviRel.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View.NavigationViews
{
    public partial class MusicMixGroupView : DSNavigationView, IWowNavigationView
    {
    }
}
