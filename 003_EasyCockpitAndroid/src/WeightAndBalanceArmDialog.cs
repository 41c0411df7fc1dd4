/*
 * Lists the weight and balance entries from the settings and opens an edit dialog for a tapped
 * entry or a new one. The two screens share state through the edit dialog's static fields: WbEntry
 * and ShowDelete are set before the dialog starts, and OperationType is read back when it returns,
 * after which the list is rebuilt.
 */
using Android.App;
using Android.Content;
using EasyCore;

namespace EasyCockpitAndroid
{
  [Activity(Label = "Arm Editing")]
  public class WeightAndBalanceArmDialog : DialogViewController
  {
    protected override List<Element?> GetElements()
    {
      Settings settings = Settings.GetInstance();
      List<Element?> elements = new List<Element?>();
      foreach (var wb in settings.WeightAndBalanceEntries())
        AddEntry(elements, wb);

      elements.Add(new CategoryElement(""));
      elements.Add(new StringElement("Add Entry", OnAddEntry));

      return elements;
    }

    private void AddEntry(List<Element?> elements, WeightAndBalanceEntry wb)
    {
      // The arm is shown to one decimal, so 85.24 appears as 85.2.
      elements.Add(new NavigationElement(wb.Description, wb.Arm.ToString("F1"), () => OnElementTapped(wb)));
    }

    private void OnElementTapped(WeightAndBalanceEntry wbEntry)
    {
      WeightAndBalanceArmEditDialog.WbEntry = wbEntry;
      WeightAndBalanceArmEditDialog.ShowDelete = true;
      StartActivityForResult(typeof(WeightAndBalanceArmEditDialog), 101);
    }

    private void OnAddEntry()
    {
      // A blank entry, which reaches the settings only if the dialog reports Add.
      WeightAndBalanceArmEditDialog.WbEntry = new WeightAndBalanceEntry("", 0, 0);
      WeightAndBalanceArmEditDialog.ShowDelete = false;
      StartActivityForResult(typeof(WeightAndBalanceArmEditDialog), 101);
    }

    protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
      // The result code and data are unused, and Edit makes no settings call here.
      switch (WeightAndBalanceArmEditDialog.OperationType)
      {
        case WeightAndBalanceArmEditDialog.EditOperation.Add:
          {
            EasyCore.Settings.GetInstance().AddWeightAndBalanceEntry(WeightAndBalanceArmEditDialog.WbEntry);
            break;
          }
        case WeightAndBalanceArmEditDialog.EditOperation.Delete:
          {
            EasyCore.Settings.GetInstance().DeleteWeightAndBalanceEntry(WeightAndBalanceArmEditDialog.WbEntry);
            break;
          }
      }

      Reload();
    }
  }
}
