/*
 * Shows a caption next to a check box in a list row, and keeps the caption and checked state when
 * the view is created and when the activity restarts. Until InitView binds the inflated layout's
 * widgets, Caption and Value read and write the _initial fields. After that, they go straight to
 * the TextView and CheckBox. SaveInstanceState writes both values under keys built from the
 * element's index, but only once _view exists. RestoreInstanceState puts the saved values back
 * into the _initial fields, so the next InitView shows them.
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
  public class BooleanElement : Element
  {
    TextView _captionTextView;
    CheckBox _checkView;


    public BooleanElement(bool value = false)
      : base(Resource.Layout.BooleanElement)
    {
      _initalValue = value;
    }

    public BooleanElement(string caption, bool value = false)
      : base(Resource.Layout.BooleanElement)
    {
      _initialCaption = caption;
      _initalValue = value;
    }

    /// <summary>
    /// Reads _view, so it can only run once the layout has been inflated. It copies the pending
    /// caption and state into the widgets, and from then on the widgets hold the live values.
    /// </summary>
    protected override void InitView()
    {
      _captionTextView = _view.FindViewById<TextView>(Resource.Id.labelCaption);
      _captionTextView.Text = _initialCaption;
      _checkView = _view.FindViewById<CheckBox>(Resource.Id.value_text);
      _checkView.Checked = _initalValue;
    }

    public string Caption
    {
      get
      {
        if (_captionTextView != null) 
          return _captionTextView.Text;
        return _initialCaption;
      }
      set
      {
        if (_captionTextView != null)
          _captionTextView.Text = value;
        else
          _initialCaption = value;
      }
    }

    public bool Value
    {
      get
      {
        if (_checkView != null) 
          return _checkView.Checked;
        return _initalValue;
      }
      set
      {
        if (_checkView != null)
          _checkView.Checked = value;
        else
          _initalValue = value;
      }
    }

    const string CaptionBundleKeyPrefix = "BooleanElement-Caption";
    const string ValueBundleKeyPrefix = "BooleanElement-Value";

    private string _initialCaption = "";
    private bool _initalValue;

    /// <summary>
    /// Does nothing before a view exists, so an element that was never shown writes no keys, and
    /// restoring leaves its constructor values in place.
    /// </summary>
    public override void SaveInstanceState(Bundle savedInstanceState, int id)
    {
      if (_view != null)
      {
        savedInstanceState.PutCharSequence(GenerateBundleKey(CaptionBundleKeyPrefix, id), Caption);
        savedInstanceState.PutBoolean(GenerateBundleKey(ValueBundleKeyPrefix, id), Value);
      }
    }

    public override void RestoreInstanceState(Bundle savedInstanceState, int id)
    {
      var caption = savedInstanceState.GetCharSequence(GenerateBundleKey(CaptionBundleKeyPrefix, id));
      if (caption != null)
      {
        _initialCaption = caption;
      }
      // ContainsKey guards the read because Bundle.GetBoolean returns false for a missing key.
      // Without the check, a true initial value would be overwritten with false.
      if (savedInstanceState.ContainsKey(GenerateBundleKey(ValueBundleKeyPrefix, id)))
      {
        _initalValue = savedInstanceState.GetBoolean(GenerateBundleKey(ValueBundleKeyPrefix, id));
      }
    }
  }
}
