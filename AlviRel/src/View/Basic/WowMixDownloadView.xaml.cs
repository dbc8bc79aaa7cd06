using CalneZa.View;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CalneZa.Model;

namespace AlviRel.View.Basic
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WowMixDownloadView : DSNavigationView
    {
        /// <summary>
        /// Workaround to raise <see cref="ProgressBar"/> value changes on UI thread
        /// </summary>
        private Progress<double> _progressHandler;

        /// <summary>
        /// Backing field for <see cref="CancelAction"/>
        /// </summary>
        private Action _cancelButtonAction;

        /// <summary>
        /// Shows this progress indicator
        /// </summary>
        /// <param name="title">Title of this progress indicator</param>
        /// <param name="page"><see cref="DSNavigationPage"/> to push this instance to</param>
        /// <returns><see cref="WowMixDownloadView"/> instance</returns>
        public static WowMixDownloadView Show(string title, DSNavigationPage page = null)
        {
            page = page ?? DSProgressView.DefaultNavigationPage;

            var progressView = new WowMixDownloadView { Title = title };
            page?.PushModalView(progressView);
            page.DismissModalOnTapOutside = false;
            return progressView;
        }

        /// <summary>
        /// Creates a new instance of <see cref="WowMixDownloadView"/>
        /// </summary>
        public WowMixDownloadView()
        {
            InitializeComponent();

            BindingContext = this;

            // This control should draw ontop of existing controls, so it shouldn't have a BackgroundColor of its own
            BackgroundColor = Color.Transparent;

            _progressHandler = new Progress<double>(value => Progress = value);
        }

        /// <summary>
        /// Title of this progress indicator
        /// </summary>
        public string Title
        {
            get => TitleLabel.Text;
            set
            {
                TitleLabel.Text = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// Progress of this progress indicator
        /// </summary>
        public double Progress
        {
            get => ProgressBar.Progress;
            set
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    ProgressBar.Progress = value;
                    int percent = ((int)(value * 100));
                    PercentageLabel.Text = percent.ToString() + "%";
                    OnPropertyChanged(nameof(Progress));
                });
            }
        }

        /// <summary>
        /// Progress handler to use with progress reporting
        /// </summary>
        public IProgress<double> ProgressHandler
        {
            get => _progressHandler;
        }

        /// <summary>
        /// Action to invoke for the cancel button
        /// </summary>
        public Action CancelAction
        {
            set
            {
                CancelButton.IsVisible = true;
                _cancelButtonAction = value;
            }
        }

        /// <summary>
        /// Executes the <see cref="_cancelButtonAction"/>
        /// </summary>
        /// <param name="sender">An instance of <see cref="Button"/>, which cause this event</param>
        /// <param name="e">Arguments of this event</param>
        private void Cancel_Clicked(object sender, EventArgs e)
        {
            _cancelButtonAction?.Invoke();
        }

        /// <summary>
        /// Dismisses this progress indicator
        /// </summary>
        public void Dismiss()
        {
            NavigationPage?.DismissModalView(this).FireAndForgetAsync();
        }

        /// <summary>
        /// Dismisses this progress indicator asyncronously
        /// </summary>
        /// <returns>Task</returns>
        public async Task DismissAsync()
        {
            var page = NavigationPage;
            if (page != null)
                await page.DismissModalView(this);
        }
    }
}
