// Stands in for the Xamarin.Forms platform (the renderer) on a headless machine; it is not the real one.
// It gives Xamarin.Forms a main-thread queue (actions, timers, animation ticker), plain sizes and a
// device info, and keeps Application.Properties in a file of the data folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsPlatform
{
    public static class Platform
    {
        sealed class Timer { public long Due; public long Interval; public Func<bool> Callback; }

        static readonly Queue<Action> Actions = new Queue<Action>();
        static readonly List<Timer> Timers = new List<Timer>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly AutoResetEvent Wake = new AutoResetEvent(false);
        static readonly object PumpLock = new object();
        static readonly SynchronizationContext Context = new MainContext();
        static Thread pumpingThread;
        static bool initialized;
        internal static readonly MainTicker Ticker = new MainTicker();

        /// <summary>The folder that holds the properties file.</summary>
        public static string DataDirectory { get; private set; }

        /// <summary>Sets up Xamarin.Forms' platform services; called again, it only switches the data folder.</summary>
        public static void Init(string dataDirectory)
        {
            Directory.CreateDirectory(dataDirectory);
            DataDirectory = dataDirectory;
            if (initialized)
                return;
            initialized = true;
            Device.PlatformServices = new Services();
            Device.Info = new Info();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new Resources());
            DependencyService.RegisterSingleton<IDeserializer>(new Deserializer());
        }

        /// <summary>Makes this thread the main thread, calls f, pumps the queue until its task ends (or timeout, default 2 min: TimeoutException); rethrows its exception.</summary>
        public static void Run(Func<Task> f, TimeSpan? timeout = null) =>
            Pump(() => { var task = f(); Wait(task, timeout); return task; }).GetAwaiter().GetResult();

        public static T Run<T>(Func<Task<T>> f, TimeSpan? timeout = null) =>
            Pump(() => { var task = f(); Wait(task, timeout); return task; }).GetAwaiter().GetResult();

        internal static long Now => Clock.ElapsedMilliseconds;

        internal static bool OnMainThread => pumpingThread == null || pumpingThread == Thread.CurrentThread;

        internal static void Post(Action action)
        {
            lock (Actions) Actions.Enqueue(action);
            Wake.Set();
        }

        internal static void AddTimer(TimeSpan interval, Func<bool> callback)
        {
            var ms = (long)interval.TotalMilliseconds;
            lock (Actions) Timers.Add(new Timer { Due = Now + ms, Interval = ms, Callback = callback });
            Wake.Set();
        }

        internal static void WakeUp() => Wake.Set();

        static T Pump<T>(Func<T> body)
        {
            lock (PumpLock)
            {
                var oldThread = pumpingThread;
                var oldContext = SynchronizationContext.Current;
                pumpingThread = Thread.CurrentThread;
                SynchronizationContext.SetSynchronizationContext(Context);
                try { return body(); }
                finally
                {
                    pumpingThread = oldThread;
                    SynchronizationContext.SetSynchronizationContext(oldContext);
                }
            }
        }

        static void Wait(Task task, TimeSpan? timeout)
        {
            var limit = timeout ?? TimeSpan.FromMinutes(2);
            var watch = Stopwatch.StartNew();
            task.ContinueWith(_ => Wake.Set(), TaskContinuationOptions.ExecuteSynchronously);
            while (!task.IsCompleted)
            {
                if (Step())
                    continue;
                if (limit != Timeout.InfiniteTimeSpan && watch.Elapsed > limit)
                    throw new TimeoutException($"The main-thread task did not finish within {limit}.");
                long wait = Ticker.On ? 16 : 100;
                lock (Actions)
                    foreach (var timer in Timers)
                        wait = Math.Min(wait, timer.Due - Now);
                Wake.WaitOne((int)Math.Max(wait, 1));
            }
        }

        // Runs one piece of due work: a queued action, else the earliest due timer, else a ticker signal.
        static bool Step()
        {
            Action action = null;
            Timer timer = null;
            lock (Actions)
            {
                if (Actions.Count > 0)
                    action = Actions.Dequeue();
                else if ((timer = Timers.Where(t => t.Due <= Now).OrderBy(t => t.Due).FirstOrDefault()) != null)
                    Timers.Remove(timer);
            }
            if (action != null)
                action();
            else if (timer != null)
            {
                if (timer.Callback())
                {
                    timer.Due = Now + timer.Interval;
                    lock (Actions) Timers.Add(timer);
                }
            }
            else if (Ticker.Due)
                Ticker.Tick();
            else
                return false;
            return true;
        }

        sealed class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Platform.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (OnMainThread)
                    d(state);
                else
                    Device.InvokeOnMainThreadAsync(() => d(state)).Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    // Animation ticker: its signals are sent by the main-thread pump about every 16 ms while enabled.
    sealed class MainTicker : Ticker
    {
        long last;
        internal bool On;
        internal bool Due => On && Platform.Now - last >= 16;

        protected override void EnableTimer()
        {
            last = Platform.Now;
            On = true;
            Platform.WakeUp();
        }

        protected override void DisableTimer() => On = false;

        internal void Tick()
        {
            last = Platform.Now;
            SendSignals();
        }
    }

    sealed class Services : IPlatformServices
    {
        static readonly HttpClient Http = new HttpClient();

        public bool IsInvokeRequired => !Platform.OnMainThread;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Platform.Post(action);
        public Ticker CreateTicker() => Platform.Ticker;
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri, cancellationToken);
        // Only a renderer's image cache asks for it; there is none here.
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no image cache without a renderer");
        public void OpenUriAction(Uri uri) => Console.WriteLine($"open {uri}");
        public void StartTimer(TimeSpan interval, Func<bool> callback) => Platform.AddTimer(interval, callback);
        public void QuitApplication() { }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Medium => 17, NamedSize.Large => 22,
            NamedSize.Body => 16, NamedSize.Title => 24, NamedSize.Subtitle => 16, NamedSize.Caption => 12,
            _ => 14,
        };

        // No renderer measures here: a view is as big as it asks, else a small fixed size.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(view.WidthRequest >= 0 ? view.WidthRequest : 40, view.HeightRequest >= 0 ? view.HeightRequest : 40));
    }

    sealed class Info : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    sealed class Resources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    // Application.Properties as a JSON file: key -> [type code, invariant text], so values keep their types.
    sealed class Deserializer : IDeserializer
    {
        static string FilePath => Path.Combine(Platform.DataDirectory, "PropertyStore.json");

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = new Dictionary<string, object>();
            if (File.Exists(FilePath))
                foreach (var entry in JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(FilePath)))
                    properties[entry.Key] = Read(Enum.Parse<TypeCode>(entry.Value[0]), entry.Value[1]);
            return Task.FromResult(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            var stored = properties.ToDictionary(p => p.Key, p => Write(p.Key, p.Value));
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(stored));
            File.Move(temp, FilePath, true);
            return Task.CompletedTask;
        }

        static object Read(TypeCode type, string text) => type switch
        {
            TypeCode.Empty => null,
            TypeCode.DateTime => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            _ => Convert.ChangeType(text, type, CultureInfo.InvariantCulture),
        };

        static string[] Write(string key, object value)
        {
            var type = Convert.GetTypeCode(value);
            if (type == TypeCode.Object || type == TypeCode.DBNull)
                throw new NotSupportedException($"Application property '{key}' has a type ({value.GetType()}) that is not kept.");
            var text = value is DateTime date ? date.ToString("O", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            return new[] { type.ToString(), text };
        }
    }
}
