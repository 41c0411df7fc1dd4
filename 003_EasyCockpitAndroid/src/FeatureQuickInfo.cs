/*
 * Shows an action and info dialog for the feature in the static Feature field. It offers
 * direct-to, add-to-flight-plan, abeam point, details view and METAR/TAF actions, followed by live
 * distance, bearing, elevation and ETA rows. GetElements builds the rows once, and
 * UpdateMotionDataFields refreshes the four motion rows in place: first from GetElements, then on
 * each MotionData notification between OnResume and OnPause. Child dialogs get their input through
 * their own static fields before being started, and their results come back through
 * OnActivityResult, keyed by the ActivityRequests codes. Most actions change the shared FlightPlan
 * singleton and then finish this activity.
 */
namespace EasyCockpitAndroid
{
    using Android.App;
    using EasyCore;
    using EasyCore.Geography;
    using System;
    using System.Collections.Generic;
    using Convert = EasyCore.Convert;

    [Activity(Label = "Feature Info")]
    public class FeatureQuickInfo : DialogViewController
    {
        /// <summary>
        /// Must be set before the activity starts; GetElements and every motion update read it.
        /// </summary>
        public static IFeature Feature;

        /// <summary>
        /// Kept as fields so motion updates can change each row's Value in place without rebuilding
        /// the list.
        /// </summary>
        private StringElement _distanceElement;
        private StringElement _bearingElement;
        private StringElement _elevationElement;
        private StringElement _etaElement;

        /// <summary>
        /// Request codes that tell OnActivityResult which child dialog has returned.
        /// </summary>
        private enum ActivityRequests
        {
            FlightLegChooserForABeam = 101,
            DirectToNextWaypointChooser = 102
        }

        protected override List<Element> GetElements()
        {
            // Airfields, helipads and reporting points are titled "ID - Name"; other features use
            // their Label.
            if ((Feature.LayerType & (LayerType.Airfields | LayerType.AirfieldHelipad | LayerType.ReportingPointVFR | LayerType.ReportingPoint)) != 0)
                Title = Feature.ID + " - " + Feature.Name;
            else
                Title = Feature.Label;

            _distanceElement = new StringElement(Resources.GetString(Resource.String.qi_Distance), "");
            _bearingElement = new StringElement(Resources.GetString(Resource.String.qi_Bearing), "");
            _elevationElement = new StringElement(Resources.GetString(Resource.String.qi_Elevation), "");
            _etaElement = new StringElement(Resources.GetString(Resource.String.qi_ETA), "");

            var elements = new List<Element>
            {
                new StringElement(Resources.GetString(Resource.String.qi_DirectTo), OnDirectTo),
                new StringElement(Resources.GetString(Resource.String.qi_AddFPL), OnAddToFlightplan)
            };
            // The abeam action is offered only for IFR or VFR reporting points.
            if ((Feature.LayerType & (LayerType.ReportingPoint | LayerType.ReportingPointVFR)) != 0)
                elements.Add(new StringElement(Resources.GetString(Resource.String.qi_AddAbeam), OnAddAbeamPoint));
            elements.AddRange(new List<Element>
            {
                new StringElement(Resources.GetString(Resource.String.qi_View), OnView),
                new CategoryElement(""),
                _distanceElement,
                _bearingElement,
                _elevationElement,
                _etaElement
            });

            if ((Feature.LayerType & (LayerType.Airfields | LayerType.AirfieldHelipad)) != 0)
            {
                // TAFs and METARs are read from local files, keyed by the feature ID. The row is
                // added only if either list is non-empty, and its delegate passes both lists on.
                var tafs = TafMetars.GetTafMetar(LocalFileStore.Instance().FilePath("EasyWeather/TAFs.aspx"), Feature.ID);
                var metars = TafMetars.GetTafMetar(LocalFileStore.Instance().FilePath("EasyWeather/METARs.aspx"), Feature.ID);
                if (tafs.Count > 0 || metars.Count > 0)
                    elements.Add(new StringElement(Resources.GetString(Resource.String.qi_METARTAF),
                        delegate { OnMetarTaf(Feature, tafs, metars); }));
            }

            if (!String.IsNullOrEmpty(Feature.Frequency))
            {
                elements.Add(new StringElement(Resources.GetString(Resource.String.qi_Frequency), Feature.Frequency));
            }

            if ((Feature.LayerType & (LayerType.Airfields | LayerType.AirfieldHelipad)) != 0)
            {
                DBFeature dbFeature = Feature as DBFeature;
                if (dbFeature != null)
                {
                    dbFeature.LoadAllDBFields();

                    string runwayMessage = "";
                    if (dbFeature.RunwayDirection != null)
                    {
                        if (dbFeature.RunwayLength != null)
                        {
                            runwayMessage = string.Format("{0} {1}m", Utils.RunwayDirectionInfo((int)dbFeature.RunwayDirection), (int)dbFeature.RunwayLength);
                            elements.Add(new StringElement(Resources.GetString(Resource.String.qi_Runway), runwayMessage));
                        }
                    }
                }
            }

            // Fills the motion rows right away so they aren't blank until the first MotionData
            // event.
            UpdateMotionDataFields(MotionData.Instance());

            return elements;
        }

        private void OnMetarTaf(IFeature feature, List<Tuple<string,string>> tafs, List<Tuple<string, string>> metars)
        {
            TafMetarInfoDialog.Feature = feature;
            TafMetarInfoDialog.Tafs = tafs;
            TafMetarInfoDialog.Metars = metars;
            StartActivity(typeof(TafMetarInfoDialog));
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Subscribes on resume and unsubscribes on pause, so updates arrive only while the
            // dialog is in front.
            MotionData.Instance().NotifyEvent += UpdateMotionDataFields;
        }

        protected override void OnPause()
        {
            // Removed before base.OnPause so the singleton stops calling into this paused
            // activity.
            MotionData.Instance().NotifyEvent -= UpdateMotionDataFields;
            base.OnPause();
        }

        void UpdateMotionDataFields(MotionData motionData)
        {
            var settings = Settings.GetInstance();
            double distance;
            // The distance from the out parameter is reused below for the ETA.
            _distanceElement.Value = Utils.FormatDistance(motionData.Position, new GeoPoint(Feature.Lon, Feature.Lat), out distance);

            string heightUnitDescription = settings.AltitudeUnitDescription(settings.UserAltitudeUnits, true);
            double height = Feature.Height;
            // A negative height is treated as unknown and replaced by the terrain altitude that
            // the map's elevation model gives at the feature's position.
            if (height < 0)
            {
                height = Controller.Instance().Map.AltitudeFromDEM(new GeoPoint(Feature.Lon, Feature.Lat));
            }
            height = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Altitude, height);
            _elevationElement.Value = String.Format("{0:F0} {1}", height, heightUnitDescription);
            _bearingElement.Value = Utils.FormatBearing(motionData.Position, new GeoPoint(Feature.Lon, Feature.Lat), motionData.MagneticVariation);
            // The ETA is computed only above taxi speed, which also keeps the division away from
            // zero or near-zero ground speeds. Below that speed the row is left empty.
            if (motionData.GroundSpeed > settings.AircraftTaxiSpeed)
            {
                var eta = Utils.CalculateETA(
                    distance / motionData.GroundSpeed,
                    Utils.TimeResolution.HoursMinutes);

                // D2 pads both parts, so 9 hours 5 minutes shows as "09:05".
                _etaElement.Value = String.Format("{0:D2}:{1:D2}", eta.Hour, eta.Minute);
            }
            else
            {
                _etaElement.Value = "";
            }
        }

        private void OnView()
        {
            WaypointDetails.Feature = Feature;
            StartActivity(typeof(WaypointDetails));
        }

        /// <summary>
        /// With an empty plan, the feature becomes the target with index -1. Otherwise an existing
        /// waypoint is matched by ID, or by Label when the feature has no ID. If one is found the
        /// plan goes direct to it; if not, a chooser is opened and its result is handled in
        /// OnActivityResult.
        /// </summary>
        private void OnDirectTo()
        {
            var flightPlan = EasyCore.FlightPlan.Instance();
            if (flightPlan.NoofWayPoints == 0)
            {
                flightPlan.DirectToWayPoint(Feature, -1);
                Finish();
            }
            else
            {
                int index = flightPlan.WayPointList.FindIndex(wp =>
                {
                    return string.IsNullOrEmpty(Feature.ID) ? wp.Label == Feature.Label : wp.ID == Feature.ID;
                });
                if (index != -1)
                {
                    flightPlan.DirectToWayPoint(index);
                    Finish();
                }
                else
                {
                    DirectToNextWaypointChooser.Feature = Feature;
                    StartActivityForResult(typeof(DirectToNextWaypointChooser), (int)ActivityRequests.DirectToNextWaypointChooser);
                }
            }
        }

        /// <summary>
        /// Called with the feature and index that the chooser left in its static fields.
        /// </summary>
        private void HandleDirectToNextWaypointChooser(IFeature feature, int index)
        {
            EasyCore.FlightPlan.Instance().DirectToWayPoint(feature, index);
            Finish();
        }


        private void OnAddToFlightplan()
        {
            EasyCore.FlightPlan.Instance().AddWayPoint(new FlightPlanWayPoint(Feature));
            Finish();
        }

        private void OnAddAbeamPoint()
        {
            GeoPoint pos = new GeoPoint(Feature.Lon, Feature.Lat);
            var legIndices = EasyCore.FlightPlan.Instance().GetLegsAbeamToGeoPoint(pos);
            // When no leg qualifies, an alert is shown and the dialog stays open.
            if (legIndices.Count == 0)
                Alert.ShowAlert(this, "Error", "No leg has abeam to waypoint.");
            else
            {
                FlightPlanLegChooserDialog.InitLegIndices = legIndices;
                // Both static inputs are written on every call because static fields keep the
                // previous caller's values.
                FlightPlanLegChooserDialog.AddAtEndOfFlightPlan = false;
                StartActivityForResult(typeof(FlightPlanLegChooserDialog), (int)ActivityRequests.FlightLegChooserForABeam);
            }
        }

        protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Android.Content.Intent data)
        {
            if (requestCode == (int)ActivityRequests.FlightLegChooserForABeam && resultCode == Android.App.Result.Ok)
            {
                OnFlightPlanLegChooserCloseForABeam(FlightPlanLegChooserDialog.SelectedIndex);
                // Finishes even when OnFlightPlanLegChooserCloseForABeam inserted nothing.
                Finish();
            }
            else if (requestCode == (int)ActivityRequests.DirectToNextWaypointChooser && resultCode == Android.App.Result.Ok)
            {
                HandleDirectToNextWaypointChooser(DirectToNextWaypointChooser.Feature, DirectToNextWaypointChooser.SelectedIndex);
            }
        }

        /// <summary>
        /// The chosen leg runs from waypoint index to index + 1, and both must be valid. Both ends
        /// and the feature are projected onto a plane, the foot of the perpendicular from the
        /// feature to the leg is found, and that point is projected back. It is then inserted at
        /// index + 1 as a waypoint labelled "+" plus the feature's Label. If PointOnLineAbeamPoint
        /// returns false, nothing is inserted.
        /// </summary>
        private void OnFlightPlanLegChooserCloseForABeam(int index)
        {
            var flightPlan = EasyCore.FlightPlan.Instance();
            if (flightPlan.WayPointIndexValid(index) && flightPlan.WayPointIndexValid(index + 1))
            {
                var legStart = flightPlan.WayPointForIndex(index);
                var legEnd = flightPlan.WayPointForIndex(index + 1);
                var legPosn1 = legStart.Position;
                var legPosn2 = legEnd.Position;
                var point = new GeoPoint(Feature.Lon, Feature.Lat);
                EquiRectangularProjection proj = new EquiRectangularProjection();
                // The projection is centred on the feature itself, so the perpendicular is
                // computed where the projection is centred.
                proj.CentrePoint = point;
                var p1 = proj.Project(legPosn1);
                var p2 = proj.Project(legPosn2);
                var point2d = proj.Project(point);
                Point p;
                if (GeomUtils.PointOnLineAbeamPoint(p1, p2, point2d, out p))
                {
                    var geoPoint = proj.InverseProjection(p);
                    var wp = new FlightPlanWayPoint(new BasicFeature("+" + Feature.Label, geoPoint.Lon, geoPoint.Lat, null));
                    flightPlan.InsertWayPoint(wp, index + 1, null);
                }
            }
        }
    }

}
