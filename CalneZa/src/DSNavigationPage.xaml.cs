/*
 * Hosts a page framed by an optional header and footer, with a stack of modal views layered over
 * it. PushModalView and PopModalView each hold ModalUiSemaphore (count 1) for the whole
 * transition, so only one modal change runs at a time. The last element of ModalStack is the view
 * on screen, and FadeModal swaps it in or out of ModalContentView. DSNavigationView lifecycle
 * calls follow a fixed order: OnAttach on push, OnDisappear/OnAppear after each fade, and OnDetach
 * when a view leaves the stack. A tap on the modal background pops the top view when
 * DismissModalOnTapOutside is set and no transition holds the semaphore.
 */
using System;
using CalneZa.Model;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CalneZa.View;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using iOS = Xamarin.Forms.PlatformConfiguration.iOS;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CalneZa.View
{
    using View = Xamarin.Forms.View;

    [Preserve(AllMembers = true)]
    public partial class DSNavigationPage : ContentPage
    {

        public DSNavigationPage()
        {
            InitializeComponent();
            // The container gets this page and the same semaphore instance, so anything waiting on
            // it there contends with the modal push/pop here.
            NavigationContainer.NavigationPage = this;
            NavigationContainer.UiSemaphore = ModalUiSemaphore;
        }

        /// <summary>
        /// Initial count 1 makes it a mutex; CurrentCount == 1 means no modal transition is in
        /// progress.
        /// </summary>
        SemaphoreSlim ModalUiSemaphore { get; set; } = new SemaphoreSlim(1);

        protected override void OnAppearing()
        {
            base.OnAppearing();
            UpdateSafeInsets();
            this.BackgroundColor = Container.BarBackgroundColor;
        }

        /// <summary>
        /// Uses the iOS safe-area insets as grid padding, but zeroes the bottom inset when there is
        /// no real footer. For example, insets (0,44,0,34) with no footer become padding
        /// (0,44,0,0).
        /// </summary>
        public void UpdateSafeInsets()
        {
            var insets = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<iOS>());
            if (FooterView == null || FooterView.HeightRequest < 1)
            {
                insets.Bottom = 0;
            }
            NavigationStackGrid.Padding = insets;
        }

        /// <summary>
        /// The row height follows the view's HeightRequest, which defaults to -1 in Xamarin.Forms
        /// when unset; that case falls back to 50 and logs. Setting null collapses the row to 0.
        /// </summary>
        public View HeaderView
        {
            get
            {
                return HeaderContentView.Content;
            }
            set
            {
                HeaderContentView.Content = value;
                if (value != null)
                {
                    if (value.HeightRequest >= 0)
                    {
                        HeaderRow.Height = value.HeightRequest;
                    }
                    else
                    {
                        HeaderRow.Height = 50;
                        Console.WriteLine(this + "HeightRequest expected for header view: " + value);
                    }
                }
                else
                {
                    HeaderRow.Height = 0;
                }
            }
        }

        public View FooterView
        {
            get
            {
                return FooterContentView.Content;
            }
            set
            {
                FooterContentView.Content = value;
                if (value != null)
                {
                    if (value.HeightRequest >= 0)
                    {
                        FooterRow.Height = value.HeightRequest;
                    }
                    else
                    {
                        FooterRow.Height = 50;
                        Console.WriteLine(this + "HeightRequest expected for footer view: " + value);
                    }
                }
                else
                {
                    FooterRow.Height = 0;
                }
                // The bottom safe inset depends on whether a footer with height of at least 1
                // exists, so the padding is recomputed after every footer change.
                UpdateSafeInsets();
            }
        }

        public DSNavigationContainer Container
        {
            get
            {
                return NavigationContainer;
            }
        }

        #region Modal Views

        List<View> _modalStack = new List<View>();
        List<View> ModalStack => _modalStack;
        /// <summary>
        /// Returns null when the stack is empty, which FadeModal treats as "no view shown".
        /// </summary>
        View CurrentModalView => (ModalStack.Count > 0) ? ModalStack[ModalStack.Count - 1] : null;

        public bool HasModalView => ModalStack.Count > 0;

        /// <summary>
        /// Uses the same three conditions as Handle_ModalBackgroundTapped, so it is true exactly
        /// when a background tap would pop.
        /// </summary>
        public bool CanGoBack => DismissModalOnTapOutside && CurrentModalView != null && ModalUiSemaphore.CurrentCount == 1;

        /// <summary>
        /// Exceptions inside are logged and swallowed, so the returned task completes normally. The
        /// finally block always releases the semaphore.
        /// </summary>
        public async Task PushModalView(View view, bool animated = true, bool resizeToFit = false)
        {
            await ModalUiSemaphore.WaitAsync();
            try
            {
                var currentView = this.CurrentModalView;

                // Pushing a view that is already on the stack moves it to the top instead of
                // adding a duplicate entry.
                if (ModalStack.Contains(view))
                {
                    ModalStack.Remove(view);
                }
                ModalStack.Add(view);

                if (view is DSNavigationView dsView)
                {
                    dsView.NavigationPage = this;
                    // The view is attached before any fade, so OnAttach runs while the view is not
                    // yet shown.
                    dsView.OnAttach();
                }

                if (resizeToFit)
                {
                    view.VerticalOptions = LayoutOptions.FillAndExpand;
                    view.HorizontalOptions = LayoutOptions.FillAndExpand;
                }
                else
                {
                    view.VerticalOptions = LayoutOptions.Center;
                    view.HorizontalOptions = LayoutOptions.Center;
                    // A centred view gets 50 units of top and bottom margin; resizeToFit instead
                    // fills the overlay.
                    view.Margin = new Thickness(0, 50);
                }

                if (currentView != null)
                {
                    view.Opacity = 0;
                }
                await FadeModal(currentView, view, animated);

                (currentView as DSNavigationView)?.OnDisappear();
                (view as DSNavigationView)?.OnAppear();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            finally
            {
                ModalUiSemaphore.Release();
            }
        }

        /// <summary>
        /// With an empty stack it returns early, and the finally block still releases the
        /// semaphore. The new top is the second-last element, or null when one view remains, which
        /// makes FadeModal hide the overlay.
        /// </summary>
        public async Task PopModalView(bool animated = true)
        {
            await ModalUiSemaphore.WaitAsync();
            try
            {
                if (ModalStack.Count == 0) return;

                var currentView = CurrentModalView;
                var nextView = (ModalStack.Count > 1) ? ModalStack[ModalStack.Count - 2] : null;

                if (ModalStack.Contains(currentView))
                {
                    ModalStack.Remove(currentView);
                }
                if (nextView != null)
                {
                    nextView.Opacity = 0;
                }
                await FadeModal(currentView, nextView, animated);

                // The outgoing view is notified in the order OnDisappear, then OnDetach, and only
                // then is its page reference cleared.
                if (currentView is DSNavigationView currentNavigationView)
                {
                    currentNavigationView.OnDisappear();
                    currentNavigationView.OnDetach();
                    currentNavigationView.NavigationPage = null;
                }
                if (nextView is DSNavigationView nextNavigationView)
                {
                    // The revealed view was never detached, so it only gets its page reassigned
                    // and OnAppear, not OnAttach.
                    nextNavigationView.NavigationPage = this;
                    nextNavigationView.OnAppear();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            finally
            {
                ModalUiSemaphore.Release();
            }
        }

        /// <summary>
        /// Uses no semaphore of its own. The top view goes through PopModalView. A deeper view is
        /// detached and removed silently, with no fade and no OnDisappear. A view not found gives
        /// index -1. On an empty stack, Count - 1 is also -1, so the first branch runs, and
        /// PopModalView returns early.
        /// </summary>
        public async Task DismissModalView(View view, bool animated = true)
        {
            var index = ModalStack.IndexOf(view);
            if (index == ModalStack.Count - 1)
            {
                await PopModalView(animated);
            }
            else if (index >= 0)
            {
                if (view is DSNavigationView dsView)
                {
                    dsView.OnDetach();
                    dsView.NavigationPage = null;
                }
                ModalStack.Remove(view);
            }
        }

        /// <summary>
        /// There are three cases: from null shows the overlay with to, to null hides the overlay,
        /// and otherwise one view replaces another. The last case dereferences both views.
        /// </summary>
        public async Task FadeModal(View from, View to, bool animated)
        {
            // Show
            if (from == null && to != null)
            {
                // The overlay starts fully transparent and fades to opaque over 150 ms, while the
                // view inside is already at opacity 1.
                ModalContentView.Opacity = 0;
                ModalContentView.IsVisible = true;
                to.Opacity = 1;
                ModalContentView.Content = to;
                if (animated)
                {
                    await ModalContentView.FadeTo(1, 150);
                }
                else
                {
                    ModalContentView.Opacity = 1;
                }
                // A recognizer is added only when none exists, so repeated shows don't stack tap
                // handlers. The handler itself re-checks DismissModalOnTapOutside.
                if (ModalContentView.GestureRecognizers.Count == 0)
                {
                    var tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += (sender, e) => Handle_ModalBackgroundTapped();
                    ModalContentView.GestureRecognizers.Add(tapGestureRecognizer);
                }
            }
            // Dismiss
            else if (from != null && to == null)
            {
                if (animated)
                {
                    await ModalContentView.FadeTo(0, 150);
                }
                else
                {
                    ModalContentView.Opacity = 0;
                }
                ModalContentView.Content = null;
                ModalContentView.IsVisible = false;
                // Clearing the recognizers here lets the next show add one fresh recognizer.
                ModalContentView.GestureRecognizers.Clear();
            }
            else
            {
                ModalContentView.IsVisible = true;
                if (animated)
                {
                    // The animated swap runs sequentially: the old view fades out over 150 ms, the
                    // content is replaced, and the new view fades in over 150 ms, about 300 ms in
                    // total.
                    from.Opacity = 1;
                    to.Opacity = 0;
                    await from.FadeTo(0, 150);
                    ModalContentView.Content = to;
                    await to.FadeTo(1, 150);
                }
                else
                {
                    from.Opacity = 0;
                    to.Opacity = 1;
                    ModalContentView.Content = to;
                }
            }
        }

        bool _dismissModalOnTapOutside;
        /// <summary>
        /// Enabling adds a tap recognizer when content is shown and none exists yet. Disabling, or
        /// having no content, clears all recognizers, including one that FadeModal added. For
        /// example, DSProgressView.ShowProgress sets this to false right after pushing.
        /// </summary>
        public bool DismissModalOnTapOutside
        {
            get
            {
                return _dismissModalOnTapOutside;
            }
            set
            {
                _dismissModalOnTapOutside = value;
                if (value && ModalContentView.Content != null && ModalContentView.GestureRecognizers.Count == 0)
                {
                    var tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += (sender, e) => Handle_ModalBackgroundTapped();
                    ModalContentView.GestureRecognizers.Add(tapGestureRecognizer);
                }
                else if(!value || ModalContentView.Content == null)
                {
                    ModalContentView.GestureRecognizers.Clear();
                }
            }
        }

        /// <summary>
        /// This is async void because it is an event handler. The CurrentCount check drops taps
        /// that arrive while a push or pop holds the semaphore.
        /// </summary>
        async void Handle_ModalBackgroundTapped()
        {
            if (DismissModalOnTapOutside && CurrentModalView != null && ModalUiSemaphore.CurrentCount == 1)
            {
                // Pop
                await PopModalView();
            }
        }

        #endregion
    }
}
