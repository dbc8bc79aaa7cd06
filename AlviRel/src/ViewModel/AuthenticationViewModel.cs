/*
 * Drives the music-library permission prompt. Message and AllowButtonsVisible each ask
 * MusicLibraryManager, separately and synchronously, whether access can be requested. The allow
 * command requests access and then opens the library from the root view. The decline command only
 * returns to the root view.
 */
using CalneZa.Model;
using System;
using System.Windows.Input;
using Xamarin.Forms;
using AlviRel.Data.MusicLibrary;
using AlviRel.Helpers;
using AlviRel.Services;
using System.Threading.Tasks;

namespace AlviRel.ViewModel
{
    public class AuthenticationViewModel : DSNavigationViewModel
    {
        public ICommand AuthenticateCommand { get; private set; }
        public ICommand NotAuthenticateCommand { get; private set; }

        public AuthenticationViewModel()
        {
            AuthenticateCommand = new Command(Authenticate);
            NotAuthenticateCommand = new Command(NotAuthenticate);
        }

        public string Message
        {
            get
            {
                // .Result blocks the calling thread until the async check completes, so each read
                // of this getter waits on MusicLibraryManager.
                if (MusicLibraryManager.Instance.CanRequestLibraryAccessAsync().Result)
                    return "MusicLibraryAccessMessage".Translate();

                return "MusicLibraryAccessNotPossibleMessage".Translate();
            }
        }

        public bool AllowButtonsVisible => MusicLibraryManager.Instance.CanRequestLibraryAccessAsync().Result;

        /// <summary>
        /// This is async void because it is bound to a Command, so callers cannot await it or
        /// observe its exceptions.
        /// </summary>
        private async void Authenticate()
        {
            await MusicLibraryManager.Instance.RequestLibraryAccessAsync();

            NavigationService.Instance.Root();

            // The 500 ms pause separates the return to the root view from opening the library
            // view.
            await Task.Delay(500);

            NavigationService.Instance.MusicLibrary();
        }

        private void NotAuthenticate()
        {
            NavigationService.Instance.Root();
        }
    }
}
