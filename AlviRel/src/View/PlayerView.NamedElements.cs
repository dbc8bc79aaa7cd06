/*
 * Loads the player view's markup at runtime, then looks up seven named controls in it and stores
 * them in private fields, so the rest of the partial class can reach the labels, waveform slider,
 * list and bottom button stacks.
 */
using CalneZa.View;
using AlviRel.View.Basic;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;

namespace AlviRel.View
{
	[XamlFilePath("View/PlayerView.xaml")]
	public partial class PlayerView : DSNavigationView, IWowNavigationView
	{
		private StackLayout WrapperStack;
		private Label PositionLabel;
		private Label RemainingLabel;
		private WowWaveformSlider WaveformSlider;
		private DSTableView ListView;
		private StackLayout BottomButtonsLayout;
		private StackLayout BottomButtonsTinyLayout;

		private void __InitComponentRuntime()
		{
			// This must run before the lookups below, because the element names are only
			// registered once the markup has been loaded.
			Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(PlayerView));
			WrapperStack = this.FindByName<StackLayout>("WrapperStack");
			PositionLabel = this.FindByName<Label>("PositionLabel");
			RemainingLabel = this.FindByName<Label>("RemainingLabel");
			WaveformSlider = this.FindByName<WowWaveformSlider>("WaveformSlider");
			ListView = this.FindByName<DSTableView>("ListView");
			BottomButtonsLayout = this.FindByName<StackLayout>("BottomButtonsLayout");
			BottomButtonsTinyLayout = this.FindByName<StackLayout>("BottomButtonsTinyLayout");
		}
	}
}
