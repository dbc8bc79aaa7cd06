/*
 * Builds, in code, the view for one track row of a list: a grid whose content strip shows the
 * track name, a comment button, a BPM label, an options button and a folder count, with a thin
 * separator line underneath. Item values bind against the row's own binding context, while both
 * buttons bind their commands through MyMixxViewPage to its binding context and pass the row's
 * item as the parameter. GetConverter supplies the value converters, looking in this view's
 * resources before the application's.
 */
using CalneZa.View;
using Plugin.FirebasePushNotification;
using AlviRel.View.Basic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View
{
    public partial class MyMixxTracksView : DSNavigationView, IWowNavigationView
    {
        /// <summary>
        /// Returns the converter stored under the key, preferring this view's Resources; if the key
        /// exists there but holds something else, the cast gives null and there is no fallback to
        /// the application resources.
        /// </summary>
        private IValueConverter GetConverter(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value as IValueConverter;
            return Application.Current.Resources[key] as IValueConverter;
        }

        /// <summary>
        /// Each call creates a new, independent view tree; its item bindings take effect once the
        /// grid is given a binding context.
        /// </summary>
        private Grid CreateTrackItemView()
        {
            var grid = new Grid
            {
                HeightRequest = 40,
                Padding = new Thickness(20, 0),
                ColumnSpacing = 0,
                RowSpacing = 0,
                BackgroundColor = Color.FromHex("#2458CA")
            };
            // The 39-unit content row plus the 1-unit separator row adds up to the grid's
            // HeightRequest of 40.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(39) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            // Children are laid out left to right in the order they are added, so the add order
            // below sets the visual order.
            var row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };
            Grid.SetRow(row, 0);
            Grid.SetColumn(row, 0);

            var nameLabel = new Label
            {
                FontSize = 17,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            nameLabel.SetBinding(Label.FormattedTextProperty, new Binding("FormattedDisplayName"));
            // The name's text colour is derived from IsPlaying through the NowPlayingConverter
            // resource.
            nameLabel.SetBinding(Label.TextColorProperty, new Binding("IsPlaying", converter: GetConverter("NowPlayingConverter")));
            row.Children.Add(nameLabel);

            var commentButton = new DSImageButton
            {
                Source = ImageSource.FromFile("comment_pen"),
                BackgroundColor = Color.Transparent,
                Aspect = Aspect.AspectFit,
                HeightRequest = 30,
                WidthRequest = 15,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End
            };
            commentButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasDefaultComment"));
            // Setting MyMixxViewPage as the source makes the path resolve on that element's
            // binding context rather than the row's item, and the "." parameter below hands the
            // row's item itself to the command.
            commentButton.SetBinding(DSImageButton.CommandProperty, new Binding("BindingContext.ItemCommentCommand", source: MyMixxViewPage));
            commentButton.SetBinding(DSImageButton.CommandParameterProperty, new Binding("."));
            // Input transparency follows ShowOptions on the page's binding context, converted by
            // the Inverter resource; while it is true, taps pass through the button.
            commentButton.SetBinding(VisualElement.InputTransparentProperty, new Binding("BindingContext.ShowOptions", converter: GetConverter("Inverter"), source: MyMixxViewPage));
            row.Children.Add(commentButton);

            var bpmLabel = new Label
            {
                WidthRequest = 30,
                TextColor = Color.White,
                FontSize = 17,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.End
            };
            bpmLabel.SetBinding(Label.TextProperty, new Binding("BPMString"));
            // Visibility is derived from the same BPMString value through the StringConverter
            // resource.
            bpmLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("BPMString", converter: GetConverter("StringConverter")));
            row.Children.Add(bpmLabel);

            var optionsButton = new DSImageButton
            {
                Source = ImageSource.FromFile("vdots"),
                BackgroundColor = Color.Transparent,
                HeightRequest = 30,
                WidthRequest = 30,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End
            };
            optionsButton.SetBinding(DSImageButton.CommandProperty, new Binding("BindingContext.ItemOptionsCommand", source: MyMixxViewPage));
            optionsButton.SetBinding(DSImageButton.CommandParameterProperty, new Binding("."));
            optionsButton.SetBinding(VisualElement.InputTransparentProperty, new Binding("BindingContext.ShowOptions", converter: GetConverter("Inverter"), source: MyMixxViewPage));
            row.Children.Add(optionsButton);

            var folderCountLabel = new Label
            {
                WidthRequest = 15,
                TextColor = Color.FromHex("#00FFC0"),
                FontSize = 17,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.End
            };
            folderCountLabel.SetBinding(Label.TextProperty, new Binding("NumberOfMyMixxParentFolders"));
            // The count label and the spacer below share the same 15-unit width and take
            // visibility from the same flag, the spacer through Inverter.
            folderCountLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsChildOfAnyMymixxFolders"));
            row.Children.Add(folderCountLabel);

            var folderCountSpacer = new BoxView
            {
                BackgroundColor = Color.Transparent,
                WidthRequest = 15,
                HorizontalOptions = LayoutOptions.End
            };
            // When Inverter yields the opposite of the flag, exactly one of the two fills the last
            // 15 units, so the options button keeps its position.
            folderCountSpacer.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsChildOfAnyMymixxFolders", converter: GetConverter("Inverter")));
            row.Children.Add(folderCountSpacer);

            grid.Children.Add(row);

            var separator = new BoxView
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = Color.White,
                Opacity = 0.5
            };
            // The separator sits in the 1-unit row, so it takes up no space in the content strip.
            Grid.SetColumn(separator, 0);
            Grid.SetRow(separator, 1);
            Grid.SetRowSpan(separator, 1);
            grid.Children.Add(separator);

            return grid;
        }
    }
}
