/*
 * Builds, in code, the view tree for one file row of the music mix group list. The tree is a
 * 40-unit grid whose top row holds a horizontal header and whose one-unit bottom row holds a faint
 * separator. Labels bind to properties of the row's own item. The buttons take their commands from
 * the binding context of the element named ThisMusicMixGroupView and pass the item as the
 * parameter. Both helper lookups walk parentValues in order, so it must be populated before
 * LoadDataTemplate runs; otherwise names resolve to null and resources fall back to the
 * application dictionary.
 */
using CalneZa.View;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AlviRel.View.NavigationViews
{
    public partial class MusicMixGroupView : DSNavigationView, Basic.IWowNavigationView
    {
        private sealed partial class FileItemLoader
        {
            /// <summary>
            /// Each call creates a fresh grid with fresh children and bindings, so no two rows
            /// share control instances.
            /// </summary>
            internal object LoadDataTemplate()
            {
                // The height request of 40 equals the two row heights below: 39 for the header
                // plus 1 for the separator.
                var grid = new Grid
                {
                    HeightRequest = 40,
                    Padding = new Thickness(20, 0),
                    ColumnSpacing = 0,
                    RowSpacing = 0,
                    BackgroundColor = Color.FromRgb(36, 88, 202)
                };
                NameScope.SetNameScope(grid, new NameScope());
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(39) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var header = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0
                };
                Grid.SetRow(header, 0);
                Grid.SetColumn(header, 0);

                var nameLabel = new Label();
                nameLabel.SetBinding(Label.FormattedTextProperty, new Binding("FormattedDisplayName"));
                // The cast throws InvalidCastException if the resource under the key is not a
                // converter. If no dictionary has the key, FindResource returns null and the
                // binding applies no conversion.
                nameLabel.SetBinding(Label.TextColorProperty, new Binding("IsPlaying", converter: (IValueConverter)FindResource("NowPlayingConverter")));
                nameLabel.FontSize = 17;
                nameLabel.LineBreakMode = LineBreakMode.TailTruncation;
                nameLabel.VerticalTextAlignment = TextAlignment.Center;
                // FillAndExpand lets the name take the leftover width, and tail truncation cuts
                // long names so the fixed-width controls to its right stay visible.
                nameLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
                header.Children.Add(nameLabel);

                var commentButton = new DSImageButton();
                commentButton.SetValue(Image.SourceProperty, ImageSource.FromFile("comment_pen"));
                commentButton.SetValue(VisualElement.BackgroundColorProperty, Color.Transparent);
                commentButton.SetValue(Image.AspectProperty, Aspect.AspectFit);
                commentButton.SetValue(VisualElement.HeightRequestProperty, 30d);
                commentButton.SetValue(VisualElement.WidthRequestProperty, 15d);
                commentButton.SetValue(Xamarin.Forms.View.VerticalOptionsProperty, LayoutOptions.Center);
                commentButton.SetValue(Xamarin.Forms.View.HorizontalOptionsProperty, LayoutOptions.End);
                // The pen icon appears only for items whose HasDefaultComment is true.
                commentButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasDefaultComment"));
                // The path starts at BindingContext because the command lives on the named view's
                // context, not on the row item; the "." parameter binding on the next line hands
                // the whole row item to that command.
                commentButton.SetBinding(DSImageButton.CommandProperty, new Binding("BindingContext.FileCommentCommand", source: FindReference("ThisMusicMixGroupView")));
                commentButton.SetBinding(DSImageButton.CommandParameterProperty, new Binding("."));
                // While the converted OptionsEnabled value is true, the button ignores touches yet
                // stays visible; the options button repeats this binding.
                commentButton.SetBinding(VisualElement.InputTransparentProperty, new Binding("BindingContext.OptionsEnabled", converter: (IValueConverter)FindResource("Inverter"), source: FindReference("ThisMusicMixGroupView")));
                header.Children.Add(commentButton);

                var bpmLabel = new Label();
                bpmLabel.SetBinding(Label.TextProperty, new Binding("BPMString"));
                bpmLabel.TextColor = Color.White;
                bpmLabel.FontSize = 13;
                // A fixed 28-unit width with end-aligned text keeps the BPM column lined up across
                // rows whatever the text length.
                bpmLabel.WidthRequest = 28;
                bpmLabel.MinimumWidthRequest = 28;
                bpmLabel.HorizontalOptions = LayoutOptions.End;
                bpmLabel.HorizontalTextAlignment = TextAlignment.End;
                bpmLabel.VerticalOptions = LayoutOptions.FillAndExpand;
                bpmLabel.VerticalTextAlignment = TextAlignment.Center;
                header.Children.Add(bpmLabel);

                var optionsButton = new DSImageButton();
                optionsButton.SetValue(Image.SourceProperty, ImageSource.FromFile("vdots"));
                optionsButton.SetValue(VisualElement.BackgroundColorProperty, Color.Transparent);
                optionsButton.SetValue(VisualElement.HeightRequestProperty, 30d);
                optionsButton.SetValue(VisualElement.WidthRequestProperty, 30d);
                optionsButton.SetValue(Xamarin.Forms.View.VerticalOptionsProperty, LayoutOptions.Center);
                optionsButton.SetValue(Xamarin.Forms.View.HorizontalOptionsProperty, LayoutOptions.End);
                optionsButton.SetBinding(DSImageButton.CommandProperty, new Binding("BindingContext.FileOptionsCommand", source: FindReference("ThisMusicMixGroupView")));
                optionsButton.SetBinding(DSImageButton.CommandParameterProperty, new Binding("."));
                optionsButton.SetBinding(VisualElement.InputTransparentProperty, new Binding("BindingContext.OptionsEnabled", converter: (IValueConverter)FindResource("Inverter"), source: FindReference("ThisMusicMixGroupView")));
                header.Children.Add(optionsButton);

                var moveButtons = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Spacing = 0,
                    WidthRequest = 30,
                    MinimumWidthRequest = 30,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.End
                };
                // The up/down column is hidden for items whose CanMove is false, and a hidden
                // child takes no room in the header, so its 30 units go to the name label.
                moveButtons.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanMove"));
                moveButtons.Padding = new Thickness(0, 0, 0, 1);

                var upButton = new DSImageButton();
                upButton.SetValue(Image.SourceProperty, ImageSource.FromFile("button_up"));
                upButton.SetValue(VisualElement.BackgroundColorProperty, Color.Transparent);
                upButton.SetValue(VisualElement.HeightRequestProperty, 20d);
                upButton.SetValue(Xamarin.Forms.View.VerticalOptionsProperty, LayoutOptions.FillAndExpand);
                // Both move buttons target the view context's commands with the item as parameter.
                // Unlike the comment and options buttons they carry no InputTransparent binding,
                // so they stay touchable regardless of OptionsEnabled.
                upButton.SetBinding(DSImageButton.CommandProperty, new Binding("BindingContext.MoveFileUpCommand", source: FindReference("ThisMusicMixGroupView")));
                upButton.SetBinding(DSImageButton.CommandParameterProperty, new Binding("."));
                moveButtons.Children.Add(upButton);

                var downButton = new DSImageButton();
                downButton.SetValue(Image.SourceProperty, ImageSource.FromFile("button_down"));
                downButton.SetValue(VisualElement.BackgroundColorProperty, Color.Transparent);
                downButton.SetValue(VisualElement.HeightRequestProperty, 20d);
                downButton.SetValue(Xamarin.Forms.View.VerticalOptionsProperty, LayoutOptions.FillAndExpand);
                downButton.SetBinding(DSImageButton.CommandProperty, new Binding("BindingContext.MoveFileDownCommand", source: FindReference("ThisMusicMixGroupView")));
                downButton.SetBinding(DSImageButton.CommandParameterProperty, new Binding("."));
                moveButtons.Children.Add(downButton);

                header.Children.Add(moveButtons);
                grid.Children.Add(header);

                // The separator fills the one-unit second row; white at half opacity gives a faint
                // divider over the blue row background.
                var separator = new BoxView
                {
                    HeightRequest = 1,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.End,
                    BackgroundColor = Color.White,
                    Opacity = 0.5
                };
                Grid.SetColumn(separator, 0);
                Grid.SetRow(separator, 1);
                Grid.SetRowSpan(separator, 1);
                grid.Children.Add(separator);
                return grid;
            }

            /// <summary>
            /// Returns the first object registered under name in the name scope of any entry in
            /// parentValues, scanned in order, so an earlier entry wins over a later one with the
            /// same name. Entries that are not BindableObject or carry no scope are skipped, and
            /// null comes back when nothing matches.
            /// </summary>
            private object FindReference(string name)
            {
                foreach (var value in parentValues)
                {
                    if (value is BindableObject bindable && NameScope.GetNameScope(bindable) is INameScope scope)
                    {
                        var found = scope.FindByName(name);
                        if (found != null)
                            return found;
                    }
                }
                return null;
            }

            /// <summary>
            /// Checks the Resources of each VisualElement in parentValues in order and returns the
            /// first hit. Only when none of them holds the key does it consult the application-wide
            /// dictionary.
            /// </summary>
            private object FindResource(string key)
            {
                foreach (var value in parentValues)
                {
                    if (value is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var resource))
                        return resource;
                }
                object applicationResource = null;
                // The null-conditional calls leave applicationResource null when there is no
                // current application or it has no resource dictionary, and TryGetValue sets it to
                // null on a miss.
                Application.Current?.Resources?.TryGetValue(key, out applicationResource);
                return applicationResource;
            }
        }
    }
}
