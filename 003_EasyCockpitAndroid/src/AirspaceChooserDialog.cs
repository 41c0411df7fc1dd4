/*
 * Shows a dialog activity that lists airspaces, each with its distance from a reference point, and
 * returns the position of the chosen one through a static index. Callers fill Airspaces and FromPt
 * before starting the activity. A null Airspaces makes the foreach in GetElements throw.
 */
using System;
using System.Collections.Generic;

using Android.App;
using EasyCore;
using EasyCore.Geography;

namespace EasyCockpitAndroid
{
    [Activity(Label = "Airspace Selection")]
    public class AirspaceChooserDialog : DialogViewController
    {
        public static IEnumerable<Tuple<IFeature, GeoPoint>> Airspaces = null;
        public static GeoPoint FromPt = default;
        public static int SelectedIndex;

        protected override List<Element> GetElements()
        {
            var result = new List<Element>();
            result.Add(new CategoryElement("Select Airspace"));

            Settings userSettings = Settings.GetInstance();
            int i = 0;
            foreach (var airspace in Airspaces)
            {
                // Measures the distance from FromPt to the airspace's point, converts it to the
                // user's distance unit and shows it with one decimal. For example, 12.34 in user
                // units shows as "12.3" followed by the unit text.
                double distance = AviationForumla.GreatCircleDistance(FromPt, airspace.Item2);
                string distanceUnits = userSettings.DistanceUnitDescription(userSettings.UserDistanceUnits, true);
                string distanceLabel = string.Format("{0:F1}{1}", EasyCore.Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Distance, distance), distanceUnits);

                // Copies the counter on each pass so each row's callback sees its own index, not
                // the counter's final value.
                var index = i;
                Element airspaceElement = new StringElement(
                                            airspace.Item1.ID,
                                            distanceLabel,
                                            () =>
                                            {
                                                this.OnSelected(index);
                                            });

                result.Add(airspaceElement);
                i++;
            }

            return result;
        }

        private void OnSelected(int index)
        {
            // The index is the airspace's position in the order Airspaces enumerates.
            SelectedIndex = index;
            SetResult(Result.Ok);
            Finish();
        }

    }
}
