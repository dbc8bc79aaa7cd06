using AlviRel.View;
using FormsPlatform;
using Xunit;

namespace AlviRel.Tests.Screens
{
    public class SmokeTests
    {
        [Fact]
        public void FirstStartShowsTheTrialScreen()
        {
            Platform.Run(async () =>
            {
                AppHost.Start();
                await System.Threading.Tasks.Task.Delay(500);
                Assert.IsType<TrialView>(AppHost.Page.Container.CurrentView);
            });
        }
    }
}
