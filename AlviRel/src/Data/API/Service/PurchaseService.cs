/*
 * Tracks the user's access as SubscriptionStatus flags, derived from signed trial, promo and
 * subscription end times kept in the application properties. The constructor computes a first
 * status from the stored values, then starts an asynchronous refresh. When authorized,
 * UpdateStatusAsync syncs the subscription end from the API, rebuilds the flags and raises
 * StatusChanged only if they changed. A trial end is written on login or when a promo code is
 * redeemed, and once one is stored the user is no longer trial eligible.
 */
using CalneZa.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using AlviRel.Data.API.Model;
using AlviRel.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlviRel.Data.API.Service
{
    public class PurchaseService : API
    {
        #region Singleton

        static readonly Lazy<PurchaseService> _Instance = new Lazy<PurchaseService>(() => new PurchaseService());

        public static PurchaseService Instance
        {
            get
            {
                return _Instance.Value;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Application property keys; each holds the string form of a SignedTimestamp.
        /// </summary>
        private const string TrialTimestamp = "TrialTimestamp";
        public const string SubscriptionTimestamp = "SubscriptionTimestamp";
        private const string PromoTimestamp = "PromoTimestamp";
        /// <summary>
        /// Holds the month-and-year text of the last status notification that was sent.
        /// </summary>
        private const string LastStatusNotification = "LastStatusNotification";

        /// <summary>
        /// TrialEligible stands alone. Otherwise Subscribed, Trial and Promo may combine, and
        /// Access is added whenever the result differs from NotSubscribed.
        /// </summary>
        public SubscriptionStatus Status { get; set; } = SubscriptionStatus.NotSubscribed;

        public event EventHandler<SubscriptionStatus> StatusChanged;

        #endregion

        #region Methods

        /// <summary>
        /// The status is computed synchronously so it can be read at once. This raises no
        /// StatusChanged, and the update that follows compares against this value.
        /// </summary>
        private PurchaseService()
        {
            LoginService.Instance.LoginChanged += LoginChanged;

            if (CanStartTrial())
            {
                Status = SubscriptionStatus.TrialEligible;
            }
            else
            {
                if (SubscriptionValid())
                {
                    Status = SubscriptionStatus.Subscribed;
                }
                if (TrialValid())
                {
                    Status |= SubscriptionStatus.Trial;
                }
                if (InPromoPhase())
                {
                    Status |= SubscriptionStatus.Promo;
                }

                if (Status != SubscriptionStatus.NotSubscribed)
                {
                    Status |= SubscriptionStatus.Access;
                }
            }

            TaskUtilities.FireAndForgetAsync(UpdateStatusAsync());
        }

        /// <summary>
        /// On login it reports the trial to the server, which also stores a trial end and so ends
        /// trial eligibility.
        /// </summary>
        private async void LoginChanged(object sender, EventArgs e)
        {
            if (IsAuthorized)
            {
                // check for new subscription made during time without valid login
                await Instance.UpdateTrialAndSubscriptionAsync();
            }
        }

        private bool TrialValid()
        {
            return CheckTimeStampForAppProperty(TrialTimestamp);
        }

        private bool InPromoPhase()
        {
            return CheckTimeStampForAppProperty(PromoTimestamp);
        }

        public DateTime? PromoValidUntil()
        {
            var stamp = GetTimestamp(PromoTimestamp);
            return stamp?.ToDateTime();
        }

        /// <summary>
        /// With no stored timestamp, both sides are readings of the clock, so a missing value
        /// counts as expired. Otherwise the result is true only while the stored end lies in the
        /// future.
        /// </summary>
        private bool CheckTimeStampForAppProperty(string property)
        {
            var validUntil = DateTime.Now;

            var timestamp = GetTimestamp(property);
            if (timestamp != null)
            {
                validUntil = timestamp.ToDateTime();
            }

            return validUntil.CompareTo(DateTime.Now) > 0;
        }

        /// <summary>
        /// Returns null when the property is missing; otherwise the stored value is cast to string
        /// and parsed by SignedTimestamp.FromString.
        /// </summary>
        public SignedTimestamp GetTimestamp(string property)
        {
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey(property))
            {
                var val = (string)Xamarin.Forms.Application.Current.Properties[property];
                var timestamp = SignedTimestamp.FromString(val);
                return timestamp;
            }
            return null;
        }

        /// <summary>
        /// Writes a zero timestamp instead of removing the property.
        /// </summary>
        public void ClearSubscription()
        {
            SetTimestamp(SubscriptionTimestamp, 0);
        }

        /// <summary>
        /// Eligible only while no trial end has been stored; any SetTimestamp for TrialTimestamp
        /// ends eligibility.
        /// </summary>
        private bool CanStartTrial()
        {
            return !Xamarin.Forms.Application.Current.Properties.ContainsKey(TrialTimestamp);
        }

        /// <summary>
        /// Picks the trial end to report: an existing promo end first, then an existing trial end,
        /// otherwise now plus trialMonths. Example: with neither stored and the default of 3, the
        /// candidate is three months from now in Unix seconds. When authorized, a trial end
        /// returned by the server replaces the candidate. The result is stored and the status
        /// recomputed.
        /// </summary>
        public async Task UpdateTrialAndSubscriptionAsync(int trialMonths = 3)
        {
            // initial trial start
            var end = DateTime.Now.AddMonths(trialMonths);
            var trialEndTimestampCandidate = new DateTimeOffset(end).ToUnixTimeSeconds();
            var promoTimestamp = GetTimestamp(PromoTimestamp);
            var trialTimestamp = GetTimestamp(TrialTimestamp);
            if (promoTimestamp != null)
            {
                trialEndTimestampCandidate = promoTimestamp.Timestamp;
            }
            else if (trialTimestamp != null)
            {
                trialEndTimestampCandidate = trialTimestamp.Timestamp;
            }

            var response = IsAuthorized ?
                await NotifyTrialStarted(trialEndTimestampCandidate, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower(), RegionInfo.CurrentRegion.TwoLetterISORegionName.ToLower())
            : null;

            if (response != null && response.ParseAppTrialEnd() != null)
            {
                var trialEndTimestamp = new DateTimeOffset(response.ParseAppTrialEnd().Value).ToUnixTimeSeconds();
                await SetTimestamp(TrialTimestamp, trialEndTimestamp);
            }
            else
            {
                await SetTimestamp(TrialTimestamp, trialEndTimestampCandidate);
            }

            await UpdateStatusAsync();
        }

        /// <summary>
        /// Makes the same choice with no default end. It returns early when neither a promo nor a
        /// trial end is stored, and it leaves recomputing Status to UpdateStatusAsync.
        /// </summary>
        private async Task RefreshTrial()
        {
            long trialEndTimestampCandidate = 0;
            var promoTimestamp = GetTimestamp(PromoTimestamp);
            var trialTimestamp = GetTimestamp(TrialTimestamp);
            if (promoTimestamp != null)
            {
                trialEndTimestampCandidate = promoTimestamp.Timestamp;
            }
            else if (trialTimestamp != null)
            {
                trialEndTimestampCandidate = trialTimestamp.Timestamp;
            }

            if (trialEndTimestampCandidate == 0)
            {
                // no timestamp set
                return;
            }

            var response = IsAuthorized ?
                await NotifyTrialStarted(trialEndTimestampCandidate, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower(), RegionInfo.CurrentRegion.TwoLetterISORegionName.ToLower())
            : null;

            if (response != null && response.ParseAppTrialEnd() != null)
            {
                var trialEndTimestamp = new DateTimeOffset(response.ParseAppTrialEnd().Value).ToUnixTimeSeconds();
                await SetTimestamp(TrialTimestamp, trialEndTimestamp);
            }
            else
            {
                await SetTimestamp(TrialTimestamp, trialEndTimestampCandidate);
            }
        }

        /// <summary>
        /// Allowed only before any trial has started; otherwise it throws. A valid code stores its
        /// expiry as both the trial and promo end, which ends eligibility and sets the Trial and
        /// Promo flags until then. Returns false when the check fails or the code is invalid.
        /// </summary>
        public async Task<bool> RedeemCode(string code)
        {
            if (!Status.HasFlag(SubscriptionStatus.TrialEligible))
            {
                throw new Exception("Trial was already started");
            }

            var result = await CheckPromoCode(code);
            if (result != null && result.IsValid)
            {
                await SetTimestamp(TrialTimestamp, new DateTimeOffset(result.Expires).ToUnixTimeSeconds());
                await SetTimestamp(PromoTimestamp, new DateTimeOffset(result.Expires).ToUnixTimeSeconds());

                await UpdateStatusAsync();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the signed string form, then persists all application properties.
        /// </summary>
        private Task SetTimestamp(string property, long timestamp)
        {
            Xamarin.Forms.Application.Current.Properties[property] = new SignedTimestamp(timestamp).ToString();
            return Xamarin.Forms.Application.Current.SavePropertiesAsync();
        }

        private bool SubscriptionValid()
        {
            return CheckTimeStampForAppProperty(SubscriptionTimestamp);
        }

        /// <summary>
        /// While no trial end is stored, it only sets TrialEligible. Otherwise, when authorized, it
        /// first syncs the subscription end for key app, then recomputes the flags from the stored
        /// timestamps so they reflect the server's answer.
        /// </summary>
        async Task UpdateStatusAsync()
        {
            var oldStatus = Status;

            if (CanStartTrial())
            {
                Status = SubscriptionStatus.TrialEligible;
            }
            else
            {
                // sync between app and api
                if (IsAuthorized)
                {
                    var response = await GetSubscriptionStatus("app");
                    if (response != null)
                    {
                        var subscriptionDate = response.ParseValidUntil();
                        if (subscriptionDate != null)
                        {
                            // the user can start a new trial if the already started trail expired and no subscription is valid
                            if (subscriptionDate.Value.CompareTo(DateTime.Now) <= 0)
                            {
                                // A past subscription end lets the trial be reported again, so the
                                // server's trial end can replace the stored one.
                                await RefreshTrial();
                            }

                            var timestamp = new DateTimeOffset(subscriptionDate.Value).ToUnixTimeSeconds();
                            await SetTimestamp(SubscriptionTimestamp, timestamp);

                            // Runs without awaiting; its errors are logged inside NotifyStatus.
                            TaskUtilities.FireAndForgetAsync(NotifyStatus());
                        }
                        else
                        {
                            // A reply with no subscription end clears the stored subscription.
                            await SetTimestamp(SubscriptionTimestamp, 0);

                            // the user could start a new trial if the already started trail expired and no subscription is valid
                            await RefreshTrial();
                        }
                    }

                }

                // Status is reset here instead of OR-ed into, so flags from an earlier run do not
                // linger.
                if (SubscriptionValid())
                {
                    Status = SubscriptionStatus.Subscribed;
                }
                else
                {
                    Status = SubscriptionStatus.NotSubscribed;
                }

                if (TrialValid())
                {
                    Status |= SubscriptionStatus.Trial;
                }
                if (InPromoPhase())
                {
                    Status |= SubscriptionStatus.Promo;
                }

                if (Status != SubscriptionStatus.NotSubscribed)
                {
                    Status |= SubscriptionStatus.Access;
                }
            }

            // Listeners hear only real changes, including the first change from the constructor's
            // value.
            if (Status != oldStatus)
            {
                StatusChanged?.Invoke(this, Status);
            }
        }

        /// <summary>
        /// Sends at most one request per UTC calendar month when it succeeds. The marker is month
        /// followed by year, and it is written only after the response has been read.
        /// </summary>
        async Task NotifyStatus()
        {
            try
            {
                // to avoid too many api requests, we only notify if we have a different result as on the last run
                var day = DateTime.UtcNow.Day;
                var month = DateTime.UtcNow.Month;
                var year = DateTime.UtcNow.Year;
                string lastUpdate = month.ToString() + year.ToString();

                if (!Xamarin.Forms.Application.Current.Properties.ContainsKey(LastStatusNotification) || !lastUpdate.Equals(Xamarin.Forms.Application.Current.Properties[LastStatusNotification]))
                {
                    // compose hashed email for api request
                    var a = API.UserEmail.CreateMD5().ToLowerInvariant() + "_" + month.ToString() + "_" + year.ToString();
                    // b combines the day of the month, a and a fixed suffix, then hashes again;
                    // both values are sent as lowercase hex.
                    var b = (day.ToString() + a + "NOTIFY_SALT_PLACEHOLDER").CreateMD5().ToLowerInvariant();

                    var url = $"https://notify.example/wowplayer/notify.php?a={a}&b={b}";

                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                    using (var response = (HttpWebResponse)await request.GetResponseAsync())
                    using (var stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        string result = await reader.ReadToEndAsync();
                    }

                    Xamarin.Forms.Application.Current.Properties[LastStatusNotification] = lastUpdate;
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.LogException(e);
            }
        }

        /// <summary>
        /// Posts the access token and a product key. A reply that fails to deserialize is logged
        /// and gives null.
        /// </summary>
        private async Task<SubscriptionResponse> GetSubscriptionStatus(string key)
        {
            var parameters = new NameValueCollection();
            parameters["token"] = API.AccessToken;
            parameters["key"] = key;
            string responseString = await SendPostRequestAsync("subscription-status", parameters);

            try
            {
                return JsonConvert.DeserializeObject<SubscriptionResponse>(responseString);
            }
            catch (Exception e)
            {
                ExceptionHandler.LogException(e);
            }

            return null;
        }

        /// <summary>
        /// Sends the proposed trial end in Unix seconds with the language code and, if given, the
        /// region code. The reply may carry the end the server settled on.
        /// </summary>
        private async Task<TrialResponse> NotifyTrialStarted(long validUntilTimestamp, string lang, string country = null)
        {
            var parameters = new NameValueCollection();
            parameters["token"] = API.AccessToken;
            parameters["validUntilTimestamp"] = validUntilTimestamp.ToString();
            parameters["lang"] = lang;
            if (country != null)
            {
                parameters["country"] = country;
            }
            string responseString = await SendPostRequestAsync("notify-trial-started", parameters);

            try
            {
                return JsonConvert.DeserializeObject<TrialResponse>(responseString);
            }
            catch (Exception e)
            {
                ExceptionHandler.LogException(e);
            }

            return null;
        }

        /// <summary>
        /// Sends only the code, without the access token.
        /// </summary>
        private async Task<CheckPromoCodeResponse> CheckPromoCode(string code)
        {
            var parameters = new NameValueCollection();
            parameters["code"] = code;

            string responseString = await SendPostRequestAsync("verify-code", parameters);

            try
            {
                return JsonConvert.DeserializeObject<CheckPromoCodeResponse>(responseString);
            }
            catch (Exception e)
            {
                ExceptionHandler.LogException(e);
            }

            return null;
        }

        /// <summary>
        /// Returns null when the reply does not deserialize.
        /// </summary>
        public async Task<LastCustomerActionResponse> LastCustomerAction()
        {
            var parameters = new NameValueCollection();
            parameters["token"] = API.AccessToken;
            string responseString = await SendPostRequestAsync("last-customer-action", parameters);

            try
            {
                return JsonConvert.DeserializeObject<LastCustomerActionResponse>(responseString);
            }
            catch (Exception e)
            {
                ExceptionHandler.LogException(e);
            }

            return null;
        }

        #endregion
    }
}
