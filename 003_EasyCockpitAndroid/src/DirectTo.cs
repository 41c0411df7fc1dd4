/*
 * Lets the user pick a destination waypoint from the flight plan, from nearby airfields and
 * navaids, or through a separate finder screen. GetElements builds the list in this order: flight
 * plan waypoints, a row that opens WaypointFinder, then up to ten airfields and up to ten navaids
 * nearest the aircraft inside a square around its position. Two paths end the screen: selecting a
 * row and pressing the select button, or getting an Ok result from the finder. Either one stores
 * the feature in the static SelectedFeature, sets an Ok result and finishes the activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Graphics.Drawables;
using EasyCore;
using EasyCore.Geography;

namespace EasyCockpitAndroid
{
  [Activity(Label = "DirectTo")]
  public class DirectTo : DialogViewController
  {
    /// <summary>
    /// Static, so the calling activity can read the choice after this one has finished.
    /// </summary>
    public static IFeature SelectedFeature;
    const int OtherNavAidRequest = 101;
    const long AirfieldLayers = (long)LayerType.Airfields;
    const long NavaidLayers = (long)LayerType.Beacons;

    protected override void OnCreate(Bundle savedInstanceState)
    {
      // Must be set before base.OnCreate, which inflates this layout.
      _layoutResourceID = Resource.Layout.DirectToView;
      base.OnCreate(savedInstanceState);
      var btnSelect = FindViewById<Button>(Resource.Id.selectButton);
      btnSelect.Click += OnSelect;
    }

    protected override List<Element> GetElements()
    {
      // Set here so the list controller is built with selection mode on;
      // DialogViewController.OnCreate reads it after GetElements returns.
      SelectableElements = true;

      List<Element> elements = new List<Element>();


      elements.Add(new CategoryElement("Flight Plan WayPoints"));

      foreach (FlightPlanWayPoint wp in FlightPlan.Instance().WayPoints())
      {
        elements.Add(new DirectToElement(wp, OnDetailsDisclosure));
      }


      List<Element> airfield = new List<Element>();
      List<Element> navaid = new List<Element>();

      // Half-width of the search square: 50 nautical miles converted to degrees, applied to both
      // longitude and latitude around the aircraft.
      double padding = EasyCore.Convert.NauticalMilesToDegreesDistance(50);
      GeoPoint aircraftPos = MotionData.Instance().Position;
      GeoPoint topLeft = new GeoPoint(aircraftPos.Lon - padding, aircraftPos.Lat + padding);
      GeoPoint bottomRight = new GeoPoint(aircraftPos.Lon + padding, aircraftPos.Lat - padding);
      GeoRect rect = new GeoRect(topLeft, bottomRight);

      // Features are sorted by great-circle distance from the aircraft, so the first ten kept of
      // each kind are the nearest ones.
      var featuresInView = Controller.Instance().Map.FeaturesByGeoRect(rect).OrderBy(feature => AviationForumla.GreatCircleDistance(aircraftPos, new GeoPoint(feature.Lon, feature.Lat)));
      int airfieldCount = 0;
      int navaidCount = 0;
      foreach (IFeature feature in featuresInView)
      {
        // A feature matching both masks is added to both lists. Each counter keeps increasing past
        // ten, but only the first ten matches of each kind are added.
        if (((long)feature.LayerType & AirfieldLayers) != 0)
        {
          if (airfieldCount++ < 10)
          {
            airfield.Add(new DirectToElement(feature, OnDetailsDisclosure));
          } 
        }
        if (((long)feature.LayerType & NavaidLayers) != 0)
        {
          if (navaidCount++ < 10)
          {
            navaid.Add(new DirectToElement(feature, OnDetailsDisclosure));
          }
        }
      }

      elements.Add(new CategoryElement("Other Waypoints"));
      elements.Add(new StringElement("Tap to find other waypoints...", OnOtherNavAids));
      elements.Add(new CategoryElement("Nearby Airfields"));
      elements.AddRange(airfield);
      elements.Add(new CategoryElement("Nearby Waypoints"));
      elements.AddRange(navaid);

      return elements;
    }

    private void OnDetailsDisclosure(EasyCore.IFeature feature)
    {
      WaypointDetails.Feature = feature;
      StartActivity(typeof(WaypointDetails));
    }

    /// <summary>
    /// The choice comes from the element marked Selected. If there is none, an alert is shown and
    /// the activity stays open.
    /// </summary>
    private void OnSelect(object sender, EventArgs e)
    {
      if (SelectedElement != null)
      {
        SelectedFeature = (SelectedElement as DirectToElement).Feature;
        SetResult(Result.Ok);
        this.Finish(); 
      }
      else
        Alert.ShowAlert(this, "Error", "No waypoint selected");
    }

    private void OnOtherNavAids()
    {
      StartActivityForResult(typeof(WaypointFinder), OtherNavAidRequest);
    }

    /// <summary>
    /// Only an Ok result for the finder request closes this screen. Any other result leaves the
    /// list showing.
    /// </summary>
    protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
    {
      if (requestCode == OtherNavAidRequest && resultCode == Result.Ok)
      {
        SelectedFeature = WaypointFinder.SelectedFeature;
        SetResult(Result.Ok);
        this.Finish(); 
      }
    }
  }
}
