/*
 * Shows a caption in a multi-line row layout and runs an optional action on tap. Caption writes go
 * to _initialCaption until InitView binds the TextView, and to the widget after that. The caption
 * is saved by element index once a view exists, and restored into _initialCaption for the next
 * InitView.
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
using Android.Util;
using EasyCore;
using Java.Lang;

namespace EasyCockpitAndroid
{
  public class MultilineElement : Element
  {
    /// <summary>
    /// Protected so subclasses can reach the bound TextView. It stays null until InitView runs.
    /// </summary>
    protected TextView _captionTextView;


    public MultilineElement(string caption, Action onClick = null)
      : base(Resource.Layout.MultilineElement)
    {
      _initialCaption = caption;
      _onClick = onClick;
    }

    protected override void InitView()
    {
      _captionTextView = _view.FindViewById<TextView>(Resource.Id.labelCaption);
      _captionTextView.Text = _initialCaption;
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

    const string CaptionBundleKeyPrefix = "MultilineElement-Caption";
    private string _initialCaption = "";

    public override void SaveInstanceState(Bundle savedInstanceState, int id)
    {
      if (_view != null)
      {
        savedInstanceState.PutCharSequence(GenerateBundleKey(CaptionBundleKeyPrefix, id), Caption);
      }
    }

    /// <summary>
    /// A missing key leaves the constructor caption in place.
    /// </summary>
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
