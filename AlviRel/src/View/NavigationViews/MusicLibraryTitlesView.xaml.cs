/*
 * Xamarin.Forms page for the music library's title list that sets a zero status bar height and a
 * translated title, optionally binds a supplied view model, and clears search focus on appearing.
 */
namespace AlviRel.View.NavigationViews
{
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;
	using AlviRel.ViewModel.NavigationViewModels;
	using AlviRel.Helpers;
	using CalneZa.View;
	using AlviRel.View.Basic;
	using AlviRel.ViewModel;

	public partial class MusicLibraryTitlesView : DSNavigationView, IWowNavigationView
	{
		public bool ShowWowNavigation { get; set; } = true;
		public bool ShowMiniPlayer { get; set; } = true;

		public MusicLibraryTitlesView()
		{
			this.InitializeComponent();

			this.StatusBarHeight = 0;
			this.Title = "Titles".Translate();
		}

		/// <summary>
		/// Unlike the parameterless constructor, this one binds the given view model.
		/// </summary>
		public MusicLibraryTitlesView(MusicLibraryTitlesViewModel vm)
		{
			InitializeComponent();

			this.StatusBarHeight = 0;
			this.BindingContext = vm;
			this.Title = "Titles".Translate();
		}

		public override void OnAppear()
		{
			base.OnAppear();

			// Each appearance drops search bar focus.
			this.SearchBar.Unfocus();
		}
	}
}
