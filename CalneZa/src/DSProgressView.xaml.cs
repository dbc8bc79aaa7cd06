/*
 * Modal progress dialog shown on a DSNavigationPage. ShowProgress creates the view, pushes it
 * centred, then turns off tap-outside dismissal so the user can't close it. Progress values reach
 * the bar through ProgressHandler or the Progress setter, which queues each update on the main
 * thread. Assigning CancelAction reveals a cancel button, and Dismiss or DismissAsync pops the
 * view.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalneZa.View
{
	[Preserve(AllMembers = true)]
	public partial class DSProgressView : DSNavigationView
    {
        public static DSNavigationPage DefaultNavigationPage { get; set; }

        public static string DefaultFontFamily { get; set; } = Font.Default.FontFamily;

        Progress<double> _progressHandler;

        /// <summary>
        /// With no page given, it uses DefaultNavigationPage. PushModalView sets the view's
        /// NavigationPage, which Dismiss relies on.
        /// </summary>
        public static async Task<DSProgressView> ShowProgress(string title, string message, DSNavigationPage page = null)
        {
            if (page == null)
            {
                page = DefaultNavigationPage;
            }
            var view = new DSProgressView() { Title = title, Message = message };
            await page?.PushModalView(view, true, false);
            page.DismissModalOnTapOutside = false;
            return view;
        }

        Action _cancelButtonAction;

        public DSProgressView()
		{
			InitializeComponent();
			this.BindingContext = this;
            BackgroundColor = Color.Transparent;

            // Progress<double> reports through the synchronization context captured here, and the
            // setter also marshals to the main thread.
            _progressHandler = new Progress<double>((double value) =>
            {
                Progress = value;
            });
        }

        /// <summary>
        /// This hides DSNavigationView.Title and stores the text in TitleLabel. Base-class code
        /// reading Title, such as the lifecycle logging, gets the base field instead.
        /// </summary>
        public string Title
        {
            get
            {
                return TitleLabel.Text;
            }
            set
            {
                TitleLabel.Text = value;
                OnPropertyChanged("Title");
            }
        }

        public string Message
        {
            get
            {
                return MessageLabel.Text;
            }
            set
            {
                MessageLabel.Text = value;
                OnPropertyChanged("Message");
            }
        }

        public double Progress
		{
			get
            {
                // Reads the bar directly, so a value just set may not show until the queued
                // main-thread update runs.
                return ProgressBar.Progress;
            }
            set
            {Device.BeginInvokeOnMainThread(() => {
                    ProgressBar.Progress = value;
                    OnPropertyChanged("Progress");
                });
            }
		}

        public IProgress<double> ProgressHandler
        {
            get
            {
                return _progressHandler;
            }
        }

        public string CancelButtonTitle
        {
            get
            {
                return CancelButton.Text;
            }
            set
            {
                CancelButton.Text = value;
            }
        }

        /// <summary>
        /// This is set-only, and any assignment, including null, makes the cancel button visible.
        /// </summary>
        public Action CancelAction
        {
            set
            {
                CancelButton.IsVisible = true;
                _cancelButtonAction = value;
            }
        }

        void Cancel_Clicked(object sender, EventArgs e)
        {
            _cancelButtonAction?.Invoke();
        }

        public void Dismiss(bool animated = true)
        {
            // Fire-and-forget pop; use DismissAsync to wait for the fade. It does nothing once a
            // pop has cleared NavigationPage.
            NavigationPage?.PopModalView(animated);
        }

        public async Task DismissAsync(bool animated = true)
        {
            var navigationPage = NavigationPage;
            if (navigationPage != null)
            {
                await navigationPage.PopModalView(animated);
            }
        }
    }
}
