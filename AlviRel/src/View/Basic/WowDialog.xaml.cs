/*
 * Shows a modal alert with a title, an optional message, one button per action and an optional
 * cancel button, and lets callers await the choice. The static helpers build the dialog and carry
 * a TaskCompletionSource in AttachedObject. Tapping an action stores the button text in Result,
 * and OnAction dismisses the dialog. Cancel dismisses it without setting Result. When the view
 * detaches, OnDetach raises OnDismissed, which completes the task with Result, so the awaiting
 * caller resumes after the dialog is gone and gets null on cancel.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;

namespace AlviRel.View.Basic
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WowDialog : CalneZa.View.DSNavigationView
    {
        /// <summary>
        /// Backing array kept so the getter returns exactly the array that was assigned, while the
        /// buttons are rebuilt from it.
        /// </summary>
        private string[] _actions;

        /// <summary>
        /// Wraps the multi-action form with a single action and isCancelable fixed to true, and
        /// reports whether that action's button was the one tapped.
        /// </summary>
        public static async Task<bool> ShowActionAlertAsync(string title, string message, string action, string titleFontFamily = null, string messageFontFamily = null, Xamarin.Forms.TextAlignment messageAlignment = Xamarin.Forms.TextAlignment.Center)
        {
           return await ShowActionsAlertAsync(title, message, new string[] { action }, titleFontFamily, messageFontFamily, true, messageAlignment) == action;
        }

        public static async Task<string> ShowActionsAlertAsync(string title, string message, string[] actions, string titleFont = null, string subtitleFont = null, bool isCancelable = true, Xamarin.Forms.TextAlignment textAlignment = Xamarin.Forms.TextAlignment.Center)
        {
            var tcs = new TaskCompletionSource<string>();

            var v = new WowDialog { Title = title, Message = message, Actions = actions, AttachedObject = tcs, TitleFontFamily = titleFont, MessageFontFamily = subtitleFont, MessageAlignment = textAlignment, CancelButtonVisible = isCancelable };

            // Action and cancel handlers only dismiss; the result is delivered from OnDismissed,
            // after the view has detached.
            v.OnAction = async (alert, attachment) =>
            {
                await alert.Dismiss();
            };

            v.OnCancel = async (alert, attachment) =>
            {
                await alert.Dismiss();
            };

            // The attachment is AttachedObject, the task source created above; the as-cast turns
            // any other object into a no-op.
            v.OnDismissed = (alert, attachment) =>
            {
                (attachment as TaskCompletionSource<string>)?.SetResult(alert.Result);
            };

            await CalneZa.View.DSAlertView.DefaultNavigationPage.PushModalView(v, true, false);
            // Disables tap-outside dismissal on the shared default navigation page, so the dialog
            // closes through its buttons; nothing here turns it back on.
            CalneZa.View.DSAlertView.DefaultNavigationPage.DismissModalOnTapOutside = false;

            return await tcs.Task;
        }

        public WowDialog() : base()
        {
            InitializeComponent();
        }

        public override void OnDetach()
        {
            base.OnDetach();
            // Runs after the base detach and passes AttachedObject along, which is how the
            // awaiting task receives Result.
            OnDismissed?.Invoke(this, AttachedObject);
        }

        #region Visual / Logic
        public string Title
        {
            get
            {
                return TitleLabel.Text;
            }
            set
            {
                TitleLabel.Text = value;
                // Only null hides the title; an empty string keeps the label visible.
                TitleLabel.IsVisible = (value != null);
                OnPropertyChanged();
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
                // The separator line under the message is shown or hidden together with the
                // message.
                MessageLabel.IsVisible = MessageLine.IsVisible = (value != null);
                OnPropertyChanged();
            }
        }

        public Xamarin.Forms.TextAlignment MessageAlignment
        {
            get { return MessageLabel.HorizontalTextAlignment; }
            set { MessageLabel.HorizontalTextAlignment = value; }
        }

        public string[] Actions
        {
            get
            {
                return _actions;
            }
            set
            {

                _actions = value;
                // Clearing first makes reassignment replace the old buttons. Each action then adds
                // a button followed by a 1-unit divider, so three actions produce six children;
                // null leaves the area empty.
                ActionButtonsLayout.Children.Clear();
                if (_actions != null)
                {
                    foreach (var action in _actions)
                    {
                        var b = new Xamarin.Forms.Button()
                        {
                            Text = action,
                            TextColor = Xamarin.Forms.Color.FromHex("#00ffc0"),
                            FontFamily = (string)(Xamarin.Forms.OnPlatform<string>)Xamarin.Forms.Application.Current.Resources["BookFont"],
                            FontSize = 20,
                            BackgroundColor = Xamarin.Forms.Color.Transparent,
                            HeightRequest = 30,
                            HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand
                        };

                        // Every button shares one handler, which tells them apart only by their
                        // text.
                        b.Clicked += Handle_Action;

                        ActionButtonsLayout.Children.Add(b);

                        var l = new Xamarin.Forms.BoxView { HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand, HeightRequest = 1, Margin = new Xamarin.Forms.Thickness(20, 0), Opacity = 0.25, BackgroundColor = Xamarin.Forms.Color.White };
                        ActionButtonsLayout.Children.Add(l);
                    }

                }
                OnPropertyChanged();
            }
        }

        public string TitleFontFamily
        {
            get
            {
                return TitleLabel.FontFamily;
            }
            set
            {
                // Null is ignored, so the label keeps its current font.
                if (value != null)
                {
                    TitleLabel.FontFamily = value;
                }
            }
        }

        public string MessageFontFamily
        {
            get
            {
                return MessageLabel.FontFamily;
            }
            set
            {
                if (value != null)
                {
                    MessageLabel.FontFamily = value;
                }
            }
        }

        public bool CancelButtonVisible
        {
            get
            {
                return CancelButton.IsVisible;
            }
            set
            {
                CancelButton.IsVisible = value;
            }
        }
        #endregion

        #region Events
        private void Handle_Cancel(object sender, EventArgs e)
        {
            // Result is not touched here, so after a cancel it stays null unless it was set
            // earlier.
            OnCancel?.Invoke(this, AttachedObject);
        }

        private void Handle_Action(object sender, EventArgs e)
        {
            // Result is set before OnAction runs, so it is in place when the dismissal completes
            // the task; two actions with the same text give the same result.
            Result = (sender as Xamarin.Forms.Button)?.Text;
            OnAction?.Invoke(this, AttachedObject);
        }

        public async Task Dismiss()
        {
            // With no navigation page this finishes without dismissing anything.
            await (NavigationPage?.DismissModalView(this, true) ?? Task.CompletedTask);
        }

        public string Result
        {
            get; set;
        }

        public Action<WowDialog, object> OnAction
        {
            get; set;
        }

        public Action<WowDialog, object> OnCancel
        {
            get; set;
        }

        public Action<WowDialog, object> OnDismissed
        {
            get; set;
        }
        #endregion
    }
}
