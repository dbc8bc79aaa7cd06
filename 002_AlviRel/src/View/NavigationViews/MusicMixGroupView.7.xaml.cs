using System.Net.Http;
using CalneZa.View;
using AlviRel.View.Basic;
using AlviRel.View.Cards;
using AlviRel.View.Views;
using AlviRel.ViewModel;
using WowMusicService.Data;
using WowMusicService.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View.NavigationViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MusicMixGroupView : DSNavigationView, IWowNavigationView
    {
    }
}
