/*
 * Shows a caption and a value text side by side in a row that runs an optional action on tap. The
 * three constructors differ only in which of caption and value they set; any text left unset stays
 * an empty string. Caption and Value use the _initial fields until InitView binds the two
 * TextViews, and the widgets after that. Save writes both texts under separate keys per element
 * index when a view exists, and restore fills the _initial fields so the next InitView shows them.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace EasyCockpitAndroid
{
  public class NavigationElement : Element
  {
    private TextView _captionTextView;
    private TextView _valueTextView;
    /// <summary>
    /// The empty-string defaults cover constructors that don't set caption or value.
    /// </summary>
    private string _initialCaption = "";
    private string _initialValue = "";

    public NavigationElement(Action onClick = null)
      : base(Resource.Layout.NavigationElement)
    {
      _onClick = onClick;
    }

    public NavigationElement(string caption, Action onClick = null)
      : base(Resource.Layout.NavigationElement)
    {
      _initialCaption = caption;
      _onClick = onClick;
    }

    public NavigationElement(string caption, string value, Action onClick = null)
      : base(Resource.Layout.NavigationElement)
    {
      _initialCaption = caption;
      _initialValue = value;
      _onClick = onClick;
    }

    protected override void InitView()
    {
      _captionTextView = _view.FindViewById<TextView>(Resource.Id.labelCaption);
      _valueTextView = _view.FindViewById<TextView>(Resource.Id.value_text);
      _captionTextView.Text = _initialCaption;
      _valueTextView.Text = _initialValue;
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

    public string Value
    {
      get
      {
        if (_valueTextView != null)
          return _valueTextView.Text;
        return _initialValue;
      }
      set
      {
        if (_valueTextView != null)
          _valueTextView.Text = value;
        else
          _initialValue = value;
      }
    }


    const string CaptionBundleKeyPrefix = "NavigationElement-Caption";
    const string ValueBundleKeyPrefix = "NavigationElement-Value";

    /// <summary>
    /// Skipped for a row that was never shown, so restoring then keeps its constructor texts.
    /// </summary>
    public override void SaveInstanceState(Bundle savedInstanceState, int id)
    {
      if (_view != null)
      {
        savedInstanceState.PutCharSequence(GenerateBundleKey(CaptionBundleKeyPrefix, id), Caption);
        savedInstanceState.PutCharSequence(GenerateBundleKey(ValueBundleKeyPrefix, id), Value);
      }
    }

    public override void RestoreInstanceState(Bundle savedInstanceState, int id)
    {
      var caption = savedInstanceState.GetCharSequence(GenerateBundleKey(CaptionBundleKeyPrefix, id));
      if (caption != null)
      {
        _initialCaption = caption;
      }
      // Each key is checked on its own, so a saved caption is restored even when no value was
      // saved.
      var value = savedInstanceState.GetCharSequence(GenerateBundleKey(ValueBundleKeyPrefix, id));
      if (value != null)
      {
        _initialValue = value;
      }
    }
  }
}
