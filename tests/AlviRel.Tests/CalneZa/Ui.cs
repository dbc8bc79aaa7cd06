// Shared steps for the CalneZa tests: an app page as the library's users set it up, finding views
// in the tree, and the touches a platform would send.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalneZa.TouchTracking;
using CalneZa.View;
using Xamarin.Forms;

namespace AlviRel.Tests.CalneZa
{
    static class Ui
    {
        public static DSNavigationPage NewPage()
        {
            var page = new DSNavigationPage();
            new Application { MainPage = page };
            DSAlertView.DefaultNavigationPage = DSLoadingView.DefaultNavigationPage = DSProgressView.DefaultNavigationPage = page;
            return page;
        }

        public static ContentView Overlay(DSNavigationPage page) => page.FindByName<ContentView>("ModalContentView");

        public static IEnumerable<Element> Descendants(Element root) =>
            root.LogicalChildren.SelectMany(child => Descendants(child).Prepend(child));

        public static T Find<T>(Element root, Func<T, bool> match = null) where T : Element =>
            Descendants(root).OfType<T>().First(e => match == null || match(e));

        public static void Click(Button button) => ((IButtonController)button).SendClicked();

        public static void Tap(Xamarin.Forms.View view) =>
            view.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(view);

        public static void Touch(VisualElement element, params TouchActionType[] types)
        {
            var effect = element.Effects.OfType<TouchEffect>().Single();
            foreach (var type in types)
                effect.OnTouchAction(element, new TouchActionEventArgs(type, new Point(5, 5)));
        }

        // Lays the view out as the platform would: a renderer enables each element it draws; only then
        // does Xamarin.Forms lay children out.
        public static void Lay(Layout layout, Rectangle bounds)
        {
            foreach (var element in Descendants(layout).OfType<VisualElement>().Prepend(layout))
                element.IsPlatformEnabled = true;
            layout.Layout(bounds);
        }

        // Lays the view out, then sends one drag of the given totals, which the platform completes or
        // (e.g. when a scrolling parent takes the touch over) cancels.
        public static void Pan(Layout layout, Rectangle bounds, double totalX, double totalY, bool cancel = false)
        {
            Lay(layout, bounds);
            var pan = (IPanGestureController)layout.GestureRecognizers.OfType<PanGestureRecognizer>().Single();
            const int id = 1;
            pan.SendPanStarted(layout, id);
            pan.SendPan(layout, totalX, totalY, id);
            if (cancel)
                pan.SendPanCanceled(layout, id);
            else
                pan.SendPanCompleted(layout, id);
        }

        public static Task<DSNavigationContainer.NavigationEventArgs> NextNavigation(DSNavigationContainer container)
        {
            var next = new TaskCompletionSource<DSNavigationContainer.NavigationEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<DSNavigationContainer.NavigationEventArgs> handler = null;
            handler = (sender, e) => { container.NavigationEvent -= handler; next.TrySetResult(e); };
            container.NavigationEvent += handler;
            return next.Task;
        }

        public static async Task Until(Func<bool> condition)
        {
            for (var i = 0; !condition(); i++)
            {
                if (i > 300)
                    throw new TimeoutException("condition not met within 3 s");
                await Task.Delay(10);
            }
        }
    }
}
