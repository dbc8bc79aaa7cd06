using System;
using System.Collections.Generic;
using System.Threading.Tasks;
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
            return Task.CompletedTask;
        });

        [Theory]
        [InlineData(TouchActionType.Released, true, 1)]
        [InlineData(TouchActionType.Cancelled, true, 0)]
        [InlineData(TouchActionType.Released, false, 0)]
        public void ImageButton_ClicksOnReleaseAfterPressWhenEnabled(TouchActionType end, bool enabled, int clicks) => Platform.Run(() =>
        {
            var clicked = 0;
            var parameters = new List<object>();
            var button = new DSImageButton { IsEnabled = enabled, CommandParameter = "p", Command = new Command(parameters.Add) };
            button.Clicked += (sender, e) => clicked++;

            Ui.Touch(button, TouchActionType.Pressed);
            Assert.Equal(enabled ? 0.5 : 1.0, button.Opacity);
            Ui.Touch(button, end);

            Assert.Equal(1.0, button.Opacity);
            Assert.Equal(clicks, clicked);
            Assert.Equal(clicks, parameters.Count);
            return Task.CompletedTask;
        });
    }
}
