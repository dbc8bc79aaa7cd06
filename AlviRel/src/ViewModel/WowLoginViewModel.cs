/*
 * Runs the login screen: signing in with credentials, redeeming a promo code and opening two web
 * pages in the browser. After a successful login, a user without downloaded mixes is checked for a
 * last customer action of "order-physical". Such a user is sent to the preview-download prompt,
 * and everyone else to the import prompt. A user who already has mixes goes to Root. Each branch
 * dismisses the loading view before navigating or showing the error alert.
 */
using CalneZa.Model;
using CalneZa.View;
using Plugin.FirebasePushNotification;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AlviRel.Data.API.Service;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlviRel.ViewModel
{
	public class WowLoginViewModel : DSNavigationViewModel
	{
		public string Username { get; set; }

		public string Password { get; set; }

		public string PromoCode { get; set; }

		public ICommand LoginCommand { get; private set; }

		public ICommand RedeemCommand { get; private set; }

		public ICommand ForgotPasswordCommand { get; private set; }

		public ICommand WebsiteCommand { get; private set; }

		/// <summary>
		/// This is true when the subscription status flags include TrialEligible.
		/// </summary>
		public bool ShowCodeButton { get => PurchaseService.Instance.Status.HasFlag(SubscriptionStatus.TrialEligible); }

		public WowLoginViewModel()
		{
			LoginCommand = new DSAsyncCommand(Login);
			RedeemCommand = new DSAsyncCommand(Redeem);
			ForgotPasswordCommand = new Command(ForgotPassword);
			WebsiteCommand = new Command(Website);
		}

		public async Task Login()
		{
			// A missing username or password ends the login silently, without a message.
			if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
			{
				return;
			}

			DSLoadingView loading = await DSLoadingView.ShowLoading(StringAdditions.Translate("Loading"));

			bool success = false;
			try
			{
				var response = await LoginService.Instance.Login(Username, Password);
				if (response != null && response.IsSuccess)
				{
					success = true;
				}
			}
			catch (Exception ex)
			{
				// An exception is logged and treated as a failed login, so the user sees the same
				// error alert.
				ExceptionHandler.LogException(ex);
			}

			if (success)
			{
				// A user with no downloaded mixes is routed to a first-download step instead of
				// Root.
				if (!Data.MusicManager.Instance.Downloads.MusicMixes.Any())
				{
					// Check if user is CD only user
					var lastCustomerActionResponse = await PurchaseService.Instance.LastCustomerAction();
					// A null response or a null action gives false, which leads to the import
					// prompt.
					bool userIsCdUser = lastCustomerActionResponse?.LastAction?.Equals("order-physical") ?? false;

					await loading.Dismiss();

					if (userIsCdUser)
					{
						NavigationService.Instance.WowAskPreviewDownloads(true);
					}
					else
					{
						NavigationService.Instance.AskImportNow();
					}
				}
				else
				{
					await loading.Dismiss();
					NavigationService.Instance.Root();
				}
			}
			else
			{
				await loading.Dismiss();
				await DSAlertView.ShowAlert(StringAdditions.Translate("LoginErrorTitle"), StringAdditions.Translate("LoginErrorMessage"));
			}
		}

		public void ForgotPassword()
		{
			TaskUtilities.FireAndForgetAsync(Launcher.OpenAsync("https://music-portal.example/neues-passwort"));
		}

		public void Website()
		{
			TaskUtilities.FireAndForgetAsync(Launcher.OpenAsync("https://music-portal.example/login"));
		}

		public async Task Redeem()
		{
			if (!string.IsNullOrEmpty(PromoCode))
			{
				var loading = await DSLoadingView.ShowLoading(StringAdditions.Translate("Loading"));

				// The loading view is dismissed before the result is examined on either branch.
				var valid = await PurchaseService.Instance.RedeemCode(PromoCode);

				await loading.Dismiss();

				if (valid)
				{
					// The app navigates to Root before the promo info dialog is awaited.
					NavigationService.Instance.Root();
					await DialogService.Instance.ShowPromoInfoDialogAsync();
				}
				else
				{
					// An invalid code reuses the login error texts.
					await DSAlertView.ShowAlert(StringAdditions.Translate("LoginErrorTitle"), StringAdditions.Translate("LoginErrorMessage"));
				}
			}
		}
	}
}
