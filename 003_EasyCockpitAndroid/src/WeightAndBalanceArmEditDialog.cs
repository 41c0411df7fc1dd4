using Android.App;
using Android.Text;

namespace EasyCockpitAndroid
{
  [Activity(Label = "Arm Edit")]
  public class WeightAndBalanceArmEditDialog : DialogViewController
  {
    private EntryElement _description = null!;
    private EntryElement _arm = null!;

    /// <summary>
    /// The caller sets these statics before starting this activity. They are read in GetElements
    /// and when the caller gets its result.
    /// </summary>
    public static EasyCore.WeightAndBalanceEntry WbEntry = null!;
    public static bool ShowDelete;

    public enum EditOperation
    {
      Edit,
      Add,
      Delete
    }

    public static EditOperation OperationType;

    protected override List<Element?> GetElements()
    {
      _description = new EntryElement("Description", WbEntry.Description, InputTypes.TextFlagNoSuggestions | InputTypes.ClassText, null);
      _arm = new EntryElement("Arm", WbEntry.Arm.ToString("F1"), InputTypes.ClassNumber | InputTypes.NumberFlagDecimal | InputTypes.NumberFlagSigned, null);

      List<Element?> elements = new List<Element?>();
      elements.Add(_description);
      elements.Add(_arm);
      if (ShowDelete)
      {
        elements.Add(new CategoryElement(""));
        elements.Add(new StringElement("Delete Entry", OnDeleteEntry));
      }
      return elements;
    }

    /// <summary>
    /// Leaving by Delete skips OnBackPressed, so typed changes are never copied into WbEntry.
    /// </summary>
    private void OnDeleteEntry()
    {
      OperationType = EditOperation.Delete;
      Finish();
    }

    public override void OnBackPressed()
    {
      // The fields are copied into WbEntry before base.OnBackPressed ends the activity, so the
      // caller sees the edited values. The arm is shown to a tenth, so it is copied only when
      // its text was changed, and an arm of more decimals is kept.
      WbEntry.Description = _description.Value!;
      if (_arm.Value != WbEntry.Arm.ToString("F1"))
        WbEntry.Arm = EasyCore.Utils.DoubleParse(_arm.Value!);
      OperationType = ShowDelete ? EditOperation.Edit : EditOperation.Add;
      base.OnBackPressed();
    }
  }
}
