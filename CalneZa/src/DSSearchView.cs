/*
 * Builds a search box from a white rounded Frame around a horizontal row of search icon, text
 * entry and clear button. Typing mirrors the entry's text into the bindable Text and shows the
 * clear button only while there is text. The keyboard's completion runs SearchCommand with the
 * text. The clear button empties the entry and runs SearchCommand with an empty string. Both icons
 * are drawn once in the constructor with SkiaSharp and passed to the image and button as encoded
 * bytes.
 */
using System.IO;
using System.Windows.Input;
using SkiaSharp;
using Xamarin.Forms;

namespace CalneZa.View
{
    public class DSSearchView : ContentView
    {
        Image SearchImage { get; set; }
        Entry TextEntry { get; set; }
        DSImageButton ClearButton { get; set; }

        public DSSearchView()
        {
            var stackLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };
            SearchImage = new Image()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                BackgroundColor = Color.Transparent,
                WidthRequest = 30,
                Aspect = Aspect.AspectFit
            };
            stackLayout.Children.Add(SearchImage);

            TextEntry = new Entry()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                TextColor = Color.Black,
                // The property's default, which no change callback brings to the entry.
                FontSize = (double)FontSizeProperty.DefaultValue,
            };
            TextEntry.TextChanged += TextEntry_TextChanged;
            TextEntry.Completed += TextEntry_Completed;
            stackLayout.Children.Add(TextEntry);

            // Hidden until the entry holds text.
            ClearButton = new DSImageButton()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.End,
                BackgroundColor = Color.Transparent,
                WidthRequest = 30,
                Aspect = Aspect.AspectFit,
                IsVisible = false
            };
            ClearButton.BindingContext = this;
            ClearButton.Command = new Command(Clear);
            stackLayout.Children.Add(ClearButton);

            Content = new Frame()
            {
                HasShadow = false,
                BackgroundColor = Color.White,
                BorderColor = Color.Transparent,
                CornerRadius = 10,
                Padding = 0,
                Content = stackLayout
            };
            BackgroundColor = Color.Transparent;
            HeightRequest = 35;
            // Drawing runs last because it assigns sources to the image and button created above.
            DrawSearchImage();
            DrawClearImage();
        }

        private void TextEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Also fires when Text or Clear sets the entry, so button visibility and Text follow
            // every change, not only typing.
            ClearButton.IsVisible = !string.IsNullOrEmpty(e.NewTextValue);
            // Stored as a renderer stores typed text: a two-way binding passes it on, and a one-way
            // binding stays in place, where the setter's SetValue would remove it.
            ((IElementController)this).SetValueFromRenderer(TextProperty, e.NewTextValue);
        }
        private void TextEntry_Completed(object sender, System.EventArgs e)
        {
            SearchCommand?.Execute(TextEntry.Text);
        }
        private void Clear()
        {
            // Setting the entry raises TextChanged, which hides the clear button and empties Text
            // before the command runs.
            TextEntry.Text = "";
            SearchCommand?.Execute(TextEntry.Text);
        }
        public ICommand SearchCommand
        {
            get
            {
                return (ICommand)GetValue(SearchCommandProperty);
            }
            set
            {
                SetValue(SearchCommandProperty, value);
            }
        }
        public static readonly BindableProperty SearchCommandProperty = BindableProperty.Create("SearchCommand", typeof(ICommand), typeof(DSSearchView), null, BindingMode.TwoWay);


        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
                // The stored value is set first, so the TextChanged that follows writes back an
                // equal value and raises no further change.
                TextEntry.Text = value;
            }
        }
        public static readonly BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(DSSearchView), "", BindingMode.TwoWay,null,TextPropertyChanged);
        /// <summary>
        /// Shows bound values in the entry, around the setter, whose SetValue would remove a
        /// one-way binding.
        /// </summary>
        public static void TextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as DSSearchView).TextEntry.Text = newValue as string;
        }
        public string FontFamily
        {
            get
            {
                return (string)GetValue(FontFamilyProperty);
            }
            set
            {
                SetValue(FontFamilyProperty, value);
                // Values set through the property (markup, bindings) reach here by its change
                // callback.
                TextEntry.FontFamily = value;
            }
        }
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create("FontFamily", typeof(string), typeof(DSSearchView), null, BindingMode.TwoWay, null, (bindable, oldValue, newValue) => (bindable as DSSearchView).FontFamily = newValue as string);

        public double FontSize
        {
            get
            {
                return (double)GetValue(FontSizeProperty);
            }
            set
            {
                SetValue(FontSizeProperty, value);
                TextEntry.FontSize = value;
            }
        }
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create("FontSize", typeof(double), typeof(DSSearchView), 15.0, BindingMode.TwoWay, null, (bindable, oldValue, newValue) => (bindable as DSSearchView).FontSize = (double)newValue);

        /// <summary>
        /// Passes focus to the inner entry, which receives the keyboard input.
        /// </summary>
        public void Focus()
        {
            TextEntry.Focus();
        }
        public void Unfocus()
        {
            TextEntry.Unfocus();
        }

        private void DrawSearchImage()
        {
            // Draws on a transparent 100 by 100 bitmap; the image scales it down to fit its 30
            // wide slot.
            using (SKBitmap bitmap = new SKBitmap(100, 100, false))
            using (SKCanvas canvas = new SKCanvas(bitmap))
            using (SKPaint stroke = new SKPaint { Color = new SKColor(128, 128, 128), StrokeWidth = 7 })
            using (SKPaint fill = new SKPaint { Color = new SKColor(255, 255, 255), StrokeWidth = 7 })
            {
                canvas.Clear();
                // With the paint's default fill style, a gray disk of radius 25 covered by a white
                // disk of radius 18 leaves a 7 pixel ring; the line toward the corner forms the
                // handle.
                canvas.DrawCircle(45, 45, 25, stroke);
                canvas.DrawLine(60, 60, 80, 80, stroke);
                canvas.DrawCircle(45, 45, 18, fill);
                
                // The bytes are copied out so the stream factory can create a fresh stream each
                // time the image loads, even after the bitmap is disposed.
                using SKImage image = SKImage.FromBitmap(bitmap);
                using SKData data = image.Encode();
                byte[] bytes = data.ToArray();

                SearchImage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
            }
        }
        private void DrawClearImage()
        {
            using (SKBitmap bitmap = new SKBitmap(100, 100, false))
            using (SKCanvas canvas = new SKCanvas(bitmap))
            using (SKPaint stroke = new SKPaint { Color = new SKColor(64, 64, 64), StrokeWidth = 7 })
            {
                canvas.Clear();
                // Two crossing diagonals form the clear mark.
                canvas.DrawLine(30, 30, 70, 70, stroke);
                canvas.DrawLine(30, 70, 70, 30, stroke);

                using SKImage image = SKImage.FromBitmap(bitmap);
                using SKData data = image.Encode();
                byte[] bytes = data.ToArray();

                ClearButton.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
            }
        }
    }
}
