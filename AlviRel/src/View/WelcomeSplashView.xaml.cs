/*
 * Two splash views, narrow and wide, share a base that raises ShouldDisappear 1.5 seconds after
 * each appearance so that a subscriber can remove the splash.
 */
using System;
using System.Threading.Tasks;
using CalneZa.View;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View
{
  public partial class WelcomeSplashView : WelcomeSplashViewBase
  {
    public WelcomeSplashView()
    {
      InitializeComponent();
    }
  }

  public class WelcomeSplashViewBase : DSNavigationView
  {
    public event EventHandler ShouldDisappear;

    public override void OnAppear()
    {
      base.OnAppear();

      // Fires once per OnAppear call, with null event args; if nothing is subscribed when the
      // delay ends, the signal is lost.
      Task.Delay(1500).ContinueWith (t => ShouldDisappear?.Invoke(this, null));
    }
  }

  public partial class WelcomeSplashViewWidescreen : WelcomeSplashViewBase
  {
    public WelcomeSplashViewWidescreen()
    {
      InitializeComponent();
    }
  }
}
