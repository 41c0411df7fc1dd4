/*
 * Lets the user enter a weight for each weight-and-balance station from the settings. It shows
 * total weight, moment and centre-of-gravity arm, recalculated after every edit. Edits write back
 * into the entries and request a settings save. A row opens the arm editor, and returning from it
 * reloads the screen.
 */
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Text;

using EasyCore;

namespace EasyCockpitAndroid
{
    [Activity(Label = "Weight & Balance")]
    public class WeightAndBalanceDialog : DialogViewController
    {
        private StringElement _totalWeightElement;
        private StringElement _momentElement;
        private StringElement _cogArmElement;

        protected override List<Element> GetElements()
        {
            var elements = new List<Element>();

            foreach (WeightAndBalanceEntry wb in Settings.GetInstance().WeightAndBalanceEntries())
            {
                AddEntry(elements, wb);
            }

            // The three result rows must exist before Calculate runs, because it writes its
            // results into them.
            elements.Add(new CategoryElement(""));
            _totalWeightElement = new StringElement("Total Weight");
            _momentElement = new StringElement("Moment");
            _cogArmElement = new StringElement("CoG Arm");
            elements.Add(_totalWeightElement);
            elements.Add(_momentElement);
            elements.Add(_cogArmElement);
            Calculate();
            elements.Add(new CategoryElement(""));

            elements.Add(new NavigationElement("Edit Arm Entries", OnEditArmSettings));

            return elements;
        }

        private void AddEntry(List<Element> elements, WeightAndBalanceEntry wb)
        {
            // The label shows the description with the arm to one decimal, for example "Fuel
            // (40.0)". The weight is shown rounded to a whole number.
            EntryElement entry = new EntryElement(
                string.Format("{0} ({1})", wb.Description, wb.Arm.ToString("F1")),
                wb.Weight.ToString("F0"), InputTypes.ClassNumber, null);
            // Each lambda captures its own entry and wb, so an edit updates only that row's entry.
            entry.ValueChanged += () => EntryChanged(entry, wb);
            elements.Add(entry);
        }

        private void EntryChanged(EntryElement element, WeightAndBalanceEntry wb)
        {
            // The change goes straight into the settings entry object, and the totals are then
            // worked out again; Main saves the settings on its next tick.
            wb.Weight = Utils.DoubleParse(element.Value);
            Calculate();
            Settings.GetInstance().SaveSettingsRequest = true;
        }

        /// <summary>
        /// Moment is the sum of weight times arm, and the CoG arm is moment divided by total
        /// weight. For example, 100 at arm 1.0 plus 50 at arm 2.0 gives a total of 150, a moment of
        /// 200.0 and an arm of 1.33. A zero total leaves the arm at 0 instead of dividing by zero.
        /// </summary>
        private void Calculate()
        {
            double totalWeight = 0;
            double moment = 0;
            foreach (WeightAndBalanceEntry wb in Settings.GetInstance().WeightAndBalanceEntries())
            {
                double m = wb.Weight*wb.Arm;
                totalWeight += wb.Weight;
                moment += m;
            }
            double cogArm = 0;
            if (totalWeight > 0)
            {
                cogArm = moment / totalWeight;
            }
            _totalWeightElement.Value = totalWeight.ToString("F0");
            _momentElement.Value = moment.ToString("F1");
            _cogArmElement.Value = cogArm.ToString("F2");
        }

        private void OnEditArmSettings()
        {
            // Request code 101 is not checked when the result comes back.
            StartActivityForResult(typeof(WeightAndBalanceArmDialog), 101);
        }

        /// <summary>
        /// Reloads whatever the result, so arm changes show up after editing, and asks Main to
        /// save them.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            Settings.GetInstance().SaveSettingsRequest = true;
            Reload();
        }
    }
}
