using AlviRel.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CalneZa.View;
using AlviRel.Model.Converter;
using AlviRel.View.Basic;
using AlviRel.Localization;

namespace AlviRel.View
{
    public partial class MyMixxTracksView : DSNavigationView, IWowNavigationView
    {
    }
}
