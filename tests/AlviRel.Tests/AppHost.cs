// Starts the App as the Android head does: audio output, the platform's services registered, a
// new App with OnStart; the shop server stand-in runs. Application.Properties start empty unless
// keepProperties (a restart).
using System.IO;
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

        public static App Start(bool keepProperties = false)
        {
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
