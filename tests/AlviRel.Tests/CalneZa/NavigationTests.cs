using System.Collections.Generic;
using System.Threading.Tasks;
using CalneZa.Model;
using CalneZa.View;
using FormsPlatform;
using Xamarin.Forms;
using Xunit;

namespace AlviRel.Tests.CalneZa
{
    public class NavigationTests
    {
        class LoggingViewModel : DSNavigationViewModel
        {
            public string Log = "";
            public override void OnAttach() => Log += "attach ";
            public override void OnAppear() => Log += "appear ";
            public override void OnDisappear() => Log += "disappear ";
            public override void OnDetach() => Log += "detach ";
        }

        [Fact]
        public void Push_ThenBackButton_RaisesEventsAndRunsViewModelLifecycle() => Platform.Run(async () =>
        {
            var container = Ui.NewPage().Container;
            var root = new DSNavigationView { Title = "Root" };
            var model = new LoggingViewModel();
            var next = new DSNavigationView { Title = "Next", BindingContext = model };
            container.Push(root, false);
            var pushed = Ui.NextNavigation(container);
            container.Push(next);

            var e = await pushed;
            Assert.Same(root, e.PreviousView);
            Assert.Same(next, e.CurrentView);
            Assert.True(container.CanGoBack);
            Assert.Same(container.NavigationPage, next.NavigationPage);
            Assert.Equal("Next", container.FindByName<Label>("TitleLabel").Text);

            var popped = Ui.NextNavigation(container);
            Ui.Click(container.FindByName<Button>("BackButton"));
            e = await popped;
            Assert.Same(next, e.PreviousView);
            Assert.Same(root, e.CurrentView);
            Assert.False(container.CanGoBack);
            Assert.False(container.FindByName<Button>("BackButton").IsVisible);
            Assert.Null(next.NavigationContainer);
            Assert.Equal("attach appear disappear detach ", model.Log);
        });

        [Fact]
        public void Pop_OnRoot_DoesNothing() => Platform.Run(() =>
        {
            var container = Ui.NewPage().Container;
            var root = new DSNavigationView();
            container.Push(root, false);
            var events = 0;
            container.NavigationEvent += (sender, e) => events++;

            container.Pop(false);
            container.PopToRoot(false);

            Assert.Same(root, container.CurrentView);
            Assert.False(container.CanGoBack);
            Assert.True(root.IsAppeared);
            Assert.Equal(0, events);
            return Task.CompletedTask;
        });

        [Fact]
        public void PopToRoot_DropsTheViewsAboveRootWithOneEvent() => Platform.Run(() =>
        {
            var container = Ui.NewPage().Container;
            var root = new DSNavigationView();
            var middle = new DSNavigationView();
            var top = new DSNavigationView();
            container.Push(root, false);
            container.Push(middle, false);
            container.Push(top, false);
            var events = new List<DSNavigationContainer.NavigationEventArgs>();
            container.NavigationEvent += (sender, e) => events.Add(e);

            container.PopToRoot(false);

            Assert.Same(root, container.CurrentView);
            Assert.False(container.CanGoBack);
            Assert.Null(middle.NavigationContainer);
            Assert.False(top.IsAppeared);
            var e = Assert.Single(events);
            Assert.Same(top, e.PreviousView);
            Assert.Same(root, e.CurrentView);
            return Task.CompletedTask;
        });

        [Fact]
        public void PushModal_ThenPop_ShowsPreviousModalThenHidesOverlay() => Platform.Run(async () =>
        {
            var page = Ui.NewPage();
            var overlay = Ui.Overlay(page);
            var first = new DSNavigationView();
            var second = new DSNavigationView();
            await page.PushModalView(first);
            await page.PushModalView(second);
            Assert.Same(second, overlay.Content);
            Assert.Same(page, second.NavigationPage);
            Assert.False(first.IsAppeared);

            await page.PopModalView();
            Assert.Same(first, overlay.Content);
            Assert.Equal(1, first.Opacity);
            Assert.True(first.IsAppeared);
            Assert.Null(second.NavigationPage);

            await page.DismissModalView(first);
            Assert.False(page.HasModalView);
            Assert.False(overlay.IsVisible);
            Assert.Null(overlay.Content);
        });

        [Fact]
        public void DismissModal_OfCoveredView_RemovesOnlyIt() => Platform.Run(async () =>
        {
            var page = Ui.NewPage();
            var first = new DSNavigationView();
            var second = new DSNavigationView();
            await page.PushModalView(first, false);
            await page.PushModalView(second, false);

            await page.DismissModalView(first);

            Assert.Same(second, Ui.Overlay(page).Content);
            Assert.Null(first.NavigationPage);
            await page.PopModalView(false);
            Assert.False(page.HasModalView);
        });

        [Theory]
        [InlineData(60.0, 60.0)]
        [InlineData(-1.0, 50.0)]
        [InlineData(null, 0.0)]
        public void HeaderAndFooter_SetTheirRowHeights(double? request, double expected) => Platform.Run(() =>
        {
            var page = Ui.NewPage();
            page.HeaderView = new BoxView { HeightRequest = 70 };
            page.FooterView = new BoxView { HeightRequest = 70 };
            page.HeaderView = request == null ? null : new BoxView { HeightRequest = request.Value };
            page.FooterView = request == null ? null : new BoxView { HeightRequest = request.Value };

            Assert.Equal(expected, page.FindByName<RowDefinition>("HeaderRow").Height.Value);
            Assert.Equal(expected, page.FindByName<RowDefinition>("FooterRow").Height.Value);
            return Task.CompletedTask;
        });
    }
}
