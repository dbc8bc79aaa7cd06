/*
 * Builds, in code, the row view for one folder entry in the list: a blue grid showing the item's
 * artwork and name, an options button and a bottom separator line. The artwork and name bind to
 * the row's own item. The options button binds its command and visibility to the BindingContext of
 * the element named "MyMixxViewPage", and passes the row's item as the command parameter.
 * FindResource supplies the bold font, checking this view's resources before the application's.
 */
using CalneZa.View;
using AlviRel.View.Basic;
using Xamarin.Forms;

namespace AlviRel.View
{
    public partial class MyMixxTracksView : DSNavigationView, IWowNavigationView
    {
        /// <summary>
        /// Rows are 5, star and 5 and padding is horizontal only, so at 60 high the middle row gets
        /// 60 - 10 = 50. Columns are 60 for artwork, star for the name and 30 for options.
        /// </summary>
        private Grid CreateFolderItemView()
        {
            var grid = new Grid
            {
                HeightRequest = 60,
                Padding = new Thickness(20, 0),
                ColumnSpacing = 0,
                RowSpacing = 0,
                BackgroundColor = Color.FromHex("#2458CA")
            };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

            var artwork = new Image { Aspect = Aspect.AspectFit };
            artwork.SetBinding(Image.SourceProperty, "Artwork");
            grid.Children.Add(artwork, 0, 1);

            // The font resource is an OnPlatform<string>, and the explicit cast picks the current
            // platform's value.
            var name = new Label
            {
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = Color.White,
                FontSize = 18,
                FontFamily = (string)(OnPlatform<string>)FindResource("NormalBoldFont"),
                VerticalTextAlignment = TextAlignment.Center
            };
            name.SetBinding(Label.TextProperty, "Name");
            grid.Children.Add(name, 1, 1);

            var optionsPanel = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0
            };

            var page = this.FindByName<object>("MyMixxViewPage");
            // The minimal HeightRequest keeps the button from setting the row's height;
            // FillAndExpand then stretches it to fill the panel.
            var optionsButton = new DSImageButton
            {
                BackgroundColor = Color.Transparent,
                HeightRequest = 1,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            optionsButton.SetValue(Image.SourceProperty, ImageSource.FromFile("more_dots"));
            // Setting the page as source resolves the path against the page's BindingContext, not
            // the row item.
            optionsButton.SetBinding(DSImageButton.CommandProperty, new Binding("BindingContext.ItemOptionsCommand", source: page));
            // "." binds the row's own data item as the parameter.
            optionsButton.SetBinding(DSImageButton.CommandParameterProperty, new Binding("."));
            optionsButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.ShowOptions", source: page));
            optionsPanel.Children.Add(optionsButton);
            grid.Children.Add(optionsPanel, 2, 1);

            var separator = new BoxView
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = Color.White,
                Opacity = 0.5
            };
            // Left 0, right 3, top 2, bottom 3 spans all three columns in the last 5-high row.
            grid.Children.Add(separator, 0, 3, 2, 3);

            return grid;
        }

        private object FindResource(string key)
        {
            // If the key is also missing from the application's resources, the ResourceDictionary
            // indexer throws.
            return Resources.TryGetValue(key, out var value) ? value : Application.Current.Resources[key];
        }
    }
}
