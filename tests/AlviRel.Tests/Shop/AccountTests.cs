// The account and licence jobs (log in, trial, promo code, log out, download list, monthly status
// notice) through the app's services on a Forms Application, against the shop server stand-in,
// whose licence server always refuses.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlviRel.Data.API.Service;
using AlviRel.Helpers;
using FormsPlatform;
using Xamarin.Forms;
using Xunit;
using static AlviRel.Data.API.Service.SubscriptionStatus;

namespace AlviRel.Tests.ShopAccount
{
    public class AccountTests
    {
        static PurchaseService Purchase => PurchaseService.Instance;
        static DownloadListService DownloadList => DownloadListService.Instance;
        static Listeners listeners;

        // Counts the app's async void listeners (of LoginChanged) still running, so a test can wait for
        // them; their continuations run on the main thread as before.
        sealed class Listeners : SynchronizationContext
        {
            readonly SynchronizationContext main = Current;
            int running;
            public override void Post(SendOrPostCallback d, object state) => main.Post(_ => { SetSynchronizationContext(this); d(state); }, null);
            public override void OperationStarted() => Interlocked.Increment(ref running);
            public override void OperationCompleted() => Interlocked.Decrement(ref running);
            public override SynchronizationContext CreateCopy() => this;
            public async Task Settled() { while (running > 0) await Task.Delay(10); }
        }

        // Each test: a fresh Application with no properties, logged out, the download list following
        // LoginChanged (as the app does at start), and a defined licence status.
        static void Run(Func<Task> test) => Platform.Run(async () =>
        {
            SynchronizationContext.SetSynchronizationContext(listeners = new Listeners());
            Shop.Start();
            Shop.NewApplication();
            _ = DownloadList;
            LoginService.Instance.Logout();
            await UpdateStatus();
            await test();
            await listeners.Settled();
        });

        // PurchaseService is a process-wide singleton whose Status only changes in its constructor and
        // in the private UpdateStatusAsync: calling that applies the code's own rule to the properties.
        static Task UpdateStatus() =>
            (Task)typeof(PurchaseService).GetMethod("UpdateStatusAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Purchase, null);

        static async Task LogIn(string user = "anna@example.com", string password = "secret1")
        {
            Assert.True((await LoginService.Instance.Login(user, password)).IsSuccess);
            await listeners.Settled();
        }

        static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        static string Stamp(DateTimeOffset date) => new SignedTimestamp(date.ToUnixTimeSeconds()).ToString();

        [Fact]
        public void Login_KeepsTheAccountAfterARestart_AndLoadsTheDownloadList() => Run(async () =>
        {
            var changes = 0;
            EventHandler count = (s, e) => changes++;
            LoginService.Instance.LoginChanged += count;
            await LogIn();
            LoginService.Instance.LoginChanged -= count;
            Assert.Equal(1, changes);
            Assert.NotNull(DownloadList.Downloads);
            var token = Application.Current.Properties["ShopApiToken"];

            await Application.Current.SavePropertiesAsync();
            Application.Current = new Application(); // a restart: the properties are read back
            Assert.Equal("anna@example.com", API.UserEmail);
            Assert.Equal(token, Application.Current.Properties["ShopApiToken"]);
        });

        [Theory]
        [InlineData("wrong", false, "error")]
        [InlineData("secret1", true, null)] // no server: no answer
        public void Login_Failed_LeavesTheUserLoggedOut(string password, bool serverDown, string status) => Run(async () =>
        {
            var server = typeof(Shop).GetField("_server", BindingFlags.NonPublic | BindingFlags.Static);
            if (serverDown) // off the main thread: the host's stop would wait for it
                await Task.Run(() => ((IDisposable)server.GetValue(null)).Dispose());
            try
            {
                Assert.Equal(status, (await LoginService.Instance.Login("anna@example.com", password))?.Status);
                Assert.False(API.IsAuthorized);
                Assert.Null(API.UserEmail);
            }
            finally
            {
                if (serverDown)
                    await Task.Run(() => server.SetValue(null, ShopServer.Server.Start(Shop.DataDirectory)));
            }
        });

        [Fact]
        public void Trial_StartsAtTheFirstLogin_ForThreeMonths() => Run(async () =>
        {
            Assert.Equal(TrialEligible, Purchase.Status);
            await LogIn();
            Assert.Equal(NotSubscribed | Trial | Access, Purchase.Status);
            var end = Purchase.GetTimestamp("TrialTimestamp").ToDateTime();
            Assert.InRange(end, DateTime.Now.AddMonths(3).AddMinutes(-1), DateTime.Now.AddMonths(3));
        });

        [Fact]
        public void Trial_Expired_GivesNoAccess() => Run(async () =>
        {
            await LogIn();
            Application.Current.Properties["TrialTimestamp"] = Stamp(DateTimeOffset.Now.AddDays(-1));
            await UpdateStatus();
            Assert.Equal(NotSubscribed, Purchase.Status);
        });

        [Fact]
        public void RedeemCode_RefusedGrantsNothing_AndIsClosedOnceTheTrialStarted() => Run(async () =>
        {
            Assert.False(await Purchase.RedeemCode("SUMMER24"));
            Assert.Equal(TrialEligible, Purchase.Status);
            Assert.Null(Purchase.PromoValidUntil());

            await LogIn("ben@example.com", "secret2");
            var e = await Assert.ThrowsAsync<Exception>(() => Purchase.RedeemCode("SUMMER24"));
            Assert.Equal("Trial was already started", e.Message);
        });

        [Fact]
        public void Logout_ClearsTheAccount_TheDownloadListAndTheSubscription() => Run(async () =>
        {
            await LogIn();
            Application.Current.Properties[PurchaseService.SubscriptionTimestamp] = Stamp(DateTimeOffset.Now.AddMonths(1));
            var changes = 0;
            EventHandler count = (s, e) => changes++;
            LoginService.Instance.LoginChanged += count;
            LoginService.Instance.Logout();
            Purchase.ClearSubscription();
            await listeners.Settled();
            LoginService.Instance.LoginChanged -= count;

            Assert.Equal(1, changes);
            Assert.False(API.IsAuthorized);
            Assert.Null(API.UserEmail);
            Assert.Null(DownloadList.Downloads);
            Assert.Equal(0, Purchase.GetTimestamp(PurchaseService.SubscriptionTimestamp).Timestamp);
        });

        [Fact]
        public void InvalidToken_LogsTheUserOut() => Run(async () =>
        {
            await LogIn();
            Application.Current.Properties["ShopApiToken"] = "bogus";
            await DownloadList.Update();
            await listeners.Settled();
            Assert.False(API.IsAuthorized);
            Assert.Null(API.UserEmail);
            Assert.Null(DownloadList.Downloads);
        });

        [Fact]
        public void DownloadList_ShowsOnlyAvailableValidItems_HiddenOnesLeaveIt() => Run(async () =>
        {
            await LogIn();
            await DownloadList.Update();
            var items = await DownloadList.GetDownloadsAsync();
            Assert.Equal(new[] { "1001" }, items.Select(i => i.Id));

            var changes = 0;
            EventHandler count = (s, e) => changes++;
            DownloadList.DataChanged += count;
            await DownloadList.HideItem(items[0]);
            Assert.Empty(await DownloadList.GetDownloadsAsync());
            await DownloadList.UnhideItem(items[0]);
            DownloadList.DataChanged -= count;
            Assert.Equal(2, changes);
            Assert.Equal(new[] { "1001" }, (await DownloadList.GetDownloadsAsync()).Select(i => i.Id));
        });

        [Fact]
        public void NotifyStatus_ReachesTheNotifyServerOncePerMonth() => Run(async () =>
        {
            // The app calls it only when subscription-status gives a valid-until, which this licence
            // server never does; so it is called directly, after a login.
            await LogIn();
            var log = Path.Combine(Shop.DataDirectory, "notify.log");
            var before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            var notify = typeof(PurchaseService).GetMethod("NotifyStatus", BindingFlags.NonPublic | BindingFlags.Instance);
            await (Task)notify.Invoke(Purchase, null);
            await (Task)notify.Invoke(Purchase, null);

            var now = DateTime.UtcNow;
            var a = $"{Md5("anna@example.com")}_{now.Month}_{now.Year}";
            Assert.Equal(new[] { $"{a} {Md5(now.Day + a + "NOTIFY_SALT_PLACEHOLDER")}" }, File.ReadAllLines(log).Skip(before));
        });
    }
}
