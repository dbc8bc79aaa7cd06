/*
 * A modal progress view for an import. Show creates it, pushes it modally onto the given page or
 * the default page, and turns off tap-outside dismissal. Background work reports fractions through
 * ProgressHandler, which feeds Progress. Values at or below 0.0001 show a pulsing preparing state,
 * and larger values show the downloading label while the bar and percentage track the value.
 * Setting CancelAction reveals a cancel button that runs it. Dismiss or DismissAsync stops the
 * pulse and removes the modal.
 */
using System;
using System.Threading.Tasks;
using CalneZa.Model;
using CalneZa.View;
using Xamarin.Forms;

namespace AlviRel.View.Basic
{
    public partial class WowShopImportView : DSNavigationView
    {
        /// <summary>
        /// Non-null only while the pulse is committed, so enabling twice never commits a second
        /// copy and stopping twice never aborts twice.
        /// </summary>
        Animation _pulsingAnimation = null;
        IProgress<double> _progressHandler;
        Action _cancelButtonAction;

        public static async Task<WowShopImportView> Show(string title, DSNavigationPage page = null)
        {
            if (page == null)
                page = DSProgressView.DefaultNavigationPage;

            var downloadView = new WowShopImportView
            {
                Title = title
            };
            // If neither the given page nor the default page exists, the view is returned without
            // ever being shown.
            await (page?.PushModalView(downloadView, true, false) ?? Task.CompletedTask);
            page?.DismissModalOnTapOutside = false;

            return downloadView;
        }

        public WowShopImportView()
        {
            InitializeComponent();
            BindingContext = this;
            BackgroundColor = Color.Transparent;

            // Starts pulsing at once because the bar begins at zero, which is the indeterminate
            // state.
            EnablePulsingAnimation();

            // Progress<double> posts each report to the synchronization context captured here, and
            // the setter then also dispatches to the main thread.
            _progressHandler = new Progress<double>(value =>
            {
                Progress = value;
            });
        }

        public string Title
        {
            get => TitleLabel.Text;
            set
            {
                TitleLabel.Text = value;
                OnPropertyChanged();
            }
        }

        public string Subtitle
        {
            get => SubtitleLabel.Text;
            set
            {
                SubtitleLabel.Text = value;
                OnPropertyChanged();
            }
        }

        public string CurrentProductTitle
        {
            get => ProductLabel.Text;
            set
            {
                ProductLabel.Text = value;
                OnPropertyChanged();
            }
        }

        void EnablePulsingAnimation()
        {
            if (this._pulsingAnimation == null)
            {
                // v runs from 0 to π, so sin v goes 0→1→0 and opacity goes 0.5→1→0.5 in each
                // cycle.
                var animation = new Animation(v => PreparingLabel.Opacity = 0.5 + Math.Sin(v) * 0.5, 0, Math.PI, Easing.Linear);
                this._pulsingAnimation = animation;
                // Ticks every 16 ms over a 1000 ms cycle and repeats until aborted by this same
                // name.
                animation.Commit(this, "PulsingAnimation", 16, 1000, repeat: () => true);
            }
        }

        void StopPulsingAnimation()
        {
            if (this._pulsingAnimation != null)
            {
                this.AbortAnimation("PulsingAnimation");
                this._pulsingAnimation = null;
            }
        }

        public double Progress
        {
            get
            {
                return ProgressBar.Progress;
            }
            set
            {
                // The setter returns before the UI updates, so the getter can briefly read the
                // previous value.
                Device.BeginInvokeOnMainThread(() => {
                    ProgressBar.Progress = value;

                    // The cast truncates, so 0.456 displays as "45%".
                    var percentage = (int)(value * 100);
                    PercentageLabel.Text = $"{percentage}%";

                    // Indeterminate progress
                    if (value <= 0.0001)
                    {
                        PreparingLayout.IsVisible = true;
                        PreparingLabel.IsVisible = true;
                        DownloadingLabel.IsVisible = false;

                        EnablePulsingAnimation();
                    }
                    else
                    {
                        PreparingLayout.IsVisible = false;
                        PreparingLabel.IsVisible = false;
                        DownloadingLabel.IsVisible = true;

                        StopPulsingAnimation();
                    }

                    OnPropertyChanged();
                });
            }
        }

        public IProgress<double> ProgressHandler => _progressHandler;

        public Action CancelAction
        {
            set
            {
                // Passing null hides the button; there is no getter.
                CancelButton.IsVisible = value != null;
                _cancelButtonAction = value;
            }
        }

        void Cancel_Clicked(object sender, EventArgs e)
        {
            _cancelButtonAction?.Invoke();
        }

        public void Dismiss()
        {
            StopPulsingAnimation();

            // The pop is not awaited; callers that need completion use DismissAsync.
            NavigationPage?.DismissModalView(this, true).FireAndForgetAsync();
        }

        public Task DismissAsync()
        {
            // The returned task finishes only after the modal has been dismissed on the main
            // thread.
            return Xamarin.Forms.Device.InvokeOnMainThreadAsync(async () =>
            {
                StopPulsingAnimation();

                await (NavigationPage?.DismissModalView(this, true) ?? Task.CompletedTask);
            });
        }
    }
}
