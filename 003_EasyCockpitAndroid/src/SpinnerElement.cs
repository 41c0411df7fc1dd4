/*
 * Shows a caption with a drop-down of string choices, and raises SelectionChanged when the user
 * picks a different entry. The constructor chooses between a dropdown layout and a dialog layout.
 * InitView binds the caption and the Spinner, then fills the spinner through SetupValuesAdapter,
 * which also resets the last notified index to the starting selection. Reload swaps the choices
 * and the selection, applying them at once if the view exists and otherwise at the next InitView.
 * Caption and selection index are saved per element index and restored into the initial fields.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace EasyCockpitAndroid
{
  public class SpinnerElement : Element
  {   
    TextView _captionTextView;
    Spinner _spinner;


    public SpinnerElement(string caption, string[] values, int selectedIndex = 0, bool useDialogPopup = false)
      : base(useDialogPopup ? Resource.Layout.SpinnerElementDialog : Resource.Layout.SpinnerElement)
    {
      _initialCaption = caption;
      _initialSelectedIndex = selectedIndex;
      _spinnerValues = values;
    }

    protected override void InitView()
    {
      _captionTextView = _view.FindViewById<TextView>(Resource.Id.labelCaption);
      _captionTextView.Text = _initialCaption;
      _spinner = _view.FindViewById<Spinner>(Resource.Id.spinner);
      SetupValuesAdapter();
      // Unsubscribing first keeps a single handler when InitView runs again on the same Spinner.
      _spinner.ItemSelected -= ItemSelected;
      _spinner.ItemSelected += ItemSelected;
    }

    private void SetupValuesAdapter()
    {
      ArrayAdapter<string> spinnerArrayAdapater = 
                      new ArrayAdapter<string>(_view.Context, Resource.Layout.SpinnerItem,  _spinnerValues);
      spinnerArrayAdapater.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
      _spinner.Adapter = spinnerArrayAdapater;
      // The starting index is recorded first, so any ItemSelected event reporting that same index
      // is ignored. For example, starting at 2, a report of 2 raises nothing.
      _lastIndexNotification = _initialSelectedIndex;
      _spinner.SetSelection(_initialSelectedIndex);
    }

    public void Reload(string[] newValues, int selectedIndex = 0)
    {
      _spinnerValues = newValues;
      _initialSelectedIndex = selectedIndex;
      if (_view != null)
        SetupValuesAdapter();
    }

    int _lastIndexNotification;
    public new event Action SelectionChanged;
    /// <summary>
    /// Fires only when the position differs from the last reported index, and updates that index
    /// only while someone is subscribed. With no subscriber, the stored index stays where it was.
    /// </summary>
    protected virtual void OnSelectionChanged(int position)
    {
      if ((SelectionChanged != null) && (_lastIndexNotification != position))
      {
        _lastIndexNotification = position;
        SelectionChanged();
      }
    }

    private void ItemSelected(object sender, Spinner.ItemSelectedEventArgs e)
    {
      OnSelectionChanged(e.Position);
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

    public int SelectionIndex
    {
      get
      {
        if (_spinner != null)
          return _spinner.SelectedItemPosition;
        return _initialSelectedIndex;
      }
      set
      {
        if (_spinner != null)
          _spinner.SetSelection(value);
        else
          _initialSelectedIndex = value;
      }
    }

    int _initialSelectedIndex;
    string[] _spinnerValues;
    /// <summary>
    /// Looks up the selected text in the same array the adapter was built from, so the two stay in
    /// step after Reload.
    /// </summary>
    public string SelectionValue
    {
      get
      {
        return _spinnerValues[SelectionIndex];
      }
    }

    const string CaptionBundleKeyPrefix = "SpinnerElement-Caption";
    const string ValueBundleKeyPrefix = "SpinnerElement-SelectionIndex";
    private string _initialCaption = "";

    public override void SaveInstanceState(Bundle savedInstanceState, int id)
    {
      if (_view != null)
      {
        savedInstanceState.PutCharSequence(GenerateBundleKey(CaptionBundleKeyPrefix, id), Caption);
        savedInstanceState.PutInt(GenerateBundleKey(ValueBundleKeyPrefix, id), SelectionIndex);
      }
    }

    public override void RestoreInstanceState(Bundle savedInstanceState, int id)
    {
      var caption = savedInstanceState.GetCharSequence(GenerateBundleKey(CaptionBundleKeyPrefix, id));
      if (caption != null)
      {
        _initialCaption = caption;
      }
      // ContainsKey is needed because Bundle.GetInt returns 0 for a missing key. Without the
      // check, the restored selection would jump to the first item.
      if (savedInstanceState.ContainsKey(GenerateBundleKey(ValueBundleKeyPrefix, id)))
      {
        _initialSelectedIndex = savedInstanceState.GetInt(GenerateBundleKey(ValueBundleKeyPrefix, id));
      }
    }
  }
}
