/*
 * Shows a modal comment dialog: the static helper wraps the title, current comment and save
 * callback in a view model, binds it to this view and pushes the view onto the shared default
 * navigation page.
 */
using System;
using System.Threading.Tasks;
using CalneZa.View;
using AlviRel.ViewModel.DialogViewModels;
using Xamarin.Forms.Xaml;

namespace AlviRel.View.DialogViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserCommentView : DSNavigationView
    {
        public static async Task ShowDialogAsync(string title, string comment, Action<string> saveAction)
        {
            var commentView      = new UserCommentView(new UserCommentViewModel(title, comment, saveAction));
            await DSAlertView.DefaultNavigationPage.PushModalView(commentView);
            // Set once the push completes, so tapping outside doesn't close this dialog.
            DSAlertView.DefaultNavigationPage.DismissModalOnTapOutside = false;
        }

        public UserCommentView(UserCommentViewModel vm)
        {
            InitializeComponent();

            BindingContext = vm;
        }
    }
}
