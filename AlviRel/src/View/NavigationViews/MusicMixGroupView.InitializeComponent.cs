/*
 * Builds the mix group screen in code, binding buttons, search field and table to view model
 * properties.
 */
using CalneZa.View;
using AlviRel.Localization;
using AlviRel.Model.Converter;
using AlviRel.View.Basic;
using AlviRel.ViewModel;
using AlviRel.ViewModel.NavigationViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace AlviRel.View.NavigationViews
{
    public partial class MusicMixGroupView : DSNavigationView, IWowNavigationView
    {
        /// <summary>
        /// False header or filter flags collapse those rows to zero height.
        /// </summary>
        private void InitializeComponent()
        {
            var localizer = new Localizer();
            var headerButtonsRowHeightConverter = new BooleanToIntConverter { TrueInt = 50, FalseInt = 0 };
            var filterRowHeightConverter = new BooleanToIntConverter { TrueInt = 60, FalseInt = 0 };
            Resources = new ResourceDictionary
            {
                { "Localizer", localizer },
                { "DoubleConverter", new DoubleToDurationStringConverter() },
                { "StringConverter", new StringVisibilityConverter() },
                { "NowPlayingConverter", new GreenWhiteBooleanConverter() },
                { "HeaderButtonsRowHeightConverter", headerButtonsRowHeightConverter },
                { "FilterRowHeightConverter", filterRowHeightConverter },
                { "Inverter", new BoolInverter() }
            };

            var backgroundColor = new Color(0.14901961386203766, 0.3686274588108063, 0.8509804010391235, 1d);

            var newFolderButton = new Button { StyleId = "NewFolderButton" };
            var newPlaylistButton = new Button { StyleId = "NewPlaylistButton" };
            var searchBar = new DSSearchView { StyleId = "SearchBar" };

            var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
            NameScope.SetNameScope(this, nameScope);
            nameScope.RegisterName("ThisMusicMixGroupView", this);
            StyleId = StyleId ?? "ThisMusicMixGroupView";
            nameScope.RegisterName("NewFolderButton", newFolderButton);
            nameScope.RegisterName("NewPlaylistButton", newPlaylistButton);
            nameScope.RegisterName("SearchBar", searchBar);

            ThisMusicMixGroupView = this;
            NewFolderButton = newFolderButton;
            NewPlaylistButton = newPlaylistButton;
            SearchBar = searchBar;

            var grid = new Grid
            {
                BackgroundColor = backgroundColor,
                RowSpacing = 0,
                Padding = new Thickness(0)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var headerButtonsRow = new RowDefinition();
            headerButtonsRow.SetBinding(RowDefinition.HeightProperty, new Binding("ShowHeaderButtons", converter: headerButtonsRowHeightConverter));
            grid.RowDefinitions.Add(headerButtonsRow);

            var filterRow = new RowDefinition();
            filterRow.SetBinding(RowDefinition.HeightProperty, new Binding("ShowFilterField", converter: filterRowHeightConverter));
            grid.RowDefinitions.Add(filterRow);

            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            var bookFont = (string)(OnPlatform<string>)Application.Current.Resources["BookFont"];

            var headerButtons = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(20, 0),
                Spacing = 0
            };
            Grid.SetRow(headerButtons, 0);
            headerButtons.SetBinding(VisualElement.IsVisibleProperty, "ShowHeaderButtons");

            newFolderButton.SetBinding(Button.TextProperty, new Binding(".", converter: localizer, source: "NewFolderButton"));
            newFolderButton.SetBinding(Button.CommandProperty, "NewSubgroupCommand");
            newFolderButton.TextColor = Color.White;
            newFolderButton.FontSize = 18;
            newFolderButton.FontFamily = bookFont;
            newFolderButton.HeightRequest = 50;
            newFolderButton.Padding = new Thickness(0);
            newFolderButton.SetBinding(VisualElement.IsVisibleProperty, "ShowCreateGroupButton");
            headerButtons.Children.Add(newFolderButton);

            headerButtons.Children.Add(new BoxView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                WidthRequest = 1
            });

            newPlaylistButton.SetBinding(Button.TextProperty, new Binding(".", converter: localizer, source: "NewPlaylistButton"));
            newPlaylistButton.SetBinding(Button.CommandProperty, "NewMusicMixCommand");
            newPlaylistButton.TextColor = Color.White;
            newPlaylistButton.FontSize = 18;
            newPlaylistButton.FontFamily = bookFont;
            newPlaylistButton.HeightRequest = 50;
            newPlaylistButton.Padding = new Thickness(0);
            newPlaylistButton.SetBinding(VisualElement.IsVisibleProperty, "ShowCreateCustomMixButton");
            headerButtons.Children.Add(newPlaylistButton);

            grid.Children.Add(headerButtons);

            searchBar.SetBinding(DSSearchView.TextProperty, "FilterString", BindingMode.TwoWay);
            searchBar.VerticalOptions = LayoutOptions.Start;
            searchBar.Margin = new Thickness(40, 0);
            searchBar.HeightRequest = 42;
            Grid.SetRow(searchBar, 1);
            searchBar.SetBinding(DSSearchView.SearchCommandProperty, "FilterCommand");
            searchBar.FontFamily = bookFont;
            searchBar.SetBinding(VisualElement.IsVisibleProperty, "ShowFilterField");
            grid.Children.Add(searchBar);

            var separator = new BoxView
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                Margin = new Thickness(20, 0)
            };
            Grid.SetRow(separator, 2);
            grid.Children.Add(separator);

            var tableView = new DSTableView
            {
                BackgroundColor = backgroundColor,
                ItemHeight = 40,
                GroupHeaderHeight = 110
            };
            Grid.SetRow(tableView, 3);
            tableView.SetBinding(DSTableView.ItemsSourceProperty, "FilteredItems");
            tableView.SetBinding(DSTableView.ItemClickCommandProperty, "SelectCommand");
            tableView.KeepScrollPositionOnRefresh = true;

            var groupHeaderTemplates = new DSTypeNameDataTemplateDictionary();

            var mixHeaderLoader = new MixHeaderLoader { root = this };
            var mixHeaderTemplate = new DataTemplate(mixHeaderLoader.LoadDataTemplate);
            mixHeaderLoader.parentValues = new object[] { mixHeaderTemplate, groupHeaderTemplates, tableView, grid, this };
            groupHeaderTemplates.Add("MusicMixTableEntryViewModel", mixHeaderTemplate);

            var subFolderHeaderLoader = new SubFolderHeaderLoader { root = this };
            var subFolderHeaderTemplate = new DataTemplate(subFolderHeaderLoader.LoadDataTemplate);
            subFolderHeaderLoader.parentValues = new object[] { subFolderHeaderTemplate, groupHeaderTemplates, tableView, grid, this };
            groupHeaderTemplates.Add("MusicSubFolderTableEntryViewModel", subFolderHeaderTemplate);

            tableView.SetValue(DSTableView.GroupHeaderTemplatesProperty, groupHeaderTemplates);

            var itemLoader = new FileItemLoader { root = this };
            var itemTemplate = new DataTemplate(itemLoader.LoadDataTemplate);
            itemLoader.parentValues = new object[] { itemTemplate, tableView, grid, this };
            tableView.SetValue(DSTableView.ItemTemplateProperty, itemTemplate);

            grid.Children.Add(tableView);

            var emptyDirectoryLabel = new Label();
            emptyDirectoryLabel.SetBinding(Label.TextProperty, new Binding(".", converter: localizer, source: "EmptyDirectory"));
            emptyDirectoryLabel.TextColor = Color.White;
            emptyDirectoryLabel.FontSize = 18;
            emptyDirectoryLabel.FontFamily = (string)(OnPlatform<string>)Application.Current.Resources["BookBoldFont"];
            emptyDirectoryLabel.HorizontalOptions = LayoutOptions.Center;
            emptyDirectoryLabel.VerticalOptions = LayoutOptions.Center;
            Grid.SetRow(emptyDirectoryLabel, 3);
            emptyDirectoryLabel.SetBinding(VisualElement.IsVisibleProperty, "IsEmpty");
            grid.Children.Add(emptyDirectoryLabel);

            Content = grid;
        }
    }
}
