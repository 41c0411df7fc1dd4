/*
 * Shows one "direct to" row with a name, distance and magnetic bearing, and lets the user tap
 * through to the details of the feature behind it. One constructor works out distance and bearing
 * from the current position; the other takes ready-made strings. Text set before InitView is kept
 * in the _initial fields and shown once the row's views exist, and the Label, Distance and Bearing
 * properties read and write whichever of the two is live at the time. The same fields carry the
 * row's text through a save and restore of instance state.
 */
using System;

using Android.App;
using Android.OS;
using Android.Widget;
using Android.Util;
using Android.Views;
using Android.Graphics;


using EasyCore;
using EasyCore.Geography;
using Convert = EasyCore.Convert;

namespace EasyCockpitAndroid
{
	public class DirectToElement : Element
		{
		/// <summary>
		/// Passed to the details callback when the disclosure icon is tapped; the string-only
		/// constructor leaves it null, so that callback then receives null.
		/// </summary>
		public IFeature Feature;	

		private TextView _labelTextView;
		private TextView _distanceTextView;
		private TextView _bearingTextView;			
		private Action<IFeature> _onDetailsDisclosure;
			
		/// <summary>
		/// Hold the text until InitView finds the TextViews; once those exist, the properties
		/// bypass these fields.
		/// </summary>
		private string _initialLabel = "";
		private string _initialDistance = "";
		private string _initialBearing = "";
		
		private const string LabelBundleKeyPrefix = "DirectToElement-Label";
		private const string DistanceBundleKeyPrefix = "DirectToElement-Distance";
		private const string BearingBundleKeyPrefix = "DirectToElement-Bearing";

		/// <summary>
		/// Uses great-circle distance but rhumb-line course, both measured from the latest
		/// MotionData position to the feature.
		/// </summary>
		public DirectToElement(IFeature feature, Action<IFeature> onDetailsDisclosure = null) : base (Resource.Layout.DirectToElement)
			{
			Feature = feature;
			_onDetailsDisclosure = onDetailsDisclosure;
			
			GeoPoint actualPosition = MotionData.Instance().Position;
			Settings settings = Settings.GetInstance ();
			
			// GeoPoint is built longitude first, the same order the second calculation below uses.
			double distance = AviationForumla.GreatCircleDistance(actualPosition, new GeoPoint(feature.Lon, feature.Lat));
            double converted = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Distance, distance);
            string distanceUnits = settings.DistanceUnitDescription(settings.UserDistanceUnits, true);
            // F0 rounds to whole units, e.g. 12.6 converted units gives "13" followed by the unit
            // text.
            string dist = string.Format ("{0:F0}{1}", converted, distanceUnits);
			
			double courseTrue = AviationForumla.RhumbLineTrueCourse(actualPosition, new GeoPoint(feature.Lon, feature.Lat));
			double magVar = MotionData.Instance().MagneticVariation;
			// Turns the true course into a magnetic bearing by subtracting the variation.
			double bearingMagnetic = GeomUtils.AngularAddition(courseTrue, -magVar);
			// Adding 0.5 and truncating rounds half up, e.g. 359.6 becomes 360 and shows as
			// "360°", and 4.4 shows as "004°".
			string bearing = string.Format("{0:D3}°", (int)(bearingMagnetic + 0.5));
			
			_initialLabel = feature.Label;
			_initialDistance = dist;
			_initialBearing = bearing;
		}
		
		public DirectToElement(string label, string distance, string bearing, Action<IFeature> onDetailsDisclosure = null) : base (Resource.Layout.DirectToElement)
			{
			_initialLabel = label;
			_initialDistance = distance;
			_initialBearing = bearing;
			_onDetailsDisclosure = onDetailsDisclosure;
			}
			
		/// <summary>
		/// The row is always selectable, and the setter ignores whatever it is given.
		/// </summary>
		public override bool Selectable
			{
			get { return true; }
			set { }
			}
			
		/// <summary>
		/// Only here do the TextViews come to exist, so any value stored earlier through the
		/// properties or RestoreInstanceState is copied into them now.
		/// </summary>
		protected override void InitView()
			{
			_labelTextView = _view.FindViewById<TextView>(Resource.Id.label);
			_distanceTextView = _view.FindViewById<TextView>(Resource.Id.distance);
			_bearingTextView = _view.FindViewById<TextView>(Resource.Id.bearing);	
	
			_labelTextView.Text = _initialLabel;
			_distanceTextView.Text = _initialDistance;
			_bearingTextView.Text = _initialBearing;

			_view.FindViewById<ImageView>(Resource.Id.details_disclosure).Click += DetailsDisclosureClick;
			}
			
		private void DetailsDisclosureClick(object sender, EventArgs e)
			{
			if (_onDetailsDisclosure != null)
				{
				_onDetailsDisclosure(Feature);
				}
			}
			
		/// <summary>
		/// Before InitView the value lives in _initialLabel; afterwards it lives in the TextView,
		/// so a value set early is not lost and one set late shows straight away.
		/// </summary>
		public string Label 
			{
			get 
				{ 
				return _labelTextView == null ? _initialLabel : _labelTextView.Text;
				}
			
			set
				{
				if (_labelTextView != null)
					{
					_labelTextView.Text = value;
					}
				else
					{
					_initialLabel = value;
					}
				}
			}
			
		public string Distance 
			{
			get 
				{
				return _distanceTextView == null ? _initialDistance : _distanceTextView.Text;
				}

			set
				{
				if (_distanceTextView != null)
					{
					_distanceTextView.Text = value;
					}
				else
					{
					_initialDistance = value;
					}
				}
			}
			
		public string Bearing 
			{
			get 
				{
				return _bearingTextView == null ? _initialBearing : _bearingTextView.Text;
				}

			set
				{
				if (_bearingTextView != null)
					{
					_bearingTextView.Text = value;
					}
				else
					{
					_initialBearing = value;
					}
				}
			}
			
		/// <summary>
		/// Writes nothing until the view exists, because before then the getters would only return
		/// the _initial fields. The id keeps the keys of several rows in one bundle apart.
		/// </summary>
		public override void SaveInstanceState(Bundle savedInstanceState, int id)
			{
			if (_view != null)
				{
				savedInstanceState.PutCharSequence(GenerateBundleKey(LabelBundleKeyPrefix, id), Label);
				savedInstanceState.PutCharSequence(GenerateBundleKey(DistanceBundleKeyPrefix, id), Distance);
				savedInstanceState.PutCharSequence(GenerateBundleKey(BearingBundleKeyPrefix, id), Bearing);
				}
			}
		
		/// <summary>
		/// Only keys that are present overwrite the _initial fields, and nothing here touches
		/// existing TextViews, so a restore only shows on screen if it comes before InitView.
		/// </summary>
		public override void RestoreInstanceState(Bundle savedInstanceState, int id)
			{
			string label = savedInstanceState.GetCharSequence(GenerateBundleKey(LabelBundleKeyPrefix, id));
			if (label != null)
				{
				_initialLabel = label;
				}
				
			string dist = savedInstanceState.GetCharSequence(GenerateBundleKey(DistanceBundleKeyPrefix, id));
			if (dist != null)
				{
				_initialDistance = dist;
				}
				
			string bear = savedInstanceState.GetCharSequence(GenerateBundleKey(BearingBundleKeyPrefix, id));
			if (bear != null)
				{
				_initialBearing = bear;
				}
			}
		}
}
