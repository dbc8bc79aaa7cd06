/*
 * Backs a modal with two commands. Cancel pops the modal. Create pops it first, then shows the
 * new-playlist dialog, and opens the playlist group page only when the dialog returns a playlist.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;
using CalneZa.Model;
using AlviRel.Services;
using AlviRel.Data;

namespace AlviRel.ViewModel
{
    public class NoPlaylistViewModel
    {
        public ICommand CreateCommand
        {
            get;
            set;
        }
        public ICommand CancelCommand
        {
            get;
            set;
        }

        public NoPlaylistViewModel()
        {
            CreateCommand = new DSAsyncCommand(Create);
            CancelCommand = new DSAsyncCommand(Cancel);
        }

        private async Task Create()
        {
            // The modal is popped before the dialog, so the dialog and any later navigation happen
            // with the modal already gone.
            await Cancel();
            var newPlaylist = await DialogService.Instance.ShowNewMusicMixDialogAsync(MusicManager.Instance.Playlists);
            // A null result means no playlist was created, so no navigation happens.
            if (newPlaylist != null)
            {
                NavigationService.Instance.MusicMixGroup(new ViewModel.NavigationViewModels.MusicMixGroupViewModel(Data.MusicManager.Instance.Playlists), true);
            }
        }

        private async Task Cancel()
        {
            await NavigationService.Instance.PopModalAsync(true);
        }
    }
}
