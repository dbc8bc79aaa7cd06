// Starts the App as the Android head does: audio output, the platform's services registered, a
// new App with OnStart; the shop server stand-in runs. Application.Properties start empty unless
// keepProperties (a restart). The work that the start of the App before began (the download list, then
// notices and pushes 3 s later) ends first.
using System;
using System.IO;
using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.Data.Interface;
using AlviRel.Data.MusicLibrary;
using AlviRel.Droid;
using AlviRel.Droid.Model;
using AlviRel.Model.Metadata;
using AlviRel.Model.WMMediaPlayer;
using Dependency.Droid.Services;
using Xamarin.Forms;

namespace AlviRel.Tests
{
    static class AppHost
    {
        static bool _audio;
        static DateTime _started;

        public static void Settle()
        {
            var left = _started.AddSeconds(4.5) - DateTime.Now;
            if (left > TimeSpan.Zero)
                FormsPlatform.Platform.Run(() => Task.Delay(left));
            _started = DateTime.Now;
        }

        public static App Start(bool keepProperties = false)
        {
            Settle();
            Shop.Start();
            if (!_audio)
            {
                WMMediaPlayer.SetupAudioEnvironment();
                _audio = true;
            }
            DependencyService.Register<IMusicLibrary, MusicLibrary>();
            DependencyService.Register<IStorage, StorageAndroid>();
            DependencyService.Register<IMetadataReader, AndroidMetadataReader>();
            MusicLibrary.AppContext = Android.App.Application.Context;
            MetadataReader.Instance = new AndroidMetadataReader();
            Directory.CreateDirectory(MusicManager.MusicDirectory);
            var app = new App();
            Application.Current = app;
            if (!keepProperties)
                app.Properties.Clear();
            app.SendStart();
            return app;
        }

        public static MainPage Page => (MainPage)Application.Current.MainPage;
    }
}
