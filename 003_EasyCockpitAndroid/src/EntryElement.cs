/*
 * A string row whose tap opens a dialog with a text field for editing its value. The field uses
 * the given input type and, when digits is set, accepts only those characters. Pressing Ok writes
 * the text to Value and raises ValueChanged only if the text differs from the value when the
 * dialog opened, or if forceUpdate is set. Cancel changes nothing.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Text;
using Android.Text.Method;
using Android.Content;

namespace EasyCockpitAndroid
{
  public class EntryElement : StringElement
  {
    public EntryElement(string caption, string value, 
      InputTypes keyboardType = InputTypes.ClassText | InputTypes.TextFlagNoSuggestions, string digits = null, bool forceUpdate = false, string alertCaption = null)
      : base(caption, value)
    {
      _keyboardType = keyboardType;
      _digits = digits;
      _forceUpdate = forceUpdate;
      _alertCaption = alertCaption;
    }

    private InputTypes _keyboardType;
    private string _digits;
    private bool _forceUpdate;
    private string _alertCaption;

    public new event Action ValueChanged;
    protected virtual void OnValueChanged()
    {
      if (ValueChanged != null)
        ValueChanged();
    }

    public override void OnClick()
    {
      // Builds the dialog from the row view's context, so the element's view must exist when a tap
      // arrives.
      AlertDialog.Builder alert = new AlertDialog.Builder(_view.Context);
      if (_alertCaption == null)
        alert.SetTitle(Caption);
      else
        alert.SetTitle(_alertCaption);
      EditText edit = new EditText(_view.Context);
      edit.InputType = _keyboardType;
      if (_digits != null)
      {
        edit.KeyListener = DigitsKeyListener.GetInstance(_digits);
      }
      edit.Text = Value;
      // Captured before the dialog opens, so the Ok handler compares the edited text against the
      // starting value.
      string originalValue = Value;
      alert.SetView(edit);
      alert.SetNegativeButton("Cancel", delegate { return; });
      alert.SetPositiveButton("Ok", delegate
      {
        if ((edit.Text != originalValue) || _forceUpdate)
        {
          Value = edit.Text;
          OnValueChanged();
        }
      });
      alert.Show();
    }
  }
}
