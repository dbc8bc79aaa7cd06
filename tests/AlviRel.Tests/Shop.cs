// The shop server stand-in, started once for the test run on a copy of its data folder, and a
// fresh Forms Application with no stored properties for each test that needs one.
using System.IO;
using Xamarin.Forms;

namespace AlviRel.Tests
{
    static class Shop
    {
        static ShopServer.Server _server;

        public static string DataDirectory { get; } = Path.Combine(TestSetup.Root, "ShopData");

        public static void Start()
        {
            if (_server != null)
                return;
            foreach (var file in Directory.GetFiles(ShopServer.Server.DefaultDataDirectory, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(DataDirectory, Path.GetRelativePath(ShopServer.Server.DefaultDataDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            _server = ShopServer.Server.Start(DataDirectory);
        }

        /// <summary>A new Application whose properties start empty.</summary>
        public static Application NewApplication()
        {
            var app = new Application();
            app.Properties.Clear();
            Application.Current = app;
            return app;
        }
    }
}
