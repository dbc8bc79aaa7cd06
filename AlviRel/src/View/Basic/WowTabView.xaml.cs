/*
 * Hosts several navigation views as tabs: SetItems builds a strip of tab buttons in TabsLayout,
 * separated by thin dividers, and stores the views in Views. Clicking a button maps it back to a
 * view and assigns CurrentView. That setter swaps the view inside ContentLayout and copies its
 * title and options onto this container. UpdateUI then highlights the active button. Views and
 * TabsLayout must stay in step, one button per view, because button position is how a click finds
 * its view.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CalneZa.View;

namespace AlviRel.View.Basic
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WowTabView : DSNavigationView
    {
        /// <summary>
        /// Backing field for CurrentView; null when no tab is shown.
        /// </summary>
        DSNavigationView _currentView;
        /// <summary>
        /// Tab views in button order; index N here belongs to the Nth Button in TabsLayout.
        /// </summary>
        List<DSNavigationView> Views { get; set; }
        Color _barSelectedBackgroundColor;
        Color _barItemTextColor;

        public WowTabView()
        {
            InitializeComponent();
            Views = new List<DSNavigationView>();
        }

        public override void OnAppear()
        {
            base.OnAppear();
            // Subscribed only while appeared and removed in OnDisappear, so resize handling stops
            // while hidden.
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

            foreach (DSNavigationView view in Views)
            {
                // Every view loses its container references, but OnDetach is skipped for the view
                // currently shown.
                if (view != CurrentView)
                {
                    view.OnDetach();
                }
                view.NavigationContainer = null;
                view.NavigationPage = null;
            }
        }
        //Set the items, all in one go. Can only be accurately done in code; You cannot set it via xml without name collisions.
        //SetItems() is the ONLY way to do this control.
        public DSNavigationView[] Items { get { return Views.ToArray(); } }

        /// <summary>
        /// When true, selecting a tab copies that view's Title onto this container.
        /// </summary>
        public bool TitleFromCurrentTab { get; set; }

        #region Aesthetics
        public Color BarBackgroundColor
        {
            get { return TabsLayout.BackgroundColor; }
            set
            {
                TabsLayout.BackgroundColor = value;
                ResizeScrollButtons();
            }
        }
        public Color BarSelectedBackgroundColor
        {
            get { return  _barSelectedBackgroundColor; }
            set
            {
                _barSelectedBackgroundColor = value;
                ResizeScrollButtons();
            }
        }
        public Color BarItemTextColor
        {
            get { return _barItemTextColor; }
            set
            {
                _barItemTextColor = value;
                ResizeScrollButtons();

            }
        }
        #endregion

        public DSNavigationView CurrentView
        {
            get { return _currentView;  }
            set
            {
                // The previous view is told it disappears and is taken out of the layout before
                // the new one is considered, so assigning a value not in Views (including null)
                // leaves no tab shown.
                if (_currentView != null)
                {
                    _currentView.OnDisappear();
                    ContentLayout.Children.Remove(_currentView);
                    _currentView = null;
                }

                if (Views.Contains(value))
                {
                    _currentView = value;

                    // Pinned at the origin and sized to the parent's full width and height, so the
                    // tab fills ContentLayout.
                    ContentLayout.Children.Add(_currentView,
                                               Constraint.Constant(0),
                                               Constraint.Constant(0),
                                               Constraint.RelativeToParent((parent) => { return parent.Width; }),
                                               Constraint.RelativeToParent((parent) => { return parent.Height; }));

                    // OnAppear is forwarded only if this container is itself on screen; otherwise
                    // the view waits for the container's own appear.
                    if (IsAppeared)
                    {
                        _currentView.OnAppear();
                    }

                    if (TitleFromCurrentTab)
                    {
                        Title = _currentView.Title;
                    }

                    // The options are replaced with the new tab's options rather than merged with
                    // the old ones.
                    Options.Clear();

                    foreach (DSOptionItem option in _currentView.Options)
                    {
                        Options.Add(option);
                    }
                    OptionsCancelText = _currentView.OptionsCancelText;
                }

                //So much automatically happens on CurrentView set it's questionable whether this should be an automatic property.
                OnPropertyChanged(nameof(CurrentView));
                // Raised even when no view was set, so bindings refresh after clearing too.
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(Options));
            }
        }

        public void SetItems(DSNavigationView[] items)
        {
            // Old views are fully detached and their button handlers removed before the new set is
            // built, so no stale view or button keeps firing.
            foreach (DSNavigationView view in Views)
            {
                view.OnDetach();
                view.NavigationContainer = null;
                view.NavigationPage = null;
            }
            Views.Clear();

            foreach (var child in TabsLayout.Children)
            {
                if (child is Button b)
                {
                    b.Clicked -= Tab_Clicked;
                }
            }
            TabsLayout.Children.Clear();

            // A null or empty array leaves no tabs and no current view, and returns before
            // UpdateUI.
            if (items == null || items.Length == 0)
            {
                CurrentView = null;
                return;
            }

            foreach (DSNavigationView item in items)
            {
                Views.Add(item);
                item.OnAttach();
                // Container references are copied at this moment, so later changes to this
                // container's NavigationContainer are not passed on to existing tabs.
                item.NavigationContainer = NavigationContainer;
                item.NavigationPage = NavigationPage;
                // A one-unit divider goes before every button except the first, e.g. three items
                // give Button, divider, Button, divider, Button.
                if (TabsLayout.Children.Count > 0)
                {
                    TabsLayout.Children.Add(new BoxView
                    {
                        WidthRequest = 1,
                        VerticalOptions = LayoutOptions.FillAndExpand, 
                        HorizontalOptions = LayoutOptions.Start,
                        BackgroundColor = BarItemTextColor,
                        Margin = new Thickness(0, 10),
                    });
                }
                Button but = new Button()
                {
                    Text = item.Title,
                    FontSize = 17,
                    FontFamily= (OnPlatform<string>)Application.Current.Resources["BookFont"]
                };
                // Buttons take the height of the grid's first row, the tab bar row.
                but.HeightRequest = MainGrid.RowDefinitions[0].Height.Value;
                but.WidthRequest = 50;
                but.TextColor = BarItemTextColor;
                but.BackgroundColor = Color.Transparent;
                but.VerticalOptions = LayoutOptions.Fill;
                but.HorizontalOptions = LayoutOptions.FillAndExpand;
                but.CornerRadius = 0;
                but.Clicked += Tab_Clicked;
                TabsLayout.Children.Add(but);
            }

            // The first item is always selected after a rebuild.
            CurrentView = items[0];

            UpdateUI();
        }

        void Tabs_SizeChanged(object sender, EventArgs e)
        {
            ResizeScrollButtons();
        }

        void ResizeScrollButtons()
        {
        }

        void UpdateUI()
        {
            ResizeScrollButtons();
            int tabIndex = 0;

            for(int index=0; index<TabsLayout.Children.Count; index++)
            {
                // Dividers are skipped, so tabIndex counts only buttons and lines up with Views.
                Button but = TabsLayout.Children[index] as Button;
                if (but != null)
                {
                    // The active tab gets a fixed highlight colour; the others use
                    // BarItemTextColor.
                    but.TextColor = (Views[tabIndex] == CurrentView) ? Xamarin.Forms.Color.FromHex("#00ffc0") : BarItemTextColor;
                    tabIndex++;
                }
            }
        }

        void Tab_Clicked(object sender, EventArgs e)
        {
            int newIndex = 0;
            int itemIndex = 0;
            // Walks the children counting buttons only. With children [Button, divider, Button,
            // divider, Button], clicking the button at child index 2 gives itemIndex 1.
            for (int index = 0; index < TabsLayout.Children.Count; index++)
            {
                Button but = TabsLayout.Children[index] as Button;
                if (but != null)
                {
                   if(but == sender)
                   {
                        newIndex = itemIndex;
                        break;
                    }
                    itemIndex++;
                }
            }

            // newIndex starts at 0, so if the sender is not found the first tab is selected.
            if (newIndex >= 0)
            {
                CurrentView = Views[newIndex];
                UpdateUI();
            }
        }
    }
}
