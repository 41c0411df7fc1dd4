/*
 * Lists flight-plan legs as choices in a dialog activity and returns the chosen leg's starting
 * waypoint index through a static field. Before starting it, callers set the leg indices to offer,
 * or null to offer every leg, and whether to show an add-at-end row.
 */
using System.Collections.Generic;

using Android.App;
using EasyCore;

namespace EasyCockpitAndroid
{
    [Activity(Label = "Select Flight Plan Leg")]
    public class FlightPlanLegChooserDialog : DialogViewController
    {
        public static IEnumerable<int> InitLegIndices = null;
        public static bool AddAtEndOfFlightPlan = false;
        public static int SelectedIndex;

        protected override List<Element> GetElements()
        {
            // Resets the index on every build so a dismissal without a choice leaves -1.
            SelectedIndex = -1;

            var result = new List<Element>();
            result.Add(new CategoryElement("Flight Plan Leg Selection"));

            FlightPlan theFlightPlan = FlightPlan.Instance();
            if (InitLegIndices != null)
            {
                foreach (int legIndex in InitLegIndices)
                {
                    AddFlightPlanLeg(theFlightPlan, legIndex, result);
                }
            }
            else
            {
                // Leg i runs from waypoint i to waypoint i+1, so N waypoints give legs 0 to N-2.
                // With fewer than two waypoints, no legs are listed.
                for (int i = 0; i < theFlightPlan.NoofWayPoints - 1; i++)
                {
                    AddFlightPlanLeg(theFlightPlan, i, result);
                }
            }

            if (AddAtEndOfFlightPlan)
            {
                result.Add(new CategoryElement(""));
                // The add-at-end row returns the last waypoint's index. With 4 waypoints, legs 0
                // to 2 are listed and this row returns 3.
                Element addToEndElement = new StringElement("Add to end of flight plan", () =>
                {
                    this.OnSelected(theFlightPlan.NoofWayPoints - 1);
                });
                result.Add(addToEndElement);
            }

            return result;
        }

        private void AddFlightPlanLeg(FlightPlan flightPlan, int i, List<Element> elements)
        {
            string elementLabel = string.Format("{0} - {1}", flightPlan.WayPointForIndex(i).Label, flightPlan.WayPointForIndex(i+1).Label);

            // The closure captures this call's i parameter, so each row reports its own leg index.
            Element legElement = new StringElement(elementLabel, () =>
            {
                this.OnSelected(i);
            });

            elements.Add(legElement);
        }

        private void OnSelected(int index)
        {
            SelectedIndex = index;
            SetResult(Result.Ok);
            Finish();
        }
    }
}
