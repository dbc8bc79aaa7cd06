/*
 * Shows a modal dialog with a message and a list of short facts, where each entry becomes a grid
 * row holding an image, an "=" sign and a stack of text lines. ShowAsync builds the view, pushes
 * it modally and then waits on a TaskCompletionSource stored in AttachedObject. When the view is
 * detached, OnDetach passes that source to OnDismissed, which completes it, so ShowAsync returns
 * only after the view leaves the screen. The close handler starts Dismiss without awaiting it, and
 * Dismiss asks the hosting navigation page to remove the view.
 */
using CalneZa.Model;
using CalneZa.View;
using System;
using System.Threading.Tasks;
using AlviRel.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View.Basic
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShortFactsView : DSNavigationView
    {
        public static async Task ShowAsync(string message, ShortFactsEntry[] entries)
        {
            // The bool result carries no meaning; only the task's completion matters, since it
            // signals that the dialog was dismissed.
            var tcs = new TaskCompletionSource<bool>();

            var alert = new ShortFactsView(message, entries)
            {
                AttachedObject = tcs,
                OnDismissed = (alert, attachment) =>
                {
                    (attachment as TaskCompletionSource<bool>)?.SetResult(true);
                }
            };

            // The push is awaited before the setting on the next line is changed, so that setting
            // is applied while this view is the current modal.
            await DSAlertView.DefaultNavigationPage.PushModalView(alert);
            // With this off, tapping outside the dialog does not dismiss it, so the close handler
            // is the shown way out.
            DSAlertView.DefaultNavigationPage.DismissModalOnTapOutside = false;

            // Completes when OnDismissed runs from OnDetach; if the view is never detached, this
            // await never finishes.
            await tcs.Task;
        }
        public ShortFactsView(string message, ShortFactsEntry[] entries)
        {
            InitializeComponent();

            MessageLabel.Text = message;


            // A null array yields a dialog that shows only the message.
            if (entries != null)
            {
                foreach (ShortFactsEntry factsEntry in entries)
                {
                    // The fixed widths of 40 and 30 match the image and "=" label requests below,
                    // and the star column gives the text stack the rest of the row.
                    Grid gridLine = new Grid
                    {
                        BackgroundColor = Color.Transparent,
                        ColumnSpacing = 0,
                        ColumnDefinitions =
                        {
                            new ColumnDefinition{ Width = new GridLength(40, GridUnitType.Absolute)},
                            new ColumnDefinition{ Width = new GridLength(30, GridUnitType.Absolute)},
                            new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star)}
                        }
                    };
                    Image image = new Image
                    {
                        WidthRequest = 40,
                        HeightRequest = 30,
                        VerticalOptions = LayoutOptions.Start,
                        Source = factsEntry.Image,
                        BackgroundColor = Color.Transparent
                    };
                    gridLine.Children.Add(image, 0, 0);

                    Label label = new Label
                    {
                        WidthRequest = 30,
                        HeightRequest = 30,
                        VerticalOptions = LayoutOptions.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Center,
                        Text = "=",
                        FontSize = 20,
                        FontFamily = (OnPlatform<string>)Application.Current.Resources["BookFont"],
                        TextColor = Color.White,
                        BackgroundColor = Color.Transparent,
                    };
                    gridLine.Children.Add(label, 1, 0);

                    {
                        StackLayout stackLayout = new StackLayout
                        {
                            Orientation = StackOrientation.Vertical,
                            BackgroundColor = Color.Transparent,
                            Spacing = 0,
                        };
                        // Each string becomes its own label with a 6-unit top margin, so an entry
                        // with three strings shows three stacked lines beside one image.
                        foreach (string entry in factsEntry.Entries)
                        {
                            stackLayout.Children.Add
                            (
                                new Label
                                {
                                    VerticalTextAlignment = TextAlignment.Center,
                                    HorizontalTextAlignment = TextAlignment.Start,
                                    TextColor = Color.White,
                                    BackgroundColor = Color.Transparent,
                                    Text = entry,
                                    FontSize = 17,
                                    FontFamily = (OnPlatform<string>)Application.Current.Resources["BookFont"],
                                    Margin = new Thickness(0, 6, 0, 0),
                                }
                            );
                        }
                        gridLine.Children.Add(stackLayout, 2, 0);
                    }

                    ItemsLayout.Children.Add(gridLine);
                }
            }
        }

        public override void OnDetach()
        {
            base.OnDetach();

            // Runs after the base detach and hands over AttachedObject, so the callback receives
            // the completion source that ShowAsync set.
            OnDismissed?.Invoke(this, AttachedObject);
        }

        void Handle_Close(object sender, EventArgs e)
        {
            // The event handler returns void, so the Dismiss task is passed on to be run without
            // being awaited here.
            TaskUtilities.FireAndForgetAsync(Dismiss());
        }

        public Action<ShortFactsView, object> OnDismissed { get; set; }

        public async Task Dismiss()
        {
            // If NavigationPage is null, an already completed task is awaited and nothing is
            // dismissed.
            await (NavigationPage?.DismissModalView(this, animated: true) ?? Task.CompletedTask);
        }
    }
}
