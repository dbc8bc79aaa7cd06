using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalneZa.Model;
using CalneZa.TouchTracking;
using CalneZa.View;
using FormsPlatform;
using Xamarin.Forms;
using Xunit;

namespace AlviRel.Tests.CalneZa
{
    public class ControlTests
    {
        [Fact]
        public void SearchView_TypedTextIsSearchedOnCompleted() => Platform.Run(() =>
        {
            var searched = new List<string>();
            var search = new DSSearchView { SearchCommand = new Command<string>(searched.Add) };
            var entry = Ui.Find<Entry>(search);

            ((IElementController)entry).SetValueFromRenderer(Entry.TextProperty, "abba");
            entry.SendCompleted();

            Assert.Equal("abba", search.Text);
            Assert.True(Ui.Find<DSImageButton>(search).IsVisible);
            Assert.Equal(new[] { "abba" }, searched);
            return Task.CompletedTask;
        });

        class FilterModel : DSNavigationViewModel
        {
            string _filter = "";
            public string Filter { get => _filter; set { _filter = value; OnPropertyChanged(nameof(Filter)); } }
        }

        [Fact]
        public void SearchView_BoundTextAndMarkupFontReachEntryAndModel() => Platform.Run(() =>
        {
            var model = new FilterModel();
            var search = new DSSearchView { BindingContext = model };
            search.SetBinding(DSSearchView.TextProperty, "Filter");
            var oneWay = new DSSearchView { BindingContext = model };
            oneWay.SetBinding(DSSearchView.TextProperty, "Filter", BindingMode.OneWay);
            var entry = Ui.Find<Entry>(search);
            var oneWayEntry = Ui.Find<Entry>(oneWay);
            Assert.Equal(15, entry.FontSize);

            ((IElementController)entry).SetValueFromRenderer(Entry.TextProperty, "abba");
            Assert.Equal("abba", model.Filter);
            Assert.Equal("abba", oneWayEntry.Text);
            ((IElementController)oneWayEntry).SetValueFromRenderer(Entry.TextProperty, "queen");
            Assert.Equal("abba", model.Filter);
            model.Filter = "abc";
            Assert.Equal("abc", entry.Text);
            Assert.Equal("abc", oneWayEntry.Text);

            // As markup and bindings set them: through the bindable property, not the setter.
            search.SetValue(DSSearchView.FontFamilyProperty, "BookFont");
            search.SetValue(DSSearchView.FontSizeProperty, 20.0);
            Assert.Equal("BookFont", entry.FontFamily);
            Assert.Equal(20, entry.FontSize);
            return Task.CompletedTask;
        });

        [Fact]
        public void SearchView_ClearButton_EmptiesTextAndSearchesEmpty() => Platform.Run(() =>
        {
            var searched = new List<string>();
            var search = new DSSearchView { Text = "abba", SearchCommand = new Command<string>(searched.Add) };
            var clear = Ui.Find<DSImageButton>(search);
            Assert.Equal("abba", Ui.Find<Entry>(search).Text);

            Ui.Touch(clear, TouchActionType.Pressed, TouchActionType.Released);

            Assert.Equal("", search.Text);
            Assert.False(clear.IsVisible);
            Assert.Equal(new[] { "" }, searched);
            return Task.CompletedTask;
        });

        [Theory]
        [InlineData(90.0, 0.7)]
        [InlineData(300.0, 1.0)]
        [InlineData(-100.0, 0.0)]
        public void Slider_PanReportsFractionOfWidth(double totalX, double expected) => Platform.Run(() =>
        {
            object reported = null;
            var slider = new DSSlider { Value = 0.25, UserValueChangedCommand = new Command(v => reported = v) };

            Ui.Pan(slider, new Rectangle(0, 0, 200, 40), totalX, 0);

            Assert.Equal(expected, (double)reported, 6);
            Assert.Equal(0.25, slider.Value);
            return Task.CompletedTask;
        });

        [Theory]
        [InlineData(-50.0, 0.5)]
        [InlineData(-400.0, 1.0)]
        [InlineData(400.0, 0.0)]
        public void VerticalSlider_PanReportsFractionFromBottom(double totalY, double expected) => Platform.Run(() =>
        {
            object reported = null;
            var slider = new DSVerticalSlider { Value = 0.25, UserValueChangedCommand = new Command(v => reported = v) };

            Ui.Pan(slider, new Rectangle(0, 0, 40, 200), 0, totalY);

            Assert.Equal(expected, (double)reported, 6);
            // Back on Value 0.25: the knob's centre and the tracks' split both lie 150 from the top.
            Assert.Equal(new Rectangle(10, 140, 20, 20), AbsoluteLayout.GetLayoutBounds(Ui.Find<Frame>(slider)));
            Assert.Equal(new Rectangle(19, 150, 2, 50), AbsoluteLayout.GetLayoutBounds(Ui.Find<BoxView>(slider)));
            return Task.CompletedTask;
        });

        [Fact]
        public void Sliders_CanceledPan_ReportsNothingAndKnobFollowsValueAgain() => Platform.Run(() =>
        {
            object reported = null;
            var slider = new DSSlider { UserValueChangedCommand = new Command(v => reported = v) };
            var vertical = new DSVerticalSlider { UserValueChangedCommand = new Command(v => reported = v) };

            Ui.Pan(slider, new Rectangle(0, 0, 200, 40), 90, 0, cancel: true);
            Ui.Pan(vertical, new Rectangle(0, 0, 40, 200), 0, -50, cancel: true);
            slider.Value = vertical.Value = 0.75;

            Assert.Null(reported);
            Assert.False(slider.IsDragging || vertical.IsDragging);
            Assert.Equal(new Rectangle(140, 10, 20, 20), AbsoluteLayout.GetLayoutBounds(Ui.Find<Frame>(slider)));
            Assert.Equal(new Rectangle(10, 40, 20, 20), AbsoluteLayout.GetLayoutBounds(Ui.Find<Frame>(vertical)));
            return Task.CompletedTask;
        });

        [Fact]
        public void Sliders_ColorsSetAsMarkupDoes_PaintTracksAndKnob() => Platform.Run(() =>
        {
            var slider = new DSSlider();
            slider.SetValue(DSSlider.MinimumTrackColorProperty, Color.Red);
            slider.SetValue(DSSlider.MaximumTrackColorProperty, Color.Green);
            slider.SetValue(DSSlider.ThumbOutlineColorProperty, Color.Blue);
            var vertical = new DSVerticalSlider();
            vertical.SetValue(DSVerticalSlider.MinimumTrackColorProperty, Color.Red);
            vertical.SetValue(DSVerticalSlider.MaximumTrackColorProperty, Color.Green);
            vertical.SetValue(DSVerticalSlider.ThumbOutlineColorProperty, Color.Blue);

            foreach (var view in new Layout<Xamarin.Forms.View>[] { slider, vertical })
            {
                Assert.Equal(new[] { Color.Red, Color.Green }, view.Children.OfType<BoxView>().Select(b => b.BackgroundColor));
                Assert.Equal(Color.Blue, Ui.Find<Frame>(view).BorderColor);
            }
            return Task.CompletedTask;
        });

        [Fact]
        public void VerticalStack_LaysOutStartFillAndEndChildren() => Platform.Run(() =>
        {
            var top = new BoxView { HeightRequest = 40, VerticalOptions = LayoutOptions.Start };
            var fill1 = new BoxView { VerticalOptions = LayoutOptions.Fill };
            var fill2 = new BoxView { VerticalOptions = LayoutOptions.Fill };
            var bottom = new BoxView { HeightRequest = 60, VerticalOptions = LayoutOptions.End };
            var stack = new DSVerticalStack { Padding = new Thickness(10, 0, 0, 0), Spacing = 6, Children = { top, fill1, fill2, bottom } };

            Ui.Lay(stack, new Rectangle(0, 0, 200, 400));

            // Between 46 (top and a gap) and 334 (a gap above the bottom), the two Fill children share
            // 288 less the one gap between them; each is as wide as the stack within its padding.
            Assert.Equal(new Rectangle(10, 0, 190, 40), top.Bounds);
            Assert.Equal(new Rectangle(10, 46, 190, 141), fill1.Bounds);
            Assert.Equal(new Rectangle(10, 193, 190, 141), fill2.Bounds);
            Assert.Equal(new Rectangle(10, 340, 190, 60), bottom.Bounds);
            // Unbounded, as in a horizontal stack, the stack asks for its widest child and padding.
            Assert.Equal(50, stack.Measure(double.PositiveInfinity, double.PositiveInfinity).Request.Width);
            return Task.CompletedTask;
        });

        [Theory]
        [InlineData(new[] { TouchActionType.Released }, true, 1)]
        [InlineData(new[] { TouchActionType.Cancelled }, true, 0)]
        [InlineData(new[] { TouchActionType.Exited, TouchActionType.Released }, true, 0)]
        [InlineData(new[] { TouchActionType.Cancelled, TouchActionType.Released }, true, 0)]
        [InlineData(new[] { TouchActionType.Released }, false, 0)]
        public void ImageButton_ClicksOnReleaseAfterPressWhenEnabled(TouchActionType[] ends, bool enabled, int clicks) => Platform.Run(() =>
        {
            var clicked = 0;
            var parameters = new List<object>();
            var button = new DSImageButton { IsEnabled = enabled, CommandParameter = "p", Command = new Command(parameters.Add) };
            button.Clicked += (sender, e) => clicked++;

            Ui.Touch(button, TouchActionType.Pressed);
            Assert.Equal(enabled ? 0.5 : 1.0, button.Opacity);
            Ui.Touch(button, ends);

            Assert.Equal(1.0, button.Opacity);
            Assert.Equal(clicks, clicked);
            Assert.Equal(clicks, parameters.Count);
            return Task.CompletedTask;
        });
    }
}
