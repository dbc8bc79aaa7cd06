/*
 * Shows modal alert dialogs on a DSNavigationPage and hands the user's choice back as a Task. Each
 * static ShowAlert builds a view, stores a TaskCompletionSource in AttachedObject, wires the OK,
 * Cancel or option callbacks to Dismiss, and pushes the view modally. A button tap first stores
 * its result in ResultString or ResultItem. When OnDetach runs, it unhooks the option button
 * handlers and invokes OnDismissed, which completes the task with that stored result. If the view
 * leaves without any button press, the stored result is still null, so the task resolves to null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CalneZa.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalneZa.View
{
	[Preserve(AllMembers = true)]
	public partial class DSAlertView : DSNavigationView
	{

		/// <summary>
		/// Page used when a ShowAlert call passes none; if both are null nothing is pushed, and the
		/// task is only completed through OnDetach.
		/// </summary>
		public static DSNavigationPage DefaultNavigationPage { get; set; }

		/// <summary>
		/// Font given to every option button unless that DSOptionItem sets its own FontFamily.
		/// </summary>
		public static string DefaultFontFamily { get; set; } = Font.Default.FontFamily;

		#region Class methods

		/// <summary>
		/// Shows the alert.
		/// </summary>
		/// <param name="title">Title.</param>
		/// <param name="message">Message.</param>
		/// <param name="okButtonTitle">Ok title.</param>
		/// <param name="cancelButtonTitle">Cancel title.</param>
		/// <param name="page">Page</param>
		public static Task<string> ShowAlert(string title, string message, string okButtonTitle, string cancelButtonTitle, DSNavigationPage page = null)
		{
			// The task source rides on the alert as AttachedObject, so every callback receives it
			// back without a captured variable.
			var tcs = new TaskCompletionSource<string>(); // Can return a result

			// If page param is null, auto assign with class var
			page = page ?? DefaultNavigationPage;

			// Create the alert
			var alert = new DSAlertView
			{
				Title = title,
				Message = message,
				OKButtonTitle = okButtonTitle,
				CancelButtonTitle = cancelButtonTitle,
				AttachedObject = tcs,
			};

			// OK and Cancel only dismiss; Handle_OK and Handle_Cancel have already set
			// ResultString to the button's title, so that title becomes the task result.
			alert.OnOK = async (DSAlertView view, object attachedObject) =>
			{
				await view.Dismiss();
			};

			alert.OnCancel = async (DSAlertView view, object attachedObject) =>
			{
				await view.Dismiss();
			};

			// Invoked from OnDetach after the view leaves the page; completes the task with
			// whatever ResultString holds at that moment.
			alert.OnDismissed = (DSAlertView view, object attachedObject) =>
			{
				var completionSource = attachedObject as TaskCompletionSource<string>;
				completionSource?.SetResult(view.ResultString);
			};

			page?.PushModalView(alert, true, false);
			// Set after pushing; ShowLoading sets the same page flag to false, so it follows
			// whichever view was shown last.
			page?.DismissModalOnTapOutside = true;
			return tcs.Task;
		}

		/// <summary>
		/// Shows a message with an OK button.
		/// </summary>
		public static Task<string> ShowAlert(string message)
		{
			// A null cancel title hides the Cancel button, leaving only OK.
			return ShowAlert(null, message, "OK", null);
		}

		/// <summary>
		/// Shows a titled message with an OK button.
		/// </summary>
		public static Task<string> ShowAlert(string title, string message)
		{
			return ShowAlert(title, message, "OK", null);
		}

		/// <summary>
		/// Option variant: custom buttons replace OK and Cancel, and the task resolves to the
		/// tapped DSOptionItem or null.
		/// </summary>
		public static Task<DSOptionItem> ShowAlert(string title, string message, DSNavigationPage page = null, params DSOptionItem[] optionItems)
		{
			var tcs = new TaskCompletionSource<DSOptionItem>(); // Can return a result

			// If page param is null, auto assign with class var
			page = page ?? DefaultNavigationPage;

			// Create the alert
			var alert = new DSAlertView
			{
				Title = title,
				Message = message,
				AttachedObject = tcs,
			};

			alert.SetOptionItems(optionItems);

			// The option button's handler has already stored ResultItem, so this only dismisses.
			alert.OnOptionsResult = async (DSAlertView view, DSOptionItem item, object attachedObject) =>
			{
				await view.Dismiss();
			};

			alert.OnDismissed = (DSAlertView view, object attachedObject) =>
			{
				var completionSource = attachedObject as TaskCompletionSource<DSOptionItem>;
				completionSource?.SetResult(view.ResultItem);
			};

			page?.PushModalView(alert, true, false);
			page?.DismissModalOnTapOutside = true;
			return tcs.Task;
		}

		/// <summary>
		/// Shows the options alert.
		/// </summary>
		/// <returns>The options alert async.</returns>
		/// <param name="title">Title.</param>
		/// <param name="optionItems">Option items.</param>
		async public static Task ShowOptionsAlertAsync(string title, params DSOptionItem[] optionItems)
		{
			// The title argument goes into the alert's message with no title, and the null page
			// falls back to DefaultNavigationPage.
			var result = await DSAlertView.ShowAlert(null, title, null, optionItems);

			// Selected takes precedence; Command runs only when Selected is null, with the item
			// itself as parameter, and a null result does nothing.
			if (result != null && result.Selected != null)
			{
				result.Selected();
			}
            else if (result != null && result.Command != null)
            {
                result.Command.Execute(result);
            }
		}

		/// <summary>
		/// Shows the action alert async.
		/// </summary>
		/// <returns>The action alert async.</returns>
		/// <param name="title">Title.</param>
		/// <param name="items">string array to show</param>
		async public static Task<string> ShowActionAlertAsync(string title, string cancelItem, string deleteItem, string[] items)
        {
            // Buttons are appended as the items first, then delete in red, then cancel; for
            // example items {"Copy","Move"}, delete "Delete" and cancel "Cancel" give Copy, Move,
            // Delete, Cancel.
            var options = new List<DSOptionItem>();
			
            if (items != null)
            {
                foreach (string item in items)
                {
					options.Add(new DSOptionItem { Title = item });
                }
            }

			if (deleteItem != null)
			{
				options.Add(new DSOptionItem { Title = deleteItem, TextColor = Color.Red });
			}

			if (cancelItem != null)
			{
				options.Add(new DSOptionItem { Title = cancelItem });
			}
            
            var result = await DSAlertView.ShowAlert(null, title, null, options.ToArray());
            
            // Only the title comes back, so the cancel, delete or any item is known by its text,
            // and two equal titles cannot be told apart.
            return result?.Title;
        }

		#endregion

        /// <summary>
        /// Parallel lists: the handler at index i is subscribed to the button at index i, which
        /// lets OnDetach unsubscribe them in pairs.
        /// </summary>
        private List<Button> OptionButtons { get; } = new List<Button>();
        private List<EventHandler> OptionButtonEvents { get; } = new List<EventHandler>();

        public DSAlertView()
		{
			InitializeComponent();
			BackgroundColor = Color.Transparent;
		}

        public override void OnDetach()
        {
            base.OnDetach();

            // The handlers are removed and the lists cleared before OnDismissed runs, so the task
            // completes only after the buttons are unhooked.
            if (OptionButtons.Count > 0 && OptionButtons.Count == OptionButtonEvents.Count)
            {
                for (int i = 0; i < OptionButtons.Count; i++)
                {
                    OptionButtons[i].Clicked -= OptionButtonEvents[i];
                }
            }
            OptionButtons.Clear();
            OptionButtonEvents.Clear();

            OnDismissed?.Invoke(this, AttachedObject);
        }

        public string Title
		{
			get { return TitleLabel.Text; }
			set
			{
				TitleLabel.Text = value;
				TitleLabel.IsVisible = value != null;
				// Reads both values back from the labels, so the separator stays visible while
				// either Title or Message is non-null.
				SeparatorLine.IsVisible = Title != null || Message != null;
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
				SeparatorLine.IsVisible = Title != null || Message != null;
				OnPropertyChanged();
			}
		}
		public string OKButtonTitle
		{
			get { return OkButton.Text; }
			set
			{
				OkButton.Text = value;
				// A null title hides the button.
				OkButton.IsVisible = value != null;
				OnPropertyChanged();
			}
		}
		public string CancelButtonTitle
		{
			get { return CancelButton.Text; }
			set
			{
				CancelButton.Text = value;
				CancelButton.IsVisible = value != null;
				OnPropertyChanged();
			}
		}

		public string ResultString { get; set; }
		public DSOptionItem ResultItem { get; set; }


		#region Event handlers

		public System.Action<DSAlertView, object> OnOK { get; set; }
		public System.Action<DSAlertView, object> OnCancel { get; set; }
        public System.Action<DSAlertView, DSOptionItem, object> OnOptionsResult { get; set; }
        public System.Action<DSAlertView, object> OnDismissed { get; set; }

		private void Handle_Cancel(object sender, EventArgs e)
		{
			// The result is stored before the callback so that OnDismissed later completes the
			// task with it.
			ResultString = CancelButtonTitle;
			OnCancel?.Invoke(this, AttachedObject);
		}

		private void Handle_OK(object sender, EventArgs e)
		{
			ResultString = OKButtonTitle;
			OnOK?.Invoke(this, AttachedObject);
		}

		#endregion



		public async Task Dismiss()
		{
			await NavigationPage?.DismissModalView(this, true);
		}

		/// <summary>
		/// Each call appends rows to CustomButtonsStackLayout and entries to the handler lists.
		/// Calling it twice therefore shows both sets of options.
		/// </summary>
		public void SetOptionItems(params DSOptionItem[] items)
		{
			// Hide default buttons
			DefaultButtonStackLayout.IsVisible = false;

			foreach (var item in items)
			{
                // The image is always added, even when hidden; its row is start-aligned when an
                // image exists, otherwise centered.
                var image = new Image { Source = item.Image, HeightRequest = 30, IsVisible = item.Image != null };
				var button = new Button
				{
                    Text = item.Title,
					TextColor = item.TextColor,
					FontFamily = DefaultFontFamily,
					FontSize = item.FontSize,
					FontAttributes = item.FontAttributes,
					BackgroundColor = Color.Transparent
				};

				// A per-item font overrides DefaultFontFamily, which was set in the initializer.
				if (item.FontFamily != null)
				{
					button.FontFamily = item.FontFamily;
				}

				OptionButtons.Add(button);

				// The closure captures this loop's item, so each button reports its own
				// DSOptionItem.
				EventHandler eventHandler = (sender, e) =>
				{
                    ResultString = item.Title;
					ResultItem = item;
					OnOptionsResult?.Invoke(this, item, AttachedObject);
				};

				OptionButtonEvents.Add(eventHandler);
				button.Clicked += eventHandler;

                var sl = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = item.Image != null ? LayoutOptions.Start : LayoutOptions.Center };
                sl.Children.Add(image);
				sl.Children.Add(button);

                CustomButtonsStackLayout.Children.Add(sl);
			}
		}
	}
}
