/*
 * Base activity that applies the app's chosen theme and keeps the screen on while the
 * DisableScreenLock setting is on.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace EasyCockpitAndroid
{
  public class ThemeBaseActivity : Activity
  {
    protected override void OnCreate(Bundle savedInstanceState)
    {
      // The theme is set before base.OnCreate, so views created afterwards use it.
      SetTheme((base.Application as EasyCockpitApp).ThemeResourceId);
      base.OnCreate(savedInstanceState);
      if (EasyCore.Settings.GetInstance().DisableScreenLock)
        base.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
    }
    protected override void OnResume()
    {
      base.OnResume();
      // Checked again on every resume, so a setting changed elsewhere takes effect here. Clearing
      // the flag undoes the one OnCreate may have added.
      if (EasyCore.Settings.GetInstance().DisableScreenLock)
        base.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
      else
        base.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
    }
  }
}
