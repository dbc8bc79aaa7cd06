/*
 * Signs the user in and out against the shop API, storing or clearing the email and token held by
 * the API base class, and raises LoginChanged so that dependent services such as
 * DownloadListService reload.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Specialized;
using AlviRel.Data.API.Model;
using Newtonsoft.Json;
using Xamarin.Forms;
using AlviRel.Helpers;

namespace AlviRel.Data.API.Service
{
    public class LoginService : API
    {
        #region Singleton
        public event EventHandler LoginChanged;
        static readonly Lazy<LoginService> _Instance = new Lazy<LoginService>(() => new LoginService());
        public static LoginService Instance => _Instance.Value;
        #endregion
        #region Login/Logout
        /// <summary>
        /// Also called by SendPostRequestAsync when the server rejects the token. Both credentials
        /// are cleared before the event is raised.
        /// </summary>
        public void Logout()
        {
            API.UserEmail = null;
            API.AccessToken = null;
            LoginChanged?.Invoke(this, null);

        }
        /// <summary>
        /// On success, the credentials are stored before the trial and subscription update is
        /// awaited, and LoginChanged fires only after that update. A rejected login returns the
        /// response unchanged, and an unparsable or null body is logged and returns null.
        /// </summary>
        public async Task<LoginResponse> Login(String user, String password)
        {
            var requestParams = new NameValueCollection();
            requestParams["user"] = user;
            requestParams["pass"] = password;

            var result = await SendPostRequestAsync("login", requestParams);
            try
            {
                var response = JsonConvert.DeserializeObject<LoginResponse>(result);
                if (response != null && response.IsSuccess)
                {
                    API.UserEmail = user;
                    API.AccessToken = response.Token;
                    await PurchaseService.Instance.UpdateTrialAndSubscriptionAsync(3);
                    LoginChanged?.Invoke(this, null);
                }
                return response;
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogException(ex);
                return null;
            }
        }
        #endregion
    }
}
