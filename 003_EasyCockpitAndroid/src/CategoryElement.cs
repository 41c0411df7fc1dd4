/*
 * Renders a section heading using the platform's preference-category layout; DirectTo uses it to
 * group rows. Caption reads and writes _initialCaption until InitView binds the title TextView,
 * then the widget. Save and restore carry the caption through the bundle under the element's
 * index.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace EasyCockpitAndroid
{
  public class CategoryElement : Element
  {
    public CategoryElement(string caption = "")
      : base(Android.Resource.Layout.PreferenceCategory)
    {
      _initialCaption = caption;
    }

    protected override void InitView()
    {
      _captionTextView = _view.FindViewById<TextView>(Android.Resource.Id.Title);
      _captionTextView.Text = _initialCaption;
      // Changes only the top padding, to 30 pixels, which puts space above each heading. The left,
      // right and bottom padding stay as the layout defines them.
      _captionTextView.SetPadding(_captionTextView.PaddingLeft, 30, _captionTextView.PaddingRight, _captionTextView.PaddingBottom);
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

    private TextView _captionTextView;

    const string CaptionBundleKeyPrefix = "CategoryElement-Caption";
    /// <summary>
    /// Set by every constructor call, whose default argument is an empty string.
    /// </summary>
    private string _initialCaption;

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
