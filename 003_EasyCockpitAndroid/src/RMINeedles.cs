using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Text;
using EasyCore;

namespace EasyCockpitAndroid
{
    /// <summary>
    /// Sets the waypoints of the two RMI needles and the OBI radial held in Settings. A waypoint is
    /// picked with WaypointFinder; picking one turns its needle or radial on, Clear turns it off.
    /// </summary>
    [Activity(Label = "RMI Needles")]
    public class RMINeedles : DialogViewController
    {
        /// <summary>
        /// The request code is this base plus the needle index; the OBI radial comes after the
        /// needles.
        /// </summary>
        private const int PickWaypointRequest = 100;

        private EntryElement _radial;
        private SpinnerElement _radialType;

        protected override List<Element> GetElements()
        {
            Settings settings = Settings.GetInstance();
            var elements = new List<Element>();

            for (int i = 0; i < settings.RMINeedleCount; i++)
            {
                int needle = i;
                RMINeedleInfo needleInfo = settings.GetRMINeedleInfo(needle);
                elements.Add(new CategoryElement(string.Format("RMI Needle {0}", needle + 1)));
                elements.Add(new StringElement("Waypoint", WaypointLabel(needleInfo.Enabled, needleInfo.WayPoint), () => OnPickWaypoint(needle)));
                elements.Add(new ButtonElement("Clear", () => OnClearNeedle(needle)));
            }

            OBIRadialInfo radialInfo = settings.OBIRadialInfo;
            _radial = new EntryElement("Radial (°)", radialInfo.Radial.ToString(), InputTypes.ClassNumber);
            _radialType = new SpinnerElement("Radial Type", new string[] { "From (outbound)", "To (inbound)" }, (int)radialInfo.OBIRadialType, false);

            elements.Add(new CategoryElement("OBI Radial"));
            elements.Add(new StringElement("Waypoint", WaypointLabel(radialInfo.Enabled, radialInfo.WayPoint), () => OnPickWaypoint(settings.RMINeedleCount)));
            elements.Add(_radial);
            elements.Add(_radialType);
            elements.Add(new ButtonElement("Clear", OnClearRadial));

            return elements;
        }

        private static string WaypointLabel(bool enabled, IFeature waypoint)
        {
            return (enabled && waypoint != null) ? waypoint.Label : "None";
        }

        private void OnPickWaypoint(int index)
        {
            StartActivityForResult(typeof(WaypointFinder), PickWaypointRequest + index);
        }

        private void OnClearNeedle(int needle)
        {
            RMINeedleInfo needleInfo = Settings.GetInstance().GetRMINeedleInfo(needle);
            needleInfo.Enabled = false;
            needleInfo.WayPoint = null;
            PersistSettings();
            Reload();
        }

        private void OnClearRadial()
        {
            OBIRadialInfo radialInfo = Settings.GetInstance().OBIRadialInfo;
            radialInfo.Enabled = false;
            radialInfo.WayPoint = null;
            PersistSettings();
            Reload();
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            Settings settings = Settings.GetInstance();
            int index = requestCode - PickWaypointRequest;
            if (resultCode != Result.Ok || WaypointFinder.SelectedFeature == null || index < 0 || index > settings.RMINeedleCount)
            {
                return;
            }

            if (index < settings.RMINeedleCount)
            {
                settings.GetRMINeedleInfo(index).WayPoint = WaypointFinder.SelectedFeature;
                settings.GetRMINeedleInfo(index).Enabled = true;
            }
            else
            {
                settings.OBIRadialInfo.WayPoint = WaypointFinder.SelectedFeature;
                settings.OBIRadialInfo.Enabled = true;
            }

            // The finder's start paused this screen, which saved the radial fields, so the rebuilt
            // rows show them.
            Reload();
        }

        protected override void OnPause()
        {
            PersistSettings();
            base.OnPause();
        }

        private void PersistSettings()
        {
            OBIRadialInfo radialInfo = Settings.GetInstance().OBIRadialInfo;
            // An entry that is not a whole number keeps the radial as it was; others are taken
            // modulo 360, so 360 becomes 0.
            if (int.TryParse(_radial.Value, out int radial))
            {
                radialInfo.Radial = ((radial % 360) + 360) % 360;
            }
            radialInfo.OBIRadialType = (OBIRadialType)_radialType.SelectionIndex;
        }
    }
}
