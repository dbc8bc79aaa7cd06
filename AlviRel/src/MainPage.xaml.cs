/*
 * Keeps the page's header and footer in step with the current screen. Navigation and queue-change
 * events both call one update method, which reads the current view's flags. The header is rebuilt
 * whenever it reappears; the footer reuses one stored player view.
 */
using AlviRel.Model;
using AlviRel.ViewModel;
using AlviRel.View;
using CalneZa.View;
using Acr.UserDialogs;
using AlviRel.View.Basic;
using AlviRel.Model.WMMediaPlayer;

namespace AlviRel
{
    public partial class MainPage : DSNavigationPage
    {
        public MainPage()
        {
            InitializeComponent();
			Container.BarBackgroundColor = Xamarin.Forms.Color.FromRgb(0x0a, 0x3c, 0x82);

			Container.NavigationEvent += Container_NavigationEvent;
			WMMediaPlayer.Instance.ItemsChangedEvent += MediaPlayer_ItemsChangedEvent;
		}

		private void MediaPlayer_ItemsChangedEvent(object sender, WMMediaPlayer.ItemsChangedEventArgs e)
		{
			UpdateHeaderAndFooter();
		}

		private void Container_NavigationEvent(object sender, DSNavigationContainer.NavigationEventArgs e)
		{
			UpdateHeaderAndFooter();
		}

		/// <summary>
		/// Created once with the page, so the same mini player comes back each time the footer is
		/// shown.
		/// </summary>
		SlimPlayerView StoredFooterView { get; set; } = new SlimPlayerView();
		public void UpdateHeaderAndFooter()
		{
			// Screens without this interface leave the header and footer as they were.
			if (Container.CurrentView is IWowNavigationView navigationView)
			{
				if (navigationView.ShowWowNavigation)
				{
					if (HeaderView == null)
					{
						var bar = new NavigationBarView();
						HeaderView = bar;
						// OnAttach runs after the bar becomes the header, and OnDetach runs before
						// it is removed.
						bar.OnAttach();
					}
				}
				else if (!navigationView.ShowWowNavigation && HeaderView != null)
				{
					(HeaderView as NavigationBarView)?.OnDetach();
					HeaderView = null;
				}
				// An empty queue hides the footer even on screens that allow the mini player.
				if (navigationView.ShowMiniPlayer && WMMediaPlayer.Instance.Count > 0)
				{
					if (FooterView == null)
						FooterView = StoredFooterView;
				}
				else if (FooterView != null)
					FooterView = null;
			}
		}
    }
}
