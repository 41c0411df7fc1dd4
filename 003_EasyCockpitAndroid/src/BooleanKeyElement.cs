/*
 * Adds a settable Key string to BooleanElement for telling rows apart. Key is never written to or
 * read from instance state.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;
using EasyCore;

namespace EasyCockpitAndroid
{
  public class BooleanKeyElement : BooleanElement
  {
    public BooleanKeyElement(string caption, bool value, string key)
      : base(caption, value)
    {
      Key = key;
    }

    public string Key { get; set; }
  }
}
