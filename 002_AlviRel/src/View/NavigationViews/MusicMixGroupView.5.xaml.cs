using Acr.UserDialogs;
using Plugin.FirebasePushNotification;
using CalneZa.View;
using AlviRel.Model;
using AlviRel.Services;
using AlviRel.View.Basic;
using Xamarin.Forms.Xaml;
// ReSharper disable All
namespace AlviRel.View.NavigationViews
{
    [XamlFilePath( "View/NavigationViews/MusicMixGroupView.xaml" )]
    public partial class MusicMixGroupView : DSNavigationView, IWowNavigationView
    {
    }
}
