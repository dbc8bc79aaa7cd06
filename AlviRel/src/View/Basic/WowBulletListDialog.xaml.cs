/*
 * Shows a modal dialog with a title, a message and a bulleted list built in code, and lets callers
 * await its dismissal. ShowAsync pushes the dialog onto the default navigation page and waits on a
 * TaskCompletionSource kept in AttachedObject. When the view detaches, OnDetach invokes
 * OnDismissed, which completes that source. The close handler calls Dismiss, which removes the
 * modal through the view's NavigationPage.
 */
using CalneZa.Model;
using CalneZa.View;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View.Basic
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WowBulletListDialog : DSNavigationView
    {
        /// <summary>
        /// The returned task completes only when OnDetach runs, so if the dialog is never detached
        /// the caller waits forever.
        /// </summary>
        public static async Task ShowAsync(string title, string message, string[] bulletPoints)
        {
            var tcs = new TaskCompletionSource<bool>();
            WowBulletListDialog alert = new WowBulletListDialog(title, message, bulletPoints);

            // The source reaches the handler as its attachment argument, so the delegate captures
            // nothing; the as-cast with ?. makes it do nothing if AttachedObject holds anything
            // else.
            alert.AttachedObject = tcs;
            alert.OnDismissed = delegate (WowBulletListDialog alert, object attachment)
            {
                (attachment as TaskCompletionSource<bool>)?.SetResult(true);
            };

            await DSAlertView.DefaultNavigationPage.PushModalView(alert, true, false);

            // Set after the push finishes, so tapping outside the dialog does not dismiss it.
            DSAlertView.DefaultNavigationPage.DismissModalOnTapOutside = false;
            await tcs.Task;
        }

        public WowBulletListDialog(string title, string message, string[] bulletPoints)
        {
            InitializeComponent();

            TitleLabel.Text = title;
            MessageLabel.Text = message;

            // A null array, like an empty one, leaves ItemsLayout with no rows.
            if (bulletPoints!= null)
            {
                foreach (var bullet in bulletPoints)
                {
                    // Each bullet becomes one horizontal row: a marker label fixed at 25 wide,
                    // then a text label that fills the remaining width and shows at most five
                    // lines.
                    var layout = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,  
                        BackgroundColor = Color.Transparent,
                    };

                     var bulletLabel = new Label {
                            WidthRequest= 25,
                            MinimumWidthRequest= 25,
                            HeightRequest= 30,
                            VerticalOptions = LayoutOptions.Start,
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalTextAlignment = TextAlignment.Start,
                            HorizontalTextAlignment = TextAlignment.Center,
                            Text = "•",
                            FontSize = 19,
                            FontFamily = (OnPlatform<string>)Application.Current.Resources["BookFont"],
                            TextColor = Color.White,
                            BackgroundColor = Color.Transparent,
                        };
                    layout.Children.Add(bulletLabel);

                    var label = new Label {
                        VerticalOptions = LayoutOptions.Start,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalTextAlignment = TextAlignment.Start,
                        HorizontalTextAlignment = TextAlignment.Start, 
                        MaxLines = 5,
                        Text = bullet,
                        FontSize = 17,
                        FontFamily = (OnPlatform<string>)Application.Current.Resources["BookFont"],
                        TextColor = Color.White,
                        BackgroundColor = Color.Transparent,
                    };
                    layout.Children.Add(label);

                    ItemsLayout.Children.Add(layout);
                }
            }

        }

        public override void OnDetach()
        {
            base.OnDetach();

            // Passes AttachedObject back so the handler set in ShowAsync can complete its task.
            OnDismissed?.Invoke(this, AttachedObject );
        }

        public Action<WowBulletListDialog, object> OnDismissed { get; set; }


        void Handle_Close(object sender, System.EventArgs e)
        {
            // The handler returns void, so the dismissal task is started without being awaited.
            Dismiss().FireAndForgetAsync();
        }

        public async Task Dismiss()
        {
            // When NavigationPage is null, the null-conditional gives no task and nothing is
            // dismissed.
            var dismissTask = NavigationPage?.DismissModalView(this, true);
            if (dismissTask != null)
                await dismissTask;
        }

    }
}
