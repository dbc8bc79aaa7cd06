/*
 * Hosts several navigation views behind a row of tab buttons and shows one of them at a time in
 * ContentLayout. Views, the buttons in TabsLayout and the marker boxes in BlocksLayout are kept as
 * parallel lists, so index i in one names the same tab in the others. SetItems rebuilds all three
 * lists and selects the first item. A button click maps its index back to Views and sets
 * CurrentView, which swaps the shown view and copies its title and options; UpdateUI then colours
 * the marker under the selected tab. OnAppear and OnDisappear add and remove the tab bar's size
 * handler as a pair.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalneZa.View
{
	[Preserve(AllMembers = true)]
	public partial class DSTabView : DSNavigationView
	{
        /// <summary>
        /// Tab order of the hosted views, kept index-aligned with the TabsLayout and BlocksLayout
        /// children, which Tab_Clicked and UpdateUI both rely on.
        /// </summary>
        List<DSNavigationView> Views { get; set; } = new List<DSNavigationView>();
        DSNavigationView _currentView;

        public DSTabView()
		{
			InitializeComponent();
		}
        public override void OnAppear()
        {
            base.OnAppear();
            // Subscribed here and removed in OnDisappear, so the handler only runs while this view
            // is shown.
            TabsLayout.SizeChanged += Tabs_SizeChanged;
        }
        public override void OnDisappear()
        {
            base.OnDisappear();
            TabsLayout.SizeChanged -= Tabs_SizeChanged;
        }
        public override void OnDetach()
        {
            base.OnDetach();
            // The shown view is skipped by the detach call but, like every other item, loses its
            // container and page references.
            foreach (var item in Views)
            {
                if (item != CurrentView)
                    item.OnDetach();
                item.NavigationContainer = null;
                item.NavigationPage = null;
            }
        }
        public DSNavigationView[] Items
        {
            // Returns a copy, so changing the array adds or removes no tabs; SetItems does that.
            get { return Views.ToArray(); }
        }
        /// <summary>
        /// If true, the title of the current tab is used as the title of this view.
        /// </summary>
        public bool TitleFromCurrentTab { get; set; }
        /// <summary>
        /// Read only by UpdateUI, so a new value shows at the next tab click or SetItems call, not
        /// at once.
        /// </summary>
        Color _barSelectedBackgroundColor = DSColorScheme.DefaultForegroundColor;
        public Color BarBackgroundColor
        {
            get
            {
                return TabsLayout.BackgroundColor;
            }
            set
            {
                // The tab strip and the marker strip always share one background colour.
                TabsLayout.BackgroundColor = BlocksLayout.BackgroundColor = value;
                ResizeScrollButtons();
            }
        }
        public Color BarSelectedBackgroundColor
        {
            get
            {
                return _barSelectedBackgroundColor;
            }
            set
            {
                _barSelectedBackgroundColor = value;
                ResizeScrollButtons();
            }
        }
        /// <summary>
        /// Applied only to buttons created by SetItems, so it must be set before SetItems to reach
        /// the tabs.
        /// </summary>
        Color _barItemTextColor = DSColorScheme.DefaultForegroundColor;
        public Color BarItemTextColor
        {
            get
            {
                return _barItemTextColor;
            }
            set
            {
                _barItemTextColor = value;
                ResizeScrollButtons();
            }
        }
        public DSNavigationView CurrentView
        {
            get
            {
                return _currentView;
            }
            set
            {
                // The old view is hidden and removed first, so at most one hosted view is in
                // ContentLayout after a switch.
                if (_currentView != null)
                {
                    _currentView.OnDisappear();
                    ContentLayout.Children.Remove(_currentView);
                    _currentView = null;
                }
                // A value that is not among the items, null included, leaves no view shown and
                // CurrentView null, yet the change notifications below still fire.
                if (Views.Contains(value))
                {
                    _currentView = value;
                    // Pinned to the content area's origin and sized to fill it through
                    // parent-relative constraints.
                    ContentLayout.Children.Add(_currentView,
                        Constraint.Constant(0),
                        Constraint.Constant(0),
                        Constraint.RelativeToParent((parent) => parent.Width),
                        Constraint.RelativeToParent(parent => parent.Height));
                    // OnAppear is only forwarded while this tab view is itself on screen, so a
                    // selection made before it appears does not call it.
                    if (IsAppeared)
                        _currentView.OnAppear();

                    if (TitleFromCurrentTab)
                        Title = _currentView.Title;

                    // The option list is replaced by a copy of the selected view's options, so it
                    // reflects only the current tab.
                    Options.Clear();
                    foreach (var item in _currentView.Options)
                    {
                        Options.Add(item);
                    }
                    OptionsCancelText = _currentView.OptionsCancelText;
                }
                OnPropertyChanged(nameof(CurrentView));
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(Options));
            }
        }
        public void SetItems(DSNavigationView[] items)
        {
            // Old items are detached and their Clicked handlers removed before clearing, so
            // replaced tabs keep no link to this view.
            foreach (var item in Views)
            {
                item.OnDetach();
                item.NavigationContainer = null;
                item.NavigationPage = null;
            }
            Views.Clear();
            foreach (var item in TabsLayout.Children)
            {
                ((Button)item).Clicked -= Tab_Clicked;
            }
            TabsLayout.Children.Clear();
            BlocksLayout.Children.Clear();
            // Null or empty input leaves an empty tab bar and no shown view.
            if (items == null || items.Length == 0)
            {
                CurrentView = null;
                return;
            }
            foreach (var item in items)
            {
                Views.Add(item);
                item.OnAttach();
                // Each item gets this view's container and page as they are at this call.
                item.NavigationContainer = NavigationContainer;
                item.NavigationPage = NavigationPage;
                // The button height follows the first grid row, while FillAndExpand shares the
                // strip's width among all tabs.
                var button = new Button
                {
                    Text = item.Title,
                    HeightRequest = MainGrid.RowDefinitions[0].Height.Value,
                    WidthRequest = 50,
                    TextColor = BarItemTextColor,
                    BackgroundColor = Color.Transparent,
                    VerticalOptions = LayoutOptions.Fill,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    CornerRadius = 0
                };
                button.Clicked += Tab_Clicked;
                TabsLayout.Children.Add(button);

                // One marker box per tab, sized by the second grid row, at the same index as its
                // button.
                BoxView marker = new BoxView
                {
                    HeightRequest = MainGrid.RowDefinitions[1].Height.Value,
                    VerticalOptions = LayoutOptions.Fill,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                BlocksLayout.Children.Add(marker);
            }
            // The first item is selected, then UpdateUI highlights its marker.
            CurrentView = items[0];
            UpdateUI();
        }
        private void Tabs_SizeChanged(object sender, EventArgs e)
        {
            ResizeScrollButtons();
        }
        private void ResizeScrollButtons()
        {
            for (var i = 0; i < TabsLayout.Children.Count; i++)
            {
                var button = TabsLayout.Children[i] as Button;
                if (button == null)
                    continue;
            }
        }
        private void UpdateUI()
        {
            ResizeScrollButtons();
            for (var i = 0; i < BlocksLayout.Children.Count; i++)
            {
                var marker = BlocksLayout.Children[i] as BoxView;
                // Only markers whose view equals CurrentView get the selected colour; a view
                // listed twice lights both of its markers.
                if (marker != null)
                    marker.BackgroundColor = Views[i] == CurrentView ? BarSelectedBackgroundColor : Color.Transparent;
            }
        }
        private void Tab_Clicked(object sender, EventArgs e)
        {
            // The clicked button's position in TabsLayout is the index into Views; -1 means the
            // sender is not a current tab button.
            var i = TabsLayout.Children.IndexOf(sender as Button);
            if (i >= 0)
            {
                CurrentView = Views[i];
                UpdateUI();
            }
        }
    }
}
