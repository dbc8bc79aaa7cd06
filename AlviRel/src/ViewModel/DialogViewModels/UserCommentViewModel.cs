/*
 * Backs a comment editor that holds a title and an editable comment. Each command pops the modal
 * first, then saveAction receives the new text, or null on delete.
 */
using System;
using Xamarin.Forms;
using AlviRel.Services;

namespace AlviRel.ViewModel.DialogViewModels
{
    public class UserCommentViewModel
    {
        public Command SaveCommand { get; set; }
        public Command DeleteCommand { get; set; }
        public Command CloseCommand { get; set; }

        public string Title { get; set; }
        public string Comment { get; set; }

        public UserCommentViewModel(string title, string comment, Action<string> saveAction)
        {
            Title = title;
            Comment = comment;
            // The callback runs only if the text differs from the initial comment. Saving
            // unchanged text just closes the editor.
            SaveCommand = new Command(async () => { await NavigationService.Instance.PopModalAsync(true); if (Comment != comment) saveAction.Invoke(Comment); });
            DeleteCommand = new Command(async () => { await NavigationService.Instance.PopModalAsync(true); saveAction.Invoke(null); });
            CloseCommand = new Command(async () => await NavigationService.Instance.PopModalAsync(true));
        }
    }
}
