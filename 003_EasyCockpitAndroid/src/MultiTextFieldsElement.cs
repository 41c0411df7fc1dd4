/*
 * Shows several text views from a caller-chosen layout, addresses them by view id, and keeps their
 * texts across view creation and restarts. _fieldIDs, _textViews and _initialValues are parallel
 * arrays that share the same index. GetField and SetField map a view id to that index, then use
 * the widget once InitView has bound it and the pending value before that.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace EasyCockpitAndroid
{
  public class MultiTextFieldsElement : Element
  {
    private int[] _fieldIDs;
    private TextView[] _textViews;
    private string[] _initialValues;


    public MultiTextFieldsElement(int layoutID, int[] fieldIDs, string[] initialValues = null)
      : base(layoutID)
    {
      _fieldIDs = fieldIDs;
      _textViews = new TextView[_fieldIDs.Length];
      // Null or empty input is replaced with one empty string per field. A non-empty array is used
      // as given and needs at least one entry per field id, because InitView reads one value per
      // field.
      if (initialValues == null || initialValues.Length == 0)
      {
        _initialValues = new string[_fieldIDs.Length];
        for (int i = 0; i < _fieldIDs.Length; i++)
          _initialValues[i] = "";
      }
      else
      {
        _initialValues = initialValues;
      }
    }

    protected override void InitView()
    {
      for (int i = 0; i < _fieldIDs.Length; i++)
      {
        _textViews[i] = _view.FindViewById<TextView>(_fieldIDs[i]);
        _textViews[i].Text = _initialValues[i];
        // Bold is read only here, so a change affects views bound afterwards.
        if (Bold)
          _textViews[i].SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
      }
    }

    public bool Bold { get; set; }

    public string GetField(int fieldID)
    {
      int idx = FirstFieldIndex(fieldID);
      if (_textViews[idx] != null)
        return _textViews[idx].Text;
      return _initialValues[idx];
    }
    public void SetField(int fieldID, string value)
    {
      int idx = FirstFieldIndex(fieldID);
      if (_textViews[idx] != null)
        _textViews[idx].Text = value;
      else
        _initialValues[idx] = value;
    }


    /// <summary>
    /// Returns the first position whose id equals match, or -1 when no id matches.
    /// </summary>
    private int FirstFieldIndex(int match)
    {
      for (int i = 0; i < _fieldIDs.Length; i++)
        if (_fieldIDs[i] == match)
          return i;
      return -1;
    }


    const string BundleKeyPrefix = "MultiTextFieldsElement-Field";

    public override void SaveInstanceState(Bundle savedInstanceState, int id)
    {
      if (_view != null)
      {
        // Each key appends the field position to the prefix; field 2, for example, uses
        // MultiTextFieldsElement-Field2. That prefix is then passed with the element index.
        for (int i = 0; i < _fieldIDs.Length; i++)
          savedInstanceState.PutCharSequence(GenerateBundleKey(BundleKeyPrefix + i.ToString(), id), GetField(_fieldIDs[i]));
      }
    }

    public override void RestoreInstanceState(Bundle savedInstanceState, int id)
    {
      for (int i = 0; i < _fieldIDs.Length; i++)
      {
        var value = savedInstanceState.GetCharSequence(GenerateBundleKey(BundleKeyPrefix + i.ToString(), id));
        if (value != null)
        {
          _initialValues[i] = value;
        }
      }
    }
  }
}
