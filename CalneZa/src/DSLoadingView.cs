/*
 * Shows a modal loading overlay with an optional message on a DSNavigationPage and returns the
 * view, so the caller decides when it leaves. Tap-outside dismissal is turned off for it. Dispose
 * starts Dismiss without awaiting it, and a second Dispose does nothing, so a using block can wrap
 * the work being waited on.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CalneZa.Model;
using System.Threading.Tasks;

namespace CalneZa.View
{
	[Preserve(AllMembers = true)]
	public partial class DSLoadingView : DSNavigationView, IDisposable
	{

		public static string DefaultFontFamily { get; set; } = Font.Default.FontFamily;

		/// <summary>
		/// Shows the loader. Required param NavigationPage, otherwise should set default once in App MainPage.
		/// </summary>
		/// <returns>The loader.</returns>
		public static async Task<DSLoadingView> ShowLoading(string message = null, DSNavigationPage page = null, string fontFamily = null)
		{
			// If page param is null, auto assign with class var
			page = page ?? DefaultNavigationPage;

			var view = new DSLoadingView
			{
				Message = message,
				FontFamily = fontFamily,
			};

			await page?.PushModalView(view, true, false);
			page.DismissModalOnTapOutside = false;

			return view;
		}

		public static DSNavigationPage DefaultNavigationPage { get; set; }

		public DSLoadingView()
		{
			InitializeComponent();
			// Binds the XAML to this view's own properties.
			BindingContext = this;
			BackgroundColor = Color.Transparent;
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

		public string FontFamily
		{
			get { return MessageLabel.FontFamily; }
			set
			{
				// A null font falls back to DefaultFontFamily rather than being left unchanged.
				if (value != null)
				{
					MessageLabel.FontFamily = value;
				}
				else
				{
					MessageLabel.FontFamily = DefaultFontFamily;
				}
			}
		}

		public async Task Dismiss()
		{
			await NavigationPage?.DismissModalView(this, true);
		}

		#region IDisposable Support
		/// <summary>
		/// Guards against a second Dispose starting another dismissal.
		/// </summary>
		private bool disposedValue = false;

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// Dispose is synchronous, so the dismissal is started and not awaited.
					TaskUtilities.FireAndForgetAsync(Dismiss());
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
		#endregion
	}
}
