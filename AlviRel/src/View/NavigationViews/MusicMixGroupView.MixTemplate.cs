/*
 * Builds, in code, the visual tree for one mix header row and resolves the named resources and
 * owning view that the tree needs. LoadDataTemplate lays out a three-by-three grid: the artwork
 * sits on the left, a stack of text labels fills the middle, and a column of three icon buttons
 * sits on the right, with a separator line below. Item properties bind against the row's own
 * binding context. The buttons' commands bind through the owning MusicMixGroupView, which
 * FindOwnerView picks out of parentValues. FindResource searches the same parentValues sequence
 * first and then application resources.
 */
using CalneZa.View;
using System.Collections.Generic;
using AlviRel.ViewModel;
using AlviRel.View.Basic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View.NavigationViews
{
    public partial class MusicMixGroupView : DSNavigationView, IWowNavigationView
    {
        private sealed partial class MixHeaderLoader
        {
            internal object LoadDataTemplate()
            {
                // This can be null when parentValues holds no MusicMixGroupView, and the button
                // bindings below then get a null source.
                MusicMixGroupView ownerView = FindOwnerView();

                var grid = new Grid
                {
                    HeightRequest = 110,
                    Padding = new Thickness(20, 0),
                    ColumnSpacing = 0,
                    RowSpacing = 0,
                    BackgroundColor = Color.FromRgb(38, 94, 217)
                };
                // The 10-unit rows above and below the star row give vertical margins for the
                // content; the content itself goes only in row 1. Row 2 also holds the separator
                // line.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
                // The column widths are 90 for the artwork, star for the text and 30 for the
                // button strip, so only the text column grows with the screen width.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

                var artwork = new WowImage();
                artwork.SetValue(Xamarin.Forms.Image.AspectProperty, Aspect.AspectFill);
                // Plain path bindings like this one resolve against the row's item, not against
                // the page.
                artwork.SetBinding(Xamarin.Forms.Image.SourceProperty, "Artwork");
                Grid.SetColumn(artwork, 0);
                Grid.SetRow(artwork, 1);
                grid.Children.Add(artwork);

                var infoStack = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Spacing = 0,
                    Padding = new Thickness(10, 0, 0, 0)
                };
                Grid.SetColumn(infoStack, 1);
                Grid.SetRow(infoStack, 1);

                var nameLabel = new Label
                {
                    MaxLines = 1,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = Color.White,
                    FontSize = 18,
                    FontFamily = (string)(OnPlatform<string>)FindResource("NormalBoldFont"),
                    VerticalTextAlignment = TextAlignment.Start,
                    HeightRequest = 1,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                nameLabel.SetBinding(Label.FormattedTextProperty, "FormattedName");
                infoStack.Children.Add(nameLabel);

                var bpmLabel = new Label
                {
                    MaxLines = 1,
                    TextColor = Color.White,
                    FontSize = 18,
                    VerticalTextAlignment = TextAlignment.Center,
                    HeightRequest = 1,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                bpmLabel.SetBinding(Label.TextProperty, "BpmRangeString");
                // Visibility follows the same property as the text, through the StringConverter
                // resource, so the label's visibility tracks the BPM range value.
                bpmLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("BpmRangeString", converter: (IValueConverter)FindResource("StringConverter")));
                infoStack.Children.Add(bpmLabel);

                var bottomStack = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HeightRequest = 1,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                var durationLabel = new Label
                {
                    WidthRequest = 60,
                    MaxLines = 1,
                    TextColor = Color.White,
                    FontSize = 18,
                    VerticalTextAlignment = TextAlignment.End,
                    HorizontalOptions = LayoutOptions.Start
                };
                // The raw Duration value goes through the DoubleConverter resource before it is
                // shown.
                durationLabel.SetBinding(Label.TextProperty,
                    new Binding("Duration", converter: (IValueConverter)FindResource("DoubleConverter")));
                bottomStack.Children.Add(durationLabel);

                var expiresLabel = new Label
                {
                    MaxLines = 2,
                    TextColor = Color.FromRgb(0, 255, 192),
                    FontSize = 12,
                    FontFamily = (string)(OnPlatform<string>)FindResource("NormalFont"),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.End,
                    HorizontalTextAlignment = TextAlignment.End,
                    Margin = new Thickness(0, 0, 10, 2)
                };
                expiresLabel.SetBinding(Label.TextProperty, "DownloadExpiresText");
                bottomStack.Children.Add(expiresLabel);

                infoStack.Children.Add(bottomStack);
                grid.Children.Add(infoStack);

                var buttonStack = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Spacing = 0
                };
                Grid.SetColumn(buttonStack, 2);
                Grid.SetRow(buttonStack, 1);

                var optionsButton = new DSImageButton
                {
                    BackgroundColor = Color.Transparent,
                    HeightRequest = 1,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                optionsButton.SetValue(Xamarin.Forms.Image.SourceProperty, ImageSource.FromFile("more_dots"));
                // The binding source is the owning view, so the BindingContext path reaches the
                // page's view model commands rather than the item. The "." CommandParameter on the
                // next line then passes the row's item itself to the command.
                optionsButton.SetBinding(DSImageButton.CommandProperty,
                    new Binding("BindingContext.ItemOptionsCommand", source: ownerView));
                optionsButton.SetBinding(DSImageButton.CommandParameterProperty, ".");
                // This hides the options button whenever the page's OptionsEnabled is false.
                optionsButton.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("BindingContext.OptionsEnabled", source: ownerView));
                buttonStack.Children.Add(optionsButton);

                var commentButton = new DSImageButton
                {
                    BackgroundColor = Color.Transparent,
                    HeightRequest = 1,
                    WidthRequest = 15,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                commentButton.SetValue(Xamarin.Forms.Image.SourceProperty, ImageSource.FromFile("comment_pen"));
                commentButton.SetBinding(VisualElement.IsVisibleProperty, "HasComment");
                commentButton.SetBinding(DSImageButton.CommandProperty,
                    new Binding("BindingContext.ItemCommentCommand", source: ownerView));
                commentButton.SetBinding(DSImageButton.CommandParameterProperty, ".");
                // The inverted OptionsEnabled value makes the comment button input-transparent
                // while options are enabled, so taps pass through it then. It takes input only
                // when options are disabled.
                commentButton.SetBinding(VisualElement.InputTransparentProperty,
                    new Binding("BindingContext.OptionsEnabled",
                        converter: (IValueConverter)FindResource("Inverter"),
                        source: ownerView));
                buttonStack.Children.Add(commentButton);

                var expandButton = new DSImageButton
                {
                    BackgroundColor = Color.Transparent,
                    HeightRequest = 1,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                // Unlike the other two buttons, this one has no visibility binding, so it shows on
                // every row.
                expandButton.SetValue(Xamarin.Forms.Image.SourceProperty, ImageSource.FromFile("eye_white"));
                expandButton.SetBinding(DSImageButton.CommandProperty,
                    new Binding("BindingContext.ExpandItemCommand", source: ownerView));
                expandButton.SetBinding(DSImageButton.CommandParameterProperty, ".");
                buttonStack.Children.Add(expandButton);

                grid.Children.Add(buttonStack);

                // VerticalOptions End pins this 1-high line to the bottom of the 10-high row 2. A
                // column span of 3 stretches it across the full width.
                var separator = new BoxView
                {
                    HeightRequest = 1,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.End,
                    BackgroundColor = Color.White
                };
                Grid.SetColumn(separator, 0);
                Grid.SetColumnSpan(separator, 3);
                Grid.SetRow(separator, 2);
                grid.Children.Add(separator);

                return grid;
            }

            /// <summary>
            /// This returns the first MusicMixGroupView found in parentValues, in order. It returns
            /// null when the sequence is null or holds no such view.
            /// </summary>
            private MusicMixGroupView FindOwnerView()
            {
                if (parentValues == null)
                    return null;
                foreach (object value in parentValues)
                {
                    if (value is MusicMixGroupView view)
                        return view;
                }
                return null;
            }

            /// <summary>
            /// This searches each VisualElement in parentValues in order, so the first element
            /// whose Resources contain the key wins over later ones and over application-level
            /// resources.
            /// </summary>
            private object FindResource(string key)
            {
                if (parentValues != null)
                {
                    foreach (object value in parentValues)
                    {
                        if (value is VisualElement element
                            && element.Resources != null
                            && element.Resources.TryGetValue(key, out object resource))
                            return resource;
                    }
                }
                // Application resources are the fallback and are consulted only after no parent
                // element supplied the key.
                if (Application.Current != null
                    && Application.Current.Resources != null
                    && Application.Current.Resources.TryGetValue(key, out object appResource))
                    return appResource;
                // A missing key throws here instead of returning null. The casts at each call site
                // therefore never see a null resource.
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
