// Stands in for the Android system that runs the app on a device; it is not the real one. It does
// the host's part and no more: the stand-ins' folders (data folder: --data DIR, else ~/.alvirel-host),
// the app process (WowApplication.OnCreate), the launcher activity with its intent (ACTION_VIEW of the
// link given as argument, else the launcher's ACTION_MAIN) through create, start and resume; then it
// runs the main thread and prints the screen shown whenever it changes. Typed lines act as the
// device: back, sleep, resume, open <link> (a new intent), quit (also at the end of input).
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlviRel;
using AlviRel.Droid;
using Android.App;
using Android.Content;
using Android.Provider;
using Xamarin.Forms;

namespace AndroidHost
{
    public static class Program
    {
        static readonly Instrumentation system = new Instrumentation();
        static MainActivity activity;
        static bool stopped;

        public static void Main(string[] args)
        {
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alvirel-host"), link = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length)
                    data = args[++i];
                else
                    link = args[i];
            }
            Context.DataDirectory = Path.Combine(data, "internal");
            Context.ExternalStorageDirectory = Path.Combine(data, "sdcard");
            MediaStore.MusicFolder = Directory.CreateDirectory(Path.Combine(data, "Music")).FullName;
            Console.WriteLine($"host: data in {Path.GetFullPath(data)}; music from {MediaStore.MusicFolder}");

            FormsPlatform.Platform.Run(async () =>
            {
                new WowApplication().OnCreate();
                activity = new MainActivity { Intent = link == null ? new Intent(Intent.ActionMain).AddCategory(Intent.CategoryLauncher) : Open(link) };
                system.CallActivityOnCreate(activity, null);
                system.CallActivityOnStart(activity);
                system.CallActivityOnResume(activity);

                var quit = new TaskCompletionSource<bool>();
                string shown = null;
                Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
                {
                    var page = Xamarin.Forms.Application.Current.MainPage as MainPage;
                    var view = page?.Container.CurrentView;
                    var screen = view == null ? "none" : $"{view.GetType().Name} \"{view.Title}\"" + (page.HasModalView ? " with a dialog" : "");
                    if (screen != shown)
                        Console.WriteLine("screen: " + (shown = screen));
                    return !quit.Task.IsCompleted;
                });
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        var command = line.Trim();
                        Device.BeginInvokeOnMainThread(() => Do(command, quit));
                    }
                    Device.BeginInvokeOnMainThread(() => Do("quit", quit));
                }) { IsBackground = true }.Start();
                await quit.Task;
            }, Timeout.InfiniteTimeSpan);
        }

        static Intent Open(string link) => new Intent(Intent.ActionView, Android.Net.Uri.Parse(link));

        static void Do(string command, TaskCompletionSource<bool> quit)
        {
            if (quit.Task.IsCompleted)
                return;
            if (command == "back")
                activity.OnBackPressed();
            else if (command == "sleep")
                Sleep();
            else if (command == "resume" && stopped)
            {
                system.CallActivityOnRestart(activity);
                system.CallActivityOnStart(activity);
                system.CallActivityOnResume(activity);
                stopped = false;
            }
            else if (command.StartsWith("open "))
                system.CallActivityOnNewIntent(activity, Open(command.Substring(5).Trim()));
            else if (command != "quit" && command != "resume" && command != "")
                Console.WriteLine("host: commands are back, sleep, resume, open <link>, quit");
            if (command == "quit" || activity.IsFinishing)
            {
                Sleep();
                Console.WriteLine("host: the app has ended");
                quit.TrySetResult(true);
            }
        }

        static void Sleep()
        {
            if (stopped)
                return;
            system.CallActivityOnPause(activity);
            system.CallActivityOnStop(activity);
            stopped = true;
        }
    }
}
