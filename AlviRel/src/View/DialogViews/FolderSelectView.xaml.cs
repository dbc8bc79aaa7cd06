/*
 * Shows a modal folder picker and lets the caller await the chosen MusicFolder. ShowDialogAsync
 * hands a TaskCompletionSource to the view model, pushes the view modally, then returns that
 * source's task, so the call finishes only when the view model sets a result.
 */
using System;
using System.Threading.Tasks;
using CalneZa.View;
using AlviRel.Data.Model;
using AlviRel.ViewModel.DialogViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View.DialogViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FolderSelectView : DSNavigationView
    {
        public async static Task<MusicFolder> ShowDialogAsync(string title, string subtitle, MusicFolder rootGroup, MusicFolder hiddenGroup = null, MusicFolder[] highlightedFolders = null)
        {
            var source = new TaskCompletionSource<MusicFolder>();
            var folderSelect = new FolderSelectView(new FolderSelectViewModel(rootGroup, hiddenGroup, highlightedFolders, source)
            {
                Title = title,
                Subtitle = subtitle
            });

            await DSAlertView.DefaultNavigationPage.PushModalView(folderSelect, true, false);
            // Set after the push, so tapping outside cannot close this dialog.
            DSAlertView.DefaultNavigationPage.DismissModalOnTapOutside = false;
            return await source.Task;
        }

        public FolderSelectView()
        {
            InitializeComponent();
        }

        public FolderSelectView(FolderSelectViewModel vm)
        {
            InitializeComponent();

            // The parameterless constructor leaves BindingContext unset, so only this overload
            // wires the view to a view model.
            BindingContext = vm;
        }
    }
}
