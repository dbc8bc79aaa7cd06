/*
 * A modal prompt with a text entry, one button per action string and an optional cancel button.
 * ShowPromptAsync builds it, stores a TaskCompletionSource in AttachedObject, pushes it as a modal
 * view and awaits that task. Tapping an action records the entry text and the button text in
 * Result, and both action and cancel handlers dismiss the view. The task completes only when
 * OnDetach raises OnDismissed, so the caller resumes after the view has left the screen.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using CalneZa.View;
using AlviRel.ViewModel;

namespace AlviRel.View.Basic
{
    public partial class WowPrompt : DSNavigationView
    {
        /// <summary>
        /// Backing store for Actions; the action buttons are rebuilt from it each time it is set.
        /// </summary>
        string[] _actions;

        public static async Task<WowPromptResult> ShowPromptAsync(string title, string message, string defaultText, string[] actions, string titleFontFamily = null, string messageFontFamily = null, bool cancelButtonVisible = true, Xamarin.Forms.Keyboard keyboard = null)
        {
            var tcs = new TaskCompletionSource<WowPromptResult>();
            // AttachedObject carries the completion source to every handler. Setting Actions here
            // creates the buttons before the view is shown.
            var alert = new WowPrompt(keyboard) { Title = title, Message = message, Text = defaultText, Actions = actions, AttachedObject = tcs, TitleFontFamily = titleFontFamily, MessageFontFamily = messageFontFamily, CancelButtonVisible = cancelButtonVisible };
            alert.OnAction = async (a, o) =>
            {
                await a.Dismiss();
            };
            alert.OnCancel = async (a, o) =>
            {
                await a.Dismiss();
            };
            // The cast with ?. skips completion when AttachedObject holds anything other than this
            // completion source. A cancel never sets Result, so the caller gets whatever Result
            // already held.
            alert.OnDismissed = (a, o) => (o as TaskCompletionSource<WowPromptResult>)?.SetResult(a.Result);
            await CalneZa.View.DSAlertView.DefaultNavigationPage.PushModalView(alert, true, false);

            // Runs after the push and turns off closing the modal by tapping outside it.
            CalneZa.View.DSAlertView.DefaultNavigationPage.DismissModalOnTapOutside = false;

            return await tcs.Task;
        }

        public WowPrompt(Xamarin.Forms.Keyboard keyboard = null)
        {
            InitializeComponent();
            // A null keyboard falls back to the default keyboard.
            TextEntry.Keyboard = keyboard ?? Xamarin.Forms.Keyboard.Default;
            // Sets a white cursor through an iOS-specific entry setting.
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Entry.SetCursorColor(TextEntry.On<Xamarin.Forms.PlatformConfiguration.iOS>(), Color.White);
        }

        public override void OnAppear()
        {
            base.OnAppear();

            // Focuses the entry each time the view appears.
            TextEntry.Focus();
        }

        public override void OnDetach()
        {
            base.OnDetach();

            // Dismissal reaches the caller only through this call, after the base detach logic.
            OnDismissed?.Invoke(this, AttachedObject);
        }

        public string Title
        {
            get { return TitleLabel.Text; }
            set
            {
                TitleLabel.Text = value;
                // The label is hidden only for null. An empty string keeps it visible.
                TitleLabel.IsVisible = value != null;
                OnPropertyChanged();
            }
        }

        public string Message
        {
            get { return MessageLabel.Text; }
            set
            {
                MessageLabel.Text = value;
                MessageLabel.IsVisible = value != null;
                OnPropertyChanged();
            }
        }

        public string Text
        {
            get { return TextEntry.Text; }
            set
            {
                TextEntry.Text = value;
                OnPropertyChanged();
            }
        }

        public string[] Actions
        {
            get { return this._actions; }
            set
            {
                this._actions = value;
                // Old buttons and separators are removed first, so a null array leaves the layout
                // empty.
                ActionButtonsLayout.Children.Clear();

                if (this._actions != null)
                {
                    foreach (string action in this._actions)
                    {
                        // Each action adds a button followed by a separator line. Two actions give
                        // four children: button, line, button, line.
                        Button button = new Button()
                        {
                            Text = action,
                            TextColor = Color.FromHex("#00ffc0"),
                            FontFamily = (string)(OnPlatform<string>)Application.Current.Resources["BookFont"],
                            FontSize = 20,
                            BackgroundColor = Color.Transparent,
                            HeightRequest = 30,
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        };
                        // All buttons share one handler, which tells actions apart only by button
                        // text.
                        button.Clicked += this.Handle_Action;
                        ActionButtonsLayout.Children.Add(button);

                        BoxView line = new BoxView
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            HeightRequest = 1,
                            Margin = new Thickness(20, 0),
                            Opacity = 0.25,
                            BackgroundColor = Color.White
                        };
                        ActionButtonsLayout.Children.Add(line);
                    }
                }

                this.OnPropertyChanged("Actions");
            }
        }

        public string TitleFontFamily
        {
            get { return TitleLabel.FontFamily; }
            set
            {
                // A null value keeps the current font instead of clearing it.
                if (value != null)
                    TitleLabel.FontFamily = value;
            }
        }

        public string MessageFontFamily
        {
            get { return MessageLabel.FontFamily; }
            set
            {
                if (value != null)
                    MessageLabel.FontFamily = value;
            }
        }

        public bool CancelButtonVisible
        {
            get { return CancelButton.IsVisible; }
            set { CancelButton.IsVisible = value; }
        }

        /// <summary>
        /// Set only by Handle_Action.
        /// </summary>
        public WowPromptResult Result { get; set; }

        public Action<WowPrompt, object> OnAction { get; set; }

        public Action<WowPrompt, object> OnCancel { get; set; }

        public Action<WowPrompt, object> OnDismissed { get; set; }

        private void Handle_Cancel(object sender, EventArgs e)
        {
            // Leaves Result untouched.
            OnCancel?.Invoke(this, AttachedObject);
        }

        private void Handle_Action(object sender, EventArgs e)
        {
            // The action is the button's text, so two identical action strings can't be told
            // apart.
            this.Result = new WowPromptResult
            {
                Text = TextEntry.Text,
                Action = (sender as Button)?.Text
            };
            OnAction?.Invoke(this, AttachedObject);
        }

        public async Task Dismiss()
        {
            // When NavigationPage is null this completes without dismissing anything. OnDetach
            // then does not run through this path, and the awaiting caller is not resumed.
            await (NavigationPage?.DismissModalView(this, true) ?? Task.CompletedTask);
        }

        /// <summary>
        /// Pressing return in the entry has no effect.
        /// </summary>
        private void TextEntry_Completed(object sender, EventArgs e)
        {
        }
    }
}
