/*
 * Backs the main navigation buttons. The Mixes and Playlists commands check whether MusicManager's
 * downloads or playlists are empty. An empty source leads to an alert or a modal view instead of
 * navigation. The Library and MyMixx commands navigate directly.
 */
using CalneZa.Model;
using System.Threading.Tasks;
using System.Windows.Input;
using AlviRel.Data;
using AlviRel.Services;
using AlviRel.View;
using AlviRel.ViewModel;
using AlviRel.ViewModel.NavigationViewModels;
using Xamarin.Forms;

namespace AlviRel.ViewModel
{
    public class NavigationButtonsViewModel : DSNavigationViewModel
    {
        public ICommand MixesCommand { get; private set; }
        public ICommand LibraryCommand { get; private set; }
        public ICommand PlaylistsCommand { get; private set; }
        public ICommand MyMixxCommand { get; private set; }

        public NavigationButtonsViewModel()
        {
            MixesCommand = new DSAsyncCommand(Mixes);
            LibraryCommand = new Command(Library);
            PlaylistsCommand = new DSAsyncCommand(Playlists);
            MyMixxCommand = new Command(MyMixx);
        }

        /// <summary>
        /// With no downloads, an alert is shown; otherwise the downloads are wrapped in a
        /// MusicMixGroupViewModel and opened.
        /// </summary>
        private async Task Mixes()
        {
            if (MusicManager.Instance.Downloads.IsEmpty)
                await DialogService.Instance.ShowNoMixesAlertAsync();
            else
                NavigationService.Instance.MusicMixGroup(new MusicMixGroupViewModel(MusicManager.Instance.Downloads));
        }

        private void MyMixx()
        {
            NavigationService.Instance.MyMixxTracks();
        }

        private void Library()
        {
            NavigationService.Instance.MusicLibrary();
        }

        private async Task Playlists()
        {
            // With no playlists and a MainPage present, the no-playlist view is pushed as a modal.
            // If the main page is not a MainPage, nothing happens.
            if (MusicManager.Instance.Playlists.IsEmpty)
            {
                MainPage mainPage = Application.Current.MainPage as MainPage;

                if (mainPage != null)
                {
                    NoPlaylistView noPlaylistView = new NoPlaylistView();
                    await mainPage.PushModalView(noPlaylistView);

                    // This is set after the push completes, so tapping outside does not close this
                    // modal.
                    mainPage.DismissModalOnTapOutside = false;
                }
            }
            else
            {
                NavigationService.Instance.MusicMixGroup(new MusicMixGroupViewModel(MusicManager.Instance.Playlists));
            }
        }
    }
}
