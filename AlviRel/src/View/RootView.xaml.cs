/*
 * Shows the recent items of the bound RootViewModel as a row of tappable artwork tiles. The view
 * subscribes to the Recents collection when attached and unsubscribes when detached. Each change
 * to that collection rebuilds the whole row through ReloadRecents.
 */
using System.Collections.Specialized;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlviRel.ViewModel;
using AlviRel.Localization;
using CalneZa.View;
using AlviRel.Data;
using AlviRel.View.Basic;
using AlviRel.Data.Model;
using AlviRel.Data.MusicLibrary;

namespace AlviRel.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)] public partial class RootView : DSNavigationView, IWowNavigationView
    {
        public bool ShowWowNavigation { get; set; } = true;
        public bool ShowMiniPlayer { get; set; } = true;

        public RootView()
        {
            InitializeComponent();

            StatusBarHeight = 0;
            TitleImage = ImageSource.FromFile("headphones");
        }

        /// <summary>
        /// The handler added here must be removed in OnDetach on the same view model instance, or
        /// the collection keeps calling back into a detached view.
        /// </summary>
        public override void OnAttach()
        {
            base.OnAttach();

            (this.BindingContext as RootViewModel).Recents.CollectionChanged += Recents_CollectionChanged;

        }

        public override void OnDetach()
        {
            base.OnDetach();

            (this.BindingContext as RootViewModel).Recents.CollectionChanged -= Recents_CollectionChanged;
        }

        public override void OnAppear()
        {
            base.OnAppear();
        }

        /// <summary>
        /// Every kind of change (add, remove, move or reset) triggers a full rebuild; the event
        /// arguments are ignored.
        /// </summary>
        void Recents_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ReloadRecents();
        }

        void ReloadRecents()
        {
            // Clearing first keeps repeated rebuilds from stacking duplicate tiles. This happens
            // even when there is no view model, which leaves the row empty.
            RecentsStackLayout.Children.Clear();

            var vm = this.BindingContext as RootViewModel;
            if (vm != null)
            {               
            	// The tablet flag sets both the tile sizes and how many tiles are shown.
            	var isTablet = (Xamarin.Forms.Application.Current as App).IsTablet();

                foreach (var item in vm.Recents)
                {
                    // An item that is neither a MusicMix nor an ILibraryCollection still gets a
                    // tile, with null artwork.
                    ImageSource artwork = null;

                    var mix = item as MusicMix;
                    if (mix != null)
                    {
                        artwork = ArtworkManager.GetMusicMixArtwork(mix);
                    }
                    else
                    {
                        var collection = item as ILibraryCollection;
                        if (collection != null)
                        {
                            artwork = ArtworkManager.GetLibraryCollectionArtwork(collection);
                        }
                    }

                    var sl = new StackLayout()
                    {
                        Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.Start,
                        WidthRequest = isTablet ? 120 : 80,
                        HeightRequest = isTablet ? 100 : 70
                    };

                    var wi = new WowImage()
                    {
                        Source = artwork,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.End,
                        Aspect = Aspect.AspectFill,
                        HeightRequest = isTablet ? 90 : 60,
                        WidthRequest = isTablet ? 90 : 60
                    };

                    sl.Children.Add(wi);

                    // Tapping a tile runs ItemSelectedCommand with the recent item itself as the
                    // parameter.
                    sl.GestureRecognizers.Add(new TapGestureRecognizer()
                    {
                        Command = vm.ItemSelectedCommand,
                        CommandParameter = item
                    });

                    RecentsStackLayout.Children.Add(sl);

                    // The count is checked after each add, so the row stops at 6 tiles on a tablet
                    // or 4 on a phone. For example, 10 recents on a phone show only the first 4.
                    if (RecentsStackLayout.Children.Count == (isTablet ? 6 : 4))
                    {
                        return;
                    }
                }
            }
        }
    }
}
