/*
 * Code-behind for the preview download prompt: InitializeComponent builds the XAML layout, which
 * creates its own view model, then the constructor sets the status bar height and title image.
 */
using AlviRel.Localization;
using AlviRel.View.Basic;
using AlviRel.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Diagnostics;
using Xamarin.Forms.Xaml.Internals;

namespace AlviRel.View
{
	public partial class WowPreviewDownloadsMessageView : CalneZa.View.DSNavigationView, AlviRel.View.Basic.IWowNavigationView
	{
		public WowPreviewDownloadsMessageView ()
		{
			this.InitializeComponent ();

			this.StatusBarHeight = 0;
			this.TitleImage = ImageSource.FromFile ("headphones");
		}

		public bool ShowMiniPlayer { get; set; }

		/// <summary>
		/// Starts true, while ShowMiniPlayer starts false.
		/// </summary>
		public bool ShowWowNavigation { get; set; } = true;
	}
}
