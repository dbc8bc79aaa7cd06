/*
 * Code-behind for the player screen: it creates a PlayerViewModel as its binding context, titles
 * the page from the media player's collection type or shows a headphones image instead, and sizes
 * labels and the slider to the page when it appears. While shown, it listens for the view model's
 * current-item changes and scrolls the list to the new item, so OnAppear and OnDisappear must stay
 * paired.
 */
using System;
using CalneZa.Model;
using AlviRel.ViewModel;
using Xamarin.Forms;
using AlviRel.Model.WMMediaPlayer;
using CalneZa.View;
using AlviRel.View.Basic;

namespace AlviRel.View
{
    public partial class PlayerView : DSNavigationView, IWowNavigationView
    {
        public PlayerView()
        {
            InitializeComponent();
            // The compact button row is the one shown; the full row stays hidden.
            BottomButtonsTinyLayout.IsVisible = true;
            BottomButtonsLayout.IsVisible = false;

            BindingContext = new PlayerViewModel();
            StatusBarHeight = 0;
            if (WMMediaPlayer.Instance.CollectionType != null)
                Title = WMMediaPlayer.Instance.CollectionType;
            else
                TitleImage = ImageSource.FromFile("headphones");
        }

        public bool ShowWowNavigation { get; set; } = true;
        public bool ShowMiniPlayer { get; set; } = false;

        public override void OnAppear()
        {
            base.OnAppear();
            if (BindingContext is PlayerViewModel viewModel)
            {
                viewModel.CurrentItemChangedEvent += PlayerView_CurrentItemChangedEvent;
            }
            Console.WriteLine("playerWidth: " + Width);
            // Sizes are chosen from Width and Height at appear time and are not recomputed if the
            // page later resizes.
            if (Width > 350)
            {
                RemainingLabel.FontSize = 35;
                PositionLabel.FontSize = 35;
            }

            if (Height < 500)
            {
                WaveformSlider.HeightRequest = 30;
                WrapperStack.Padding = 0;
            }

            // This runs after the height check, so a tablet gets height 70 even under 500 high,
            // while the zero padding still applies.
            if ((Xamarin.Forms.Application.Current as App).IsTablet())
            {
                WaveformSlider.HeightRequest = 70;
            }
        }

        public override void OnDisappear()
        {
            base.OnDisappear();
            if (BindingContext is PlayerViewModel viewModel)
            {
                // Removing the handler keeps repeated appearances from stacking handlers and
                // scrolling more than once per change.
                viewModel.CurrentItemChangedEvent -= PlayerView_CurrentItemChangedEvent;
            }
        }

        void PlayerView_CurrentItemChangedEvent(object sender, PlayerViewModel.CurrentItemChangedEventArgs e)
        {
            ScrollToItem(e.Item);
        }

        void ScrollToItem(object item)
        {
            // The scroll is started without being awaited, so the handler returns at once.
            TaskUtilities.FireAndForgetAsync(ListView.ScrollToItem(item, false));
        }
    }
}
