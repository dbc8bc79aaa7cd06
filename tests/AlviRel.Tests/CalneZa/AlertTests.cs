using CalneZa.View;
using FormsPlatform;
using Xamarin.Forms;
using Xunit;

namespace AlviRel.Tests.CalneZa
{
    public class AlertTests
    {
        [Theory]
        [InlineData("OkButton", "OK")]
        [InlineData("CancelButton", "Cancel")]
        public void ShowAlert_ReturnsTitleOfPressedButton(string button, string expected) => Platform.Run(async () =>
        {
            var page = Ui.NewPage();
            var answer = DSAlertView.ShowAlert("Delete", "Really?", "OK", "Cancel");
            var alert = (DSAlertView)Ui.Overlay(page).Content;

            Ui.Click(alert.FindByName<Button>(button));

            Assert.Equal(expected, await answer);
            Assert.False(page.HasModalView);
        });

        [Fact]
        public void ShowAlert_TitleAndMessage_HasOkButton() => Platform.Run(async () =>
        {
            var page = Ui.NewPage();
            var answer = DSAlertView.ShowAlert("Login failed", "Check name and password");
            var alert = (DSAlertView)Ui.Overlay(page).Content;
            Assert.True(alert.FindByName<StackLayout>("DefaultButtonStackLayout").IsVisible);

            Ui.Click(alert.FindByName<Button>("OkButton"));

            Assert.Equal<object>("OK", await answer);
            Assert.False(page.HasModalView);
        });

        [Fact]
        public void ShowAlert_WithOptionItems_ReturnsChosenItem() => Platform.Run(async () =>
        {
            var page = Ui.NewPage();
            var keep = new DSOptionItem { Title = "Keep" };
            var delete = new DSOptionItem { Title = "Delete" };
            var answer = DSAlertView.ShowAlert("File", null, null, keep, delete);
            var alert = (DSAlertView)Ui.Overlay(page).Content;
            Assert.False(alert.FindByName<StackLayout>("DefaultButtonStackLayout").IsVisible);

            Ui.Click(Ui.Find<Button>(alert, b => b.Text == "Delete"));

            Assert.Same(delete, await answer);
            Assert.False(page.HasModalView);
        });

        [Fact]
        public void ShowAlert_TapOutside_DismissesWithoutAnswer() => Platform.Run(async () =>
        {
            var page = Ui.NewPage();
            var answer = DSAlertView.ShowAlert("File", null, null, new DSOptionItem { Title = "Keep" });
            await Ui.Until(() => page.CanGoBack);

            Ui.Tap(Ui.Overlay(page));

            Assert.Null(await answer);
            Assert.False(page.HasModalView);
        });

        [Fact]
        public void ShowLoading_ThenDispose_DismissesIt() => Platform.Run(async () =>
        {
            var page = Ui.NewPage();
            var loading = await DSLoadingView.ShowLoading("Loading");
            Assert.Same(loading, Ui.Overlay(page).Content);
            Assert.False(page.CanGoBack);

            loading.Dispose();

            await Ui.Until(() => !Ui.Overlay(page).IsVisible);
            Assert.False(page.HasModalView);
        });

        [Fact]
        public void ShowProgress_UpdatesThroughHandlerThenDismisses() => Platform.Run(async () =>
        {
            var page = Ui.NewPage();
            var progress = await DSProgressView.ShowProgress("Import", "Song 1");
            Assert.False(progress.FindByName<Button>("CancelButton").IsVisible);

            progress.ProgressHandler.Report(0.4);
            await Ui.Until(() => progress.FindByName<ProgressBar>("ProgressBar").Progress == 0.4);

            await progress.DismissAsync();
            Assert.False(page.HasModalView);
            Assert.False(Ui.Overlay(page).IsVisible);
        });

        [Fact]
        public void ProgressCancelButton_RunsCancelAction() => Platform.Run(async () =>
        {
            Ui.NewPage();
            var progress = await DSProgressView.ShowProgress("Import", null);
            var cancelled = false;
            progress.CancelAction = () => cancelled = true;
            var cancel = progress.FindByName<Button>("CancelButton");
            Assert.True(cancel.IsVisible);

            Ui.Click(cancel);

            Assert.True(cancelled);
        });
    }
}
