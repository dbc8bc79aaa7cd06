/*
 * Backs a two-button prompt: Download opens the download screen, passing true, and Later returns
 * to the root screen. It holds no state.
 */
using CalneZa.Model;
using System.Windows.Input;
using AlviRel.Services;
using Xamarin.Forms;

namespace AlviRel.ViewModel
{
	public class WowPreviewDownloadsMessageViewModel : DSNavigationViewModel
	{
		public ICommand DownloadCommand { get; private set; }

		public ICommand LaterCommand { get; private set; }

		public WowPreviewDownloadsMessageViewModel()
		{
			DownloadCommand = new Command(Download);
			LaterCommand = new Command(Later);
		}

		private void Download()
		{
			NavigationService.Instance.WowDownload(true);
		}

		private void Later()
		{
			NavigationService.Instance.Root();
		}
	}
}
