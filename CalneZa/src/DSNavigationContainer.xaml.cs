/*
 * Emulates an iOS-style navigation controller: a list of DSNavigationView objects acts as a stack
 * whose last entry is the visible view, drawn under a top bar with back arrow, title, title image,
 * accessory buttons and an options button. Push, Pop, PopToRoot, PopToViewOfType and SetStack each
 * wait on UiSemaphore, change the stack and the ContentLayout children, and then refresh the bar
 * through UpdateViewStatus and raise NavigationEvent. At rest only the top view is a child of
 * ContentLayout; the pop methods add the view underneath just before sliding the top one off.
 * Views are attached and detached only through the stack helpers, which also subscribe or
 * unsubscribe View_PropertyChanged so title or option changes redraw the bar.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.ComponentModel;
using System.Threading;
using System.Linq;
using Xamarin.Forms.Xaml;
using SkiaSharp;

namespace CalneZa.View
{
	/// <summary>
	/// DSNavigationContainer emulates an iOS UINavigationController
	/// </summary>
	[Preserve(AllMembers = true)]
	public partial class DSNavigationContainer : ContentView, INotifyPropertyChanged
	{
		/// <summary>
		/// BackAnimationEnabled indicates whether visual back navigation animations are played when the back arrow is clicked.
		/// NOTE: The event will be invoked the same, whether or not this value is true
		/// </summary>
		public bool BackAnimationEnabled { get; set; } = true;
		/// <summary>
		/// Backing value for BarForegroundColor; the constructor draws the back and options images
		/// with this starting color before any setter runs.
		/// </summary>
		private Color _barForegroundColor = DSColorScheme.DefaultForegroundColor;
		/// <summary>
		/// The last entry is the visible view and the first is the root; the helper methods below
		/// keep the PropertyChanged subscription in step with membership.
		/// </summary>
		private List<DSNavigationView> _navigationStack = new List<DSNavigationView>();

		/// <summary>
		/// Count of one lets one navigation run at a time; the click handlers read CurrentCount to
		/// ignore taps while a navigation holds it.
		/// </summary>
		public SemaphoreSlim UiSemaphore { get; set; } = new SemaphoreSlim(1);

		/// <summary>
		/// Sent with NavigationEvent; PreviousView is null after SetStack and CurrentView is null
		/// when the new stack is empty.
		/// </summary>
		public class NavigationEventArgs : EventArgs
		{
			public DSNavigationView PreviousView { get; set; }
			public DSNavigationView CurrentView { get; set; }
		}

		public DSNavigationContainer()
		{
			InitializeComponent();

			ContentLayout.SizeChanged += (sender, e) =>
			{
			};

			DrawBackImage();
			DrawOptionsImage();
		}

		public event EventHandler<NavigationEventArgs> NavigationEvent;
		private void InvokeNavigationEvent(DSNavigationView previous, DSNavigationView current)
		{
			NavigationEvent?.Invoke(this, new NavigationEventArgs
			{
				PreviousView = previous,
				CurrentView = current
			});
		}

		public bool StatusBarAnimationsEnabled { get; set; }

		public Color BarBackgroundColor
		{
			get
			{
				return TopBarGrid.BackgroundColor;
			}
			set
			{
				// The separator line shares the bar's background color.
				TopBarGrid.BackgroundColor =
					SeparatorLine.BackgroundColor =
						value;
			}
		}

		public Color BarForegroundColor
		{
			get
			{
				return _barForegroundColor;
			}
			set
			{
				_barForegroundColor = value;
				BackButton.TextColor = _barForegroundColor;
				TitleLabel.TextColor = _barForegroundColor;
				// Both bar images are baked bitmaps, so they are redrawn to pick up the new color.
				DrawBackImage();
				DrawOptionsImage();
			}
		}

		public ContentPage Page { get; set; }

		public DSNavigationPage NavigationPage
		{
			get
			{
				return Page as DSNavigationPage;
			}
			set
			{
				Page = value;
			}
		}

		public bool CanGoBack
		{
			get
			{
				return NavigationStack.Count > 1;
			}
		}

		private bool HasOptions
		{
			get
			{
				// With no current view the lifted comparison null > 0 gives false.
				return CurrentView?.Options.Count > 0;
			}
		}

		private string CurrentTitle
		{
			get { return CurrentView?.Title; }
		}

		private ImageSource CurrentTitleImage
		{
			get { return CurrentView?.TitleImage; }
		}

		private List<DSNavigationView> NavigationStack
		{
			get { return _navigationStack; }
		}

		/// <summary>
		/// Subscribing here means any later Title, Options or accessory change on the view
		/// refreshes the bar while it is on the stack.
		/// </summary>
		private void AddToStack(DSNavigationView view)
		{
			NavigationStack.Add(view);
			view.PropertyChanged += View_PropertyChanged;
			view.OnAttach();
		}

		private void RemoveFromStack(DSNavigationView view)
		{
			NavigationStack.Remove(view);
			view.PropertyChanged -= View_PropertyChanged;
			view.OnDetach();
		}

		private void RemoveAllFromStack(Predicate<DSNavigationView> predicate)
		{
			// FindAll returns a separate list, so removing from NavigationStack inside the loop
			// does not disturb the enumeration.
			foreach (var dsNavigationView in NavigationStack.FindAll(predicate))
			{
				NavigationStack.Remove(dsNavigationView);
				dsNavigationView.PropertyChanged -= View_PropertyChanged;
				dsNavigationView.OnDetach();
			}
		}

		private void ClearStack()
		{
			foreach (var dsNavigationView in NavigationStack)
			{
				dsNavigationView.PropertyChanged -= View_PropertyChanged;
				dsNavigationView.OnDetach();
			}
			// Cleared after the loop because removing items while iterating the same list would
			// throw.
			NavigationStack.Clear();
		}

		private void View_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only these properties affect the bar; other changes are ignored to avoid needless
			// layout work.
			if (e.PropertyName.Equals("Title") ||
			    e.PropertyName.Equals("TitleImage") ||
			    e.PropertyName.Equals("Options") ||
			    e.PropertyName.Equals("LeftAccessoryItem") ||
			    e.PropertyName.Equals("RightAccessoryItem"))
			{
				UpdateViewStatus();
			}
		}

		public DSNavigationView CurrentView
		{
			get
			{
				if (NavigationStack.Count > 0)
				{
					return NavigationStack[NavigationStack.Count - 1];
				}
				return null;
			}
		}

		public DSNavigationView RootView
		{
			get
			{
				if (NavigationStack.Count > 0)
				{
					return NavigationStack[0];
				}
				return null;
			}
		}

		/// <summary>
		/// Fire-and-forget wrapper; SetStack catches and logs its own exceptions.
		/// </summary>
		public async void SetRootView(DSNavigationView view)
		{
			await SetStack(new DSNavigationView[] { view });
		}

		public async Task SetStack(DSNavigationView[] stack)
		{
			await UiSemaphore.WaitAsync();
			try
			{
				foreach (var dsNavigationView in stack)
				{
					// New views get their container and page before any old view is detached.
					dsNavigationView.NavigationContainer = this;
					dsNavigationView.NavigationPage = NavigationPage;
				}

				var disconnectedViews = new List<DSNavigationView>();
				foreach (var currentView in NavigationStack)
				{
					// This is required to remove the view from the visual tree to trigger garbage collection on the views
					if (ContentLayout.Children.Contains(currentView))
					{
						currentView.OnDisappear();
						ContentLayout.Children.Remove(currentView);
					}
					disconnectedViews.Add(currentView);
				}

				// Unsubscribes and detaches every old view before the new ones are attached.
				ClearStack();

				// unset values after the stack is cleared so the visual tree can update
				foreach (var view in disconnectedViews)
				{
					view.NavigationContainer = null;
					view.NavigationPage = null;
				}

				if (stack.Length > 0)
				{
					// Every view is pushed onto the stack, but only the last one is placed in
					// ContentLayout; the lower ones are added later when popped to.
					foreach (var navigationView in stack)
					{
						AddToStack(navigationView);
					}
					ContentLayout.Children.Add(stack.Last(),
						Constraint.Constant(0),
						Constraint.Constant(0),
						Constraint.RelativeToParent(parent => parent.Width),
						Constraint.RelativeToParent(parent => parent.Height));
					stack.Last().OnAppear();
				}

				OnPropertyChanged("CanGoBack");
				OnPropertyChanged("HasOptions");
				OnPropertyChanged("CurrentTitle");

				// Status bar height changes are applied without animation when a whole stack is
				// replaced.
				UpdateViewStatus(false);
				InvokeNavigationEvent(null, CurrentView);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}
			finally
			{
				UiSemaphore.Release();
			}
		}

		/// <summary>
		/// async void, so callers cannot await completion; exceptions are logged rather than
		/// thrown.
		/// </summary>
		public async void Push(DSNavigationView view, bool animated = true)
		{
			await UiSemaphore.WaitAsync();
			try
			{
				view.NavigationContainer = this;
				view.NavigationPage = NavigationPage;
				var oldView = CurrentView;
				AddToStack(view);
				// Starting one full width to the right lets the view slide in over the old one;
				// the first view on an empty stack is not offset.
				if (oldView != null && animated)
				{
					view.TranslationX = Width;
				}
				ContentLayout.Children.Add(view,
					Constraint.Constant(0),
					Constraint.Constant(0),
					Constraint.RelativeToParent(parent => parent.Width),
					Constraint.RelativeToParent(parent => parent.Height));

				view.OnAppear();

				if (animated)
				{
					await view.TranslateTo(0, 0, 300, Easing.SinInOut);
				}

				// The old view is removed only after the slide finishes so it stays visible
				// underneath during the animation.
				if (oldView != null)
				{
					oldView.OnDisappear();
					ContentLayout.Children.Remove(oldView);
				}

				OnPropertyChanged("CanGoBack");
				OnPropertyChanged("HasOptions");
				OnPropertyChanged("CurrentTitle");

				UpdateViewStatus(animated);
				InvokeNavigationEvent(oldView, view);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}
			finally
			{
				UiSemaphore.Release();
			}
		}

		public async void Pop(bool animated = true)
		{
			await UiSemaphore.WaitAsync();
			try
			{
				// Popping the root is not allowed; the method quietly does nothing with fewer than
				// two views.
				if (NavigationStack.Count < 2)
				{
					return;
				}
				var oldView = CurrentView;
				var newView = NavigationStack[NavigationStack.Count - 2];
				ContentLayout.Children.Add(newView,
					Constraint.Constant(0),
					Constraint.Constant(0),
					Constraint.RelativeToParent(parent => parent.Width),
					Constraint.RelativeToParent(parent => parent.Height));
				// Placed beneath the old view so the old one can slide right and uncover it.
				ContentLayout.LowerChild(newView);
				newView.OnAppear();
				if (animated)
				{
					await oldView.TranslateTo(Width, 0, 300, Easing.SinInOut);
				}
				oldView.OnDisappear();
				// The old view leaves the stack only after the animation, so CanGoBack and
				// CurrentView still see it while it moves.
				RemoveFromStack(oldView);
				ContentLayout.Children.Remove(oldView);
				oldView.NavigationContainer = null;
				oldView.NavigationPage = null;

				OnPropertyChanged("CanGoBack");
				OnPropertyChanged("HasOptions");
				OnPropertyChanged("CurrentTitle");

				UpdateViewStatus(animated);
				InvokeNavigationEvent(oldView, newView);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}
			finally
			{
				UiSemaphore.Release();
			}
		}

		/// <summary>
		/// Example: stack [A, B, C, D] first drops B and C at once, then slides D away to leave
		/// [A].
		/// </summary>
		public async void PopToRoot(bool animated = true)
		{
			await UiSemaphore.WaitAsync();
			try
			{
				if (NavigationStack.Count < 2)
				{
					return;
				}
				var oldView = CurrentView;
				var newView = NavigationStack[0];

				// Captured before removal because RemoveAllFromStack changes the list that the
				// query would read.
				var disconnectedViews = NavigationStack.Where(obj => !obj.Equals(newView) && !obj.Equals(oldView)).ToList();

				RemoveAllFromStack(obj => !obj.Equals(newView) && !obj.Equals(oldView));

				foreach (var view in disconnectedViews)
				{
					view.NavigationContainer = null;
					view.NavigationPage = null;
				}

				ContentLayout.Children.Add(newView,
					Constraint.Constant(0),
					Constraint.Constant(0),
					Constraint.RelativeToParent(parent => parent.Width),
					Constraint.RelativeToParent(parent => parent.Height));
				ContentLayout.LowerChild(newView);
				newView.OnAppear();
				if (animated)
				{
					await oldView.TranslateTo(Width, 0, 300, Easing.SinInOut);
				}
				oldView.OnDisappear();
				RemoveFromStack(oldView);
				ContentLayout.Children.Remove(oldView);
				oldView.NavigationContainer = null;
				oldView.NavigationPage = null;

				OnPropertyChanged("CanGoBack");
				OnPropertyChanged("HasOptions");
				OnPropertyChanged("CurrentTitle");

				UpdateViewStatus(animated);
				InvokeNavigationEvent(oldView, newView);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}
			finally
			{
				UiSemaphore.Release();
			}
		}

		/// <summary>
		/// Searches downward from the view below the top for an exact runtime type match
		/// (subclasses do not match). Example: [A, B, C, D] with B's type drops C, slides D off and
		/// leaves [A, B], returning true. Returns false with fewer than two views, when no match is
		/// found, or when an exception is caught.
		/// </summary>
		public async Task<bool> PopToViewOfType(Type type, bool animated = true)
		{
			await UiSemaphore.WaitAsync();
			try
			{
				if (NavigationStack.Count < 2)
				{
					return false;
				}

				var oldView = CurrentView;

				DSNavigationView newView = null;
				var disconnectedViews = new List<DSNavigationView>();
				for (int i = NavigationStack.Count - 2; i >= 0; i--)
				{
					var currentView = NavigationStack[i];
					if (currentView.GetType() == type)
					{
						newView = currentView;
						break;
					}
					disconnectedViews.Add(currentView);
				}

				// When nothing matches, the stack is left unchanged.
				if (newView == null)
				{
					return false;
				}

				foreach (var view in disconnectedViews)
				{
					RemoveFromStack(view);
					view.NavigationContainer = null;
					view.NavigationPage = null;
				}
				ContentLayout.Children.Add(newView,
					Constraint.Constant(0),
					Constraint.Constant(0),
					Constraint.RelativeToParent(parent => parent.Width),
					Constraint.RelativeToParent(parent => parent.Height));
				ContentLayout.LowerChild(newView);
				newView.OnAppear();
				if (animated)
				{
					await oldView.TranslateTo(Width, 0, 300, Easing.SinInOut);
				}
				oldView.OnDisappear();
				RemoveFromStack(oldView);
				ContentLayout.Children.Remove(oldView);
				oldView.NavigationContainer = null;
				oldView.NavigationPage = null;

				OnPropertyChanged("CanGoBack");
				OnPropertyChanged("HasOptions");
				OnPropertyChanged("CurrentTitle");

				UpdateViewStatus(animated);
				InvokeNavigationEvent(oldView, newView);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				return false;
			}
			finally
			{
				UiSemaphore.Release();
			}
			return true;
		}


		/// <summary>
		/// Ignores the tap while another navigation holds the semaphore or when only the root is
		/// showing.
		/// </summary>
		private void Handle_BackClicked(object sender, EventArgs e)
		{
			// If the UI has been semaphored (animating navigation, for example) then do not process any navigation requests
			if (UiSemaphore.CurrentCount == 1 && NavigationStack.Count > 1)
			{
				Pop(BackAnimationEnabled);
			}
		}

		private void Handle_LAClicked(object sender, EventArgs e)
		{
			if (CurrentView != null && CurrentView.LeftAccessoryItem != null)
			{
				var option = CurrentView.LeftAccessoryItem;
				// A Selected callback takes precedence; otherwise the command runs with the item
				// itself as its parameter.
				if (option?.Selected != null)
				{
					option.Selected();
				}
				else if (option?.Command != null)
				{
					option.Command.Execute(option);
				}
			}
		}

		private void Handle_RAClicked(object sender, EventArgs e)
		{
			if (CurrentView != null && CurrentView.RightAccessoryItem != null)
			{
				var option = CurrentView.RightAccessoryItem;
				if (option?.Selected != null)
				{
					option.Selected();
				}
				else if (option?.Command != null)
				{
					option.Command.Execute(option);
				}
			}
		}

		private async void Handle_OptionsClicked(object sender, EventArgs e)
		{
			if (UiSemaphore.CurrentCount == 1)
			{
				var page = Page as DSNavigationPage;
				if (page != null)
				{
					// The cancel entry is given only a title here, so choosing it normally runs
					// nothing below.
					var cancelOption = new DSOptionItem { Title = CurrentView.OptionsCancelText };
					// Copied so appending the cancel entry leaves the view's own Options list
					// unchanged.
					var options = new List<DSOptionItem>(CurrentView.Options);
					options.Add(cancelOption);
					var result = await DSAlertView.ShowAlert(null, null, page, options.ToArray());
					if (result?.Selected != null)
					{
						result.Selected();
					}
					else if (result?.Command != null)
					{
						result.Command.Execute(result);
					}
				}
			}
		}

		private void UpdateViewStatus(bool animated = true)
		{
			BackImage.IsVisible = CanGoBack;
			BackButton.IsVisible = CanGoBack;
			// Back text is always empty, so the text column below is always 15 wide when back is
			// possible.
			BackButton.Text = "";

			TitleLabel.Text = CurrentTitle != null ? CurrentTitle : "";
			TitleImage.Source = CurrentTitleImage;

			if (CanGoBack)
			{
				ColBackArrow.Width = 15;
				ColBackText.Width = BackButton.Text.Length > 0 ? 45 : 15;
			}
			else
			{
				ColBackArrow.Width = 0;
				ColBackText.Width = 0;
			}

			OptionsButton.IsVisible = HasOptions;

			if (CurrentView != null)
			{
				// Differences of one unit or less are treated as equal to avoid restarting the
				// animation for rounding noise.
				if (Math.Abs(StatusBarRowDefinition.Height.Value - CurrentView.StatusBarHeight) > 1.0)
				{
					if (animated && StatusBarAnimationsEnabled)
					{
						TitleImage.Opacity = 0;
						// Animates the status bar row from its current height to the view's height
						// in 200 ms at about 16 ms per frame, fading the title image back in when
						// done.
						var statusBarAnimation = new Animation(
							value => StatusBarRowDefinition.Height = value,
							StatusBarRowDefinition.Height.Value,
							CurrentView.StatusBarHeight, Easing.Linear);
						statusBarAnimation.Commit(this, "StatusBarAnimation", 16, 200, null, (d, b) =>
						{
							TitleImage.FadeTo(1, 100);
						});
					}
					else
					{
						StatusBarRowDefinition.Height = CurrentView.StatusBarHeight;
					}
					// A height of zero hides the whole top bar and its separator; visibility is
					// only revisited when the height changes.
					if (CurrentView.StatusBarHeight == 0)
					{
						SeparatorLineRowDefinition.Height = 0;
						TopBarGrid.IsVisible = false;
						SeparatorLine.IsVisible = false;
					}
					else
					{
						SeparatorLineRowDefinition.Height = 1;
						TopBarGrid.IsVisible = true;
						SeparatorLine.IsVisible = true;
					}
				}


				// Falls back to the drawn three-dot image when the view supplies no image of its
				// own.
				OptionsButton.Source = CurrentView.OptionsButtonImage ?? DefaultOptionsImage;
				LeftAccessoryButton.Source = CurrentView.LeftAccessoryItem?.Image;
				RightAccessoryButton.Source = CurrentView.RightAccessoryItem?.Image;
			}
			else
			{
				OptionsButton.Source = DefaultOptionsImage;
			}

			if (HasOptions)
			{
				ColOptions.Width = 30;
			}
			else
			{
				ColOptions.Width = 0;
			}


			// Pads the shorter side so both sides of the title come to equal totals. Example: back
			// arrow 15 plus text 15 plus an empty left accessory gives 30 on the left; with no
			// right accessory and no options the right is 0, so the right padding gets 30.
			var dynLeftWidth = 0.0;
			var dynRightWidth = 0.0;
			var leftWidth = ColBackArrow.Width.Value + ColBackText.Width.Value + ColLAB.Width.Value;
			var rightWidth = ColRAB.Width.Value + ColOptions.Width.Value;
			if (leftWidth > rightWidth)
			{
				dynLeftWidth = 0;
				dynRightWidth = leftWidth - rightWidth;
			}
			else
			{
				dynLeftWidth = rightWidth - leftWidth;
				dynRightWidth = 0;
			}
			ColDynLeft.Width = dynLeftWidth;
			ColDynRight.Width = dynRightWidth;
		}

		private void DrawBackImage()
		{
			// Draws a chevron in a 60 by 140 bitmap: a line from the top right to the middle left
			// and back to the bottom right, stroked 6 wide.
			using var bitmap = new SKBitmap(60, 140);
			using (var canvas = new SKCanvas(bitmap))
			{
				using (var paint = new SKPaint
				{
					Color = new SKColor((byte)(BarForegroundColor.R * 255), (byte)(BarForegroundColor.G * 255), (byte)(BarForegroundColor.B * 255)),
					StrokeWidth = 6
				})
				{
					canvas.Clear();
					canvas.DrawLine(new SKPoint(55, 20), new SKPoint(5, 70), paint);
					canvas.DrawLine(new SKPoint(5, 70), new SKPoint(55, 120), paint);
				}
				using var image = SKImage.FromBitmap(bitmap);
				using var data = image.Encode();
				// The encoded bytes are kept so the stream factory can build a fresh stream each
				// time the image source is read.
				byte[] bytes = data.ToArray();
				BackImage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
			}
		}

		/// <summary>
		/// Kept so UpdateViewStatus can restore the dots when a view has no options image of its
		/// own.
		/// </summary>
		private ImageSource DefaultOptionsImage { get; set; }

		private void DrawOptionsImage()
		{
			using var bitmap = new SKBitmap(160, 200);
			using (var canvas = new SKCanvas(bitmap))
			{
				using (var paint = new SKPaint
				{
					Color = new SKColor((byte)(BarForegroundColor.R * 255), (byte)(BarForegroundColor.G * 255), (byte)(BarForegroundColor.B * 255)),
					StrokeWidth = 6
				})
				{
					canvas.Clear();
					// Three circles of radius 16, centered 40 apart on the middle row of a 160 by
					// 200 bitmap, form the options glyph.
					canvas.DrawCircle(40, 100, 16, paint);
					canvas.DrawCircle(80, 100, 16, paint);
					canvas.DrawCircle(120, 100, 16, paint);
				}
				using var image = SKImage.FromBitmap(bitmap);
				using var data = image.Encode();
				byte[] bytes = data.ToArray();
				var imageSource = ImageSource.FromStream(() => new MemoryStream(bytes));
				DefaultOptionsImage = imageSource;
				// NEVER destructively overwrite the source here. We need the default to restore in case the individual page sets it to null
				if (OptionsButton.Source == null)
				{
					OptionsButton.Source = imageSource;
				}
			}
		}
	}
}
