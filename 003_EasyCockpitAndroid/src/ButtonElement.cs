/*
 * Shows a single button in a list row and runs an optional action when it is tapped. The caption
 * stays in _initialCaption until InitView binds the Button, after which Caption reads and writes
 * the widget. Save and restore carry the caption through the bundle, keyed by the element's index.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Text;
using Android.Graphics;
using Java.Lang;
using EasyCore;

namespace EasyCockpitAndroid
{
  public class ButtonElement : Element
  {
    Button _buttonView;


    public ButtonElement(string caption, Action onClick = null)
      : base(Resource.Layout.ButtonElement)
    {
      _initialCaption = caption;
      _onClick = onClick;
    }

    protected override void InitView()
    {
      _buttonView = _view.FindViewById<Button>(Resource.Id.button);
      _buttonView.Text = _initialCaption;
      // Removing the handler before adding it leaves exactly one subscription when InitView runs
      // again on the same Button, so one tap cannot run the action twice.
      _buttonView.Click -= OnButtonClick;
      _buttonView.Click += OnButtonClick;
    }

    /// <summary>
    /// With a null action, a tap does nothing.
    /// </summary>
    private void OnButtonClick(object sender, EventArgs e)
    {
      if (_onClick != null)
      {
        _onClick();
      }
    }
        
    public string Caption
    {
      get
      {
        if (_buttonView != null) 
          return _buttonView.Text;
        return _initialCaption;
      }
      set
      {
        if (_buttonView != null)
          _buttonView.Text = value;
        else
          _initialCaption = value;
      }
    }

    const string CaptionBundleKeyPrefix = "ButtonElement-Caption";
    private string _initialCaption = "";

    /// <summary>
    /// Skipped when no view was ever created, so restoring then keeps the constructor caption.
    /// </summary>
    public override void SaveInstanceState(Bundle savedInstanceState, int id)
    {
      if (_view != null)
      {
        savedInstanceState.PutCharSequence(GenerateBundleKey(CaptionBundleKeyPrefix, id), Caption);
      }
    }

    public override void RestoreInstanceState(Bundle savedInstanceState, int id)
    {
      var caption = savedInstanceState.GetCharSequence(GenerateBundleKey(CaptionBundleKeyPrefix, id));
      if (caption != null)
      {
        _initialCaption = caption;
      }
    }
  }
}
