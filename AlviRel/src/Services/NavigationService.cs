using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.Model;
using AlviRel.Data.MusicLibrary;
using AlviRel.View;
using AlviRel.View.NavigationViews;
using AlviRel.ViewModel.NavigationViewModels;
using CalneZa.Model;
using CalneZa.View;
using Xamarin.Forms;

namespace AlviRel.Services
{
	/// <summary>
	/// Creates the screens and shows them in MainPage's navigation container, or as its modals.
	/// </summary>
	public class NavigationService
	{
		public static NavigationService Instance { get; } = new NavigationService();

		static MainPage Page => (MainPage)Application.Current.MainPage;

		static DSNavigationContainer Container => Page.Container;

		/// <summary>
		/// A new home screen: its view model reads the import button's state when it is made.
		/// </summary>
		public void Root()
		{
			Container.SetRootView(new RootView());
		}

		public void Trial()
		{
			Container.SetRootView(new TrialView());
		}

		public void Pop()
		{
			Container.Pop();
		}

		public Task PopModalAsync(bool animated)
		{
			return Page.PopModalView(animated);
		}

		public void DismissModal(DSNavigationView view, bool animated)
		{
			Page.DismissModalView(view, animated).FireAndForgetAsync();
		}

		public void OpenPlayer()
		{
			if (!(Container.CurrentView is PlayerView))
			{
				Container.Push(new PlayerView());
			}
		}

		public void Search()
		{
			Container.Push(new SearchView(), false);
		}

		public void WowLogin()
		{
			Container.Push(new WowLoginView());
		}

		public void WowDownload(bool animated = false)
		{
			Container.Push(new WowDownloadView(), animated);
		}

		public void WowAskPreviewDownloads(bool animated)
		{
			Container.Push(new WowPreviewDownloadsMessageView(), animated);
		}

		public void AskImportNow()
		{
			Container.Push(new WowAskImportView());
		}

		public void MusicMixGroup(MusicMixGroupViewModel viewModel, bool animated = false)
		{
			Container.Push(new MusicMixGroupView(viewModel), animated);
		}

		public void MusicLibraryCollection(MusicLibraryCollectionsViewModel viewModel, bool animated)
		{
			Container.Push(new MusicLibraryCollectionsView(viewModel), animated);
		}

		/// <summary>
		/// The device's music library, or the request for access to it while there is none.
		/// </summary>
		public void MusicLibrary(bool animated = false, MusicMix autoAddMusicMix = null)
		{
			if (MusicLibraryManager.Instance.HasLibraryAccessAsync().Result)
			{
				Container.Push(new MusicLibraryView(autoAddMusicMix), animated);
			}
			else
			{
				Container.Push(new AuthenticationView(), animated);
			}
		}

		public void MyMixxTracks(bool animated = false, MusicMix autoAddMusicMix = null)
		{
			Container.Push(new MyMixxTracksView(MusicManager.Instance.MyMixxRootFolder, autoAddMusicMix), animated);
		}

		public void MyMixxTracksFolder(MusicFolder folder, bool animated, MusicMix autoAddMusicMix, string filterString)
		{
			Container.Push(new MyMixxTracksView(folder, autoAddMusicMix, filterString), animated);
		}

		/// <summary>
		/// Back to the playlists screen that the adding of titles started from: the nearest one that
		/// is not in add mode.
		/// </summary>
		public async void BackToPlaylists()
		{
			do
			{
				if (!await Container.PopToViewOfType(typeof(MusicMixGroupView)))
				{
					MusicMixGroup(new MusicMixGroupViewModel(MusicManager.Instance.Playlists));
					return;
				}
			}
			while ((Container.CurrentView.BindingContext as MusicMixGroupViewModel)?.AutoAddMusicMix != null);
		}
	}
}
