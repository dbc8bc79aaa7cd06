/*
 * Reports whether the purchase status has the Access flag; when it does not, the account error
 * dialog is queued on the main thread without being awaited.
 */
using AlviRel.Data.API.Service;
using AlviRel.Services;
using Xamarin.Forms;

namespace AlviRel.Helpers
{
	public class SubscriptionHelper
	{
		public static bool CheckActiveSubscription()
		{
			bool hasSubscription = PurchaseService.Instance.Status.HasFlag(SubscriptionStatus.Access);
			if (!hasSubscription)
				Device.InvokeOnMainThreadAsync(() => DialogService.Instance.ShowAccountErrorAsync());
			return hasSubscription;
		}
	}
}
