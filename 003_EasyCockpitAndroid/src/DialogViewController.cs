/*
 * Base activity for screens built from a list of elements. OnCreate inflates _layoutResourceID,
 * asks the subclass for its elements through GetElements, and hands them to a DialogListController
 * together with the saved bundle and SelectableElements. A subclass must set _layoutResourceID
 * before base.OnCreate runs.
 */
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace EasyCockpitAndroid
{
  public class DialogViewController : ThemeBaseActivity
  {
    protected int _layoutResourceID = Resource.Layout.SettingsView;
    DialogListController _dlc;

    protected override void OnCreate(Bundle savedInstanceState)
    {
      base.OnCreate(savedInstanceState);

      SetContentView(_layoutResourceID);
      // Arguments are evaluated left to right. A SelectableElements value set inside GetElements,
      // as DirectTo does, is therefore already in place when it is passed.
      _dlc = new DialogListController(this, FindViewById<ListView>(Resource.Id.ListView), GetElements(), savedInstanceState, SelectableElements);
    }

    protected virtual List<Element> GetElements()
    {
      return null;
    }

    protected List<Element> Elements()
    {
      return _dlc.Elements();
    }

    /// <summary>
    /// Saves the base state first, then each element's state through the controller.
    /// </summary>
    protected override void OnSaveInstanceState(Bundle outState)
    {
      base.OnSaveInstanceState(outState);
      _dlc.SaveInstanceState(outState);
    }

    protected void Reload()
    {
      _dlc.Reload(this, GetElements());
    }

    protected void Reload(List<Element> elements)
    {
      _dlc.Reload(this, elements);
    }


    protected bool SelectableElements { get; set; }

    protected Element SelectedElement
    {
      get
      {
        return _dlc.SelectedElement;
      }
    }
  }
}
