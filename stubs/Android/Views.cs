// Stands in for Android (Mono.Android): the window, the display with its metrics and a context's
// resources (configuration and display metrics); it is not the real one. The screen is
// Display.Screen, which the host or a test sets (a phone of 1080 x 2340 pixels at density 2.75
// unless set); a context's resources take its metrics when first asked for.
using System;

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80 }

    public class Window
    {
        public WindowManagerFlags Flags { get; private set; }

        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    public class Display
    {
        /// <summary>Stand-in setting: the device's screen.</summary>
        public static Util.DisplayMetrics Screen { get; } = new Util.DisplayMetrics { WidthPixels = 1080, HeightPixels = 2340, Density = 2.75f, ScaledDensity = 2.75f };

        public void GetMetrics(Util.DisplayMetrics outMetrics) => outMetrics.SetTo(Screen);
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        public float Density { get; set; }
        public float ScaledDensity { get; set; }
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }

        public void SetTo(DisplayMetrics o)
        {
            Density = o.Density;
            ScaledDensity = o.ScaledDensity;
            WidthPixels = o.WidthPixels;
            HeightPixels = o.HeightPixels;
        }
    }
}

namespace Android.Content.Res
{
    public class Configuration
    {
        public float FontScale { get; set; } = 1;
    }

    public class Resources
    {
        public Resources() { DisplayMetrics.SetTo(Views.Display.Screen); }

        public Configuration Configuration { get; } = new Configuration();

        public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();
    }
}
