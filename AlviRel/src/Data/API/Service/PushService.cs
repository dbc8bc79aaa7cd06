/*
 * Registers the device's Firebase push token with the API and passes incoming notifications to
 * subscribers on the main thread. Registration runs on demand and after each login change, but
 * only if the user was already asked about push notifications. DidSyncToken skips repeat uploads
 * until the next login change resets it. GetPushMessages fetches stored messages for the logged-in
 * user.
 */
using Newtonsoft.Json;
using Plugin.FirebasePushNotification;
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using AlviRel.Data.API.Model;
using AlviRel.Helpers;
using CalneZa.Model;
using AlviRel.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlviRel.Data.API.Service
{
    public class PushService : API
    {
        #region Singleton

        static readonly Lazy<PushService> _Instance = new Lazy<PushService>(() => new PushService());

        public static PushService Instance
        {
            get
            {
                return _Instance.Value;
            }
        }

        #endregion

        #region Properties

        public event EventHandler<FirebasePushNotificationDataEventArgs> PushNotificationReceivedEvent;

        private bool DidSyncToken { get; set; }

        #endregion

        /// <summary>
        /// These handlers are attached only when Instance is first used, so notifications are
        /// relayed only after that.
        /// </summary>
        private PushService()
        {
            LoginService.Instance.LoginChanged += LoginChanged;

            CrossFirebasePushNotification.Current.OnNotificationReceived += OnNotificationReceived;
        }

        void OnNotificationReceived(object source, FirebasePushNotificationDataEventArgs e)
        {
            // Subscribers run on the main thread, whatever thread raised the plugin event.
            Device.BeginInvokeOnMainThread(() =>
            {
                PushNotificationReceivedEvent?.Invoke(this, e);
            });
        }

        void LoginChanged(object sender, EventArgs e)
        {
            // Reset so the token is sent again for the new login.
            DidSyncToken = false;
            if (DialogService.Instance.DidAskPushNotifications())
            {
                TaskUtilities.FireAndForgetAsync(RegisterPushNotificationsIfNecessary());
            }
        }

        /// <summary>
        /// Requests registration, gets the token and posts it with the access token and device
        /// name. DidSyncToken becomes true only on a success reply, so a missing token, no
        /// authorization or a failed post leaves a later call free to retry. Any exception from the
        /// plugin or the request is swallowed.
        /// </summary>
        public async Task RegisterPushNotificationsIfNecessary()
        {
            if (DidSyncToken)
            {
                return;
            }

            if (!CrossFirebasePushNotification.IsSupported)
            {
                return;
                // there are no push notification providers
                // push notifications cannot be used 
            }

            try
            {
                CrossFirebasePushNotification.Current.RegisterForPushNotifications();
                var token = await CrossFirebasePushNotification.Current.GetTokenAsync();
                if (token != null && IsAuthorized)
                {
                    var parameters = new NameValueCollection();
                    parameters["token"] = API.AccessToken;
                    parameters["push-token"] = token;
                    parameters["device"] = DeviceInfo.Name;
                    string responseString = await SendPostRequestAsync("register-push-token", parameters);

                    try
                    {
                        var response = JsonConvert.DeserializeObject<Response>(responseString);

                        if (response != null && response.IsSuccess)
                        {
                            DidSyncToken = true;
                        }
                    }
                    catch (Exception e)
                    {
                        ExceptionHandler.LogException(e);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null when the reply does not deserialize; errors from the request itself are not
        /// caught here.
        /// </summary>
        public async Task<PushMessagesResponse> GetPushMessages()
        {
            var parameters = new NameValueCollection();
            parameters["token"] = API.AccessToken;
            string responseString = await SendPostRequestAsync("get-push-messages", parameters);

            try
            {
                return JsonConvert.DeserializeObject<PushMessagesResponse>(responseString);
            }
            catch (Exception e)
            {
                ExceptionHandler.LogException(e);
            }

            return null;
        }
    }
}
