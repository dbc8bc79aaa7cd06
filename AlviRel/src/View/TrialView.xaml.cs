/*
 * Xamarin.Forms page with both flags false by default, a headphones title image, and larger
 * message text on tablets.
 */
using Xamarin.Forms;
using CalneZa.View;
using AlviRel.View.Basic;

namespace AlviRel.View
{
	public partial class TrialView : DSNavigationView, IWowNavigationView
	{
		public bool ShowWowNavigation { get; set; } = false;
		public bool ShowMiniPlayer { get; set; } = false;

		public TrialView()
		{
			InitializeComponent();
			TitleImage = ImageSource.FromFile("headphones");
		}

		public override void OnAppear()
		{
			base.OnAppear();
			// Checked on every appearance, after the base handling.
			if ((Application.Current as App).IsTablet()) {
				this.MessageLabel.FontSize = 20;
			}
		}
	}
}
