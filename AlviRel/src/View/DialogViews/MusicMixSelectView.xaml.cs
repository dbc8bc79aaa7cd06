/*
 * Shows a modal music-mix picker and lets callers await the picked mix. The static method builds a
 * view model around a completion source, pushes the view modally and awaits that source's task.
 * Whatever completes the source through the view model decides the returned mix.
 */
using System.Threading.Tasks;
using AlviRel.Data.Model;
using AlviRel.ViewModel.DialogViewModels;
using CalneZa.View;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View.DialogViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MusicMixSelectView : DSNavigationView
    {
        public static async Task<MusicMix> ShowDialogAsync (string title, string subtitle, MusicFolder rootGroup, bool canCreateNew)
        {
            var tcs  = new TaskCompletionSource<MusicMix> ();
            var view = new MusicMixSelectView (new MusicMixSelectViewModel(rootGroup, tcs) { Title = title, Subtitle = subtitle, CanCreateNewMusicMix = canCreateNew });

            await DSAlertView.DefaultNavigationPage.PushModalView (view, true, false);
            DSAlertView.DefaultNavigationPage.DismissModalOnTapOutside = false;

            // Returns only after the completion source is set; if it never is, this await never
            // finishes.
            return await tcs.Task;
        }

        public MusicMixSelectView()
        {
            InitializeComponent();
        }

        public MusicMixSelectView(MusicMixSelectViewModel vm)
        {
            InitializeComponent();
            // Without this, the XAML bindings have no view model.
            BindingContext = vm;
        }
    }
}
