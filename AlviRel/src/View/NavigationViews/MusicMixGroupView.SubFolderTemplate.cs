/*
 * Builds the visual row used for mix group items. Each row is a fixed-height grid with artwork on
 * the left, three single-line labels in the middle, an options button on the right and a white
 * divider along the bottom. The artwork and labels bind to properties of the row's own item. The
 * options button binds its command and visibility to the view's binding context and passes the row
 * item as the command parameter. The nested loader classes keep a reference back to the view, and
 * SubFolderHeaderLoader turns this template into a concrete view.
 */
using CalneZa.View;
using Xamarin.Forms;

namespace AlviRel.View.NavigationViews
{
    public partial class MusicMixGroupView : DSNavigationView, Basic.IWowNavigationView
    {
        /// <summary>
        /// Returns a template factory rather than a view: each CreateContent call runs the lambda
        /// again and builds a separate grid, so rows never share controls.
        /// </summary>
        private DataTemplate CreateMixGroupItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    HeightRequest = 110d,
                    Padding = new Thickness(20d, 0d),
                    ColumnSpacing = 0d,
                    RowSpacing = 0d,
                    BackgroundColor = Color.FromHex("#265ED9")
                };
                // Rows of 10, star and 10 inside a 110-high grid with no vertical padding leave 90
                // units for the middle row. That matches the 90-wide artwork column, so the
                // artwork gets a square area.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10d) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10d) });
                // Columns are 90 for artwork, the remaining width for text, and 30 for the options
                // button.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90d) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30d) });

                var artwork = new Image { Aspect = Aspect.AspectFit };
                artwork.SetBinding(Image.SourceProperty, "Artwork");
                Grid.SetColumn(artwork, 0);
                Grid.SetColumnSpan(artwork, 1);
                Grid.SetRow(artwork, 1);
                Grid.SetRowSpan(artwork, 1);
                grid.Children.Add(artwork);

                var textStack = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Spacing = 0d,
                    Padding = new Thickness(10d, 0d, 0d, 0d)
                };
                Grid.SetColumn(textStack, 1);
                Grid.SetColumnSpan(textStack, 1);
                Grid.SetRow(textStack, 1);
                Grid.SetRowSpan(textStack, 1);

                object boldFont;
                // Looks up the bold font in this view's resources first and falls back to the
                // application-wide resources only if the view has none.
                if (!Resources.TryGetValue("NormalBoldFont", out boldFont))
                {
                    Application.Current.Resources.TryGetValue("NormalBoldFont", out boldFont);
                }

                // Each label requests a height of 1 and expands, so the three labels split the
                // middle row into equal bands. Their Start, Center and End text alignments then
                // place the name at the top, the first description in the middle and the second
                // description at the bottom.
                var nameLabel = new Label
                {
                    MaxLines = 1,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = Color.White,
                    FontSize = 18d,
                    FontFamily = (string)(OnPlatform<string>)boldFont,
                    VerticalTextAlignment = TextAlignment.Start,
                    HeightRequest = 1d,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                nameLabel.SetBinding(Label.TextProperty, "Name");
                textStack.Children.Add(nameLabel);

                var descriptionLabel = new Label
                {
                    MaxLines = 1,
                    TextColor = Color.White,
                    FontSize = 18d,
                    VerticalTextAlignment = TextAlignment.Center,
                    HeightRequest = 1d,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                descriptionLabel.SetBinding(Label.TextProperty, "Description");
                textStack.Children.Add(descriptionLabel);

                var description2Label = new Label
                {
                    MaxLines = 1,
                    TextColor = Color.White,
                    FontSize = 18d,
                    VerticalTextAlignment = TextAlignment.End,
                    HeightRequest = 1d,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                description2Label.SetBinding(Label.TextProperty, "Description2");
                textStack.Children.Add(description2Label);

                grid.Children.Add(textStack);

                var optionsStack = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Spacing = 0d
                };
                Grid.SetColumn(optionsStack, 2);
                Grid.SetColumnSpan(optionsStack, 1);
                Grid.SetRow(optionsStack, 1);
                Grid.SetRowSpan(optionsStack, 1);

                // The same trick of a height request of 1 plus FillAndExpand makes the button fill
                // the full height of its column.
                var optionsButton = new DSImageButton
                {
                    Source = "more_dots",
                    BackgroundColor = Color.Transparent,
                    HeightRequest = 1d,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                // Using the view as the binding source lets this path reach the view's binding
                // context instead of the row item, which is the row's own binding context.
                optionsButton.SetBinding(DSImageButton.CommandProperty, new Binding("BindingContext.ItemOptionsCommand", source: this));
                // The "." path passes the whole row item to the command, so the handler knows
                // which item's options were requested.
                optionsButton.SetBinding(DSImageButton.CommandParameterProperty, new Binding("."));
                optionsButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.OptionsEnabled", source: this));
                optionsStack.Children.Add(optionsButton);

                grid.Children.Add(optionsStack);

                // Spans all three columns in the bottom 10-unit row. End alignment keeps the
                // 1-unit line at the bottom edge of the row.
                var divider = new BoxView
                {
                    HeightRequest = 1d,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.End,
                    BackgroundColor = Color.White
                };
                Grid.SetColumn(divider, 0);
                Grid.SetColumnSpan(divider, 3);
                Grid.SetRow(divider, 2);
                Grid.SetRowSpan(divider, 1);
                grid.Children.Add(divider);

                return grid;
            });
        }
    
        private sealed partial class MixHeaderLoader
        {
            internal MusicMixGroupView root;
            internal object[] parentValues;
        }

        private sealed partial class SubFolderHeaderLoader
        {
            internal MusicMixGroupView root;
            internal object[] parentValues;

            internal object LoadDataTemplate()
            {
                // Creates a fresh template and instantiates it at once, so every call returns a
                // new, independent grid typed as object.
                return root.CreateMixGroupItemTemplate().CreateContent();
            }
        }

        private sealed partial class FileItemLoader
        {
            internal MusicMixGroupView root;
            internal object[] parentValues;
        }
    }
}
