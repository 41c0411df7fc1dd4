/*
 * Draws, or hit-tests, the current ADS-B traffic on a map layer. Both paths share one filter pass
 * over the reports. Traffic is kept when it is within the vertical and horizontal limits from
 * Settings, measured from the own-ship MotionData, and inside the clip rectangle. Subclasses
 * supply the actual symbol drawing.
 */
using System;
using EasyCore.Geography;

using System.Collections.Generic;

namespace EasyCore{
	public abstract class ADSBLayer : ILayer
	{
		protected Map _parentMap;

		public ADSBLayer (Map parentMap)
		{
			_parentMap = parentMap;
		}

		public virtual void InitLayerRenderResources()
		{
		}

		public virtual void Draw(GeoRect clipRect)
		{
			DrawOrReturn(clipRect, null);
		}

		public void TrafficHits(GeoRect clipRect, List<IFeature> results)
		{
			DrawOrReturn(clipRect, results);
		}

		/// <summary>
		/// Results null means draw; otherwise matching traffic is collected as features and nothing
		/// is drawn.
		/// </summary>
		void DrawOrReturn(GeoRect clipRect, List<IFeature> results)
		{
			var settings = Settings.GetInstance();
			var motionData = MotionData.Instance();
			var ADSBUnits = ADSB.Instance().CurrentTrafficReports(false);
			foreach (ADSBTrafficReport traffic in ADSBUnits)
			{
				// Traffic altitude is converted from feet to metres before subtracting own
				// altitude. Reports without altitude always pass the vertical filter.
				var altDiff = (int)(Convert.FeetToMeters(traffic.Altitude ?? 0) - motionData.Altitude);
				if (Math.Abs(altDiff) <= settings.ADSBVerticalFilter || !traffic.Altitude.HasValue)
				{
					var geoPoint = new GeoPoint(traffic.Longitude, traffic.Latitude);
					var distance = AviationForumla.GreatCircleDistance(motionData.Position, geoPoint);
					if (distance <= settings.ADSBHorizontalFilter && clipRect.Contains(geoPoint))
					{
						if (results != null)
						{
							results.Add(new ADSBTrafficFeature(traffic.Longitude, traffic.Latitude, traffic));
						} else {
							// The projected vector length is one sixtieth of ground speed in
							// nautical miles, so 120 gives 2 NM.
							var vectorMetres = Convert.NauticalMilesToMeters((traffic.GroundSpeed ?? 0) / 60.0);
							var vectorPoint = AviationForumla.PositionWithBearingAndDistance(geoPoint, traffic.Track, vectorMetres);

							int VSIndicator = 0;
							// Yields the sign of vertical speed only at 500 or more in magnitude,
							// e.g. -700 gives -1 and 300 gives 0.
							if (Math.Abs(traffic.VerticalSpeed ?? 0) >= 500)
							{
								VSIndicator = Math.Abs(traffic.VerticalSpeed.Value) / (traffic.VerticalSpeed.Value);
							}

							var warning = (distance <= settings.ADSBWarningHorizontalDistance && (Math.Abs(altDiff) <= settings.ADSBWarningVerticalDistance || !traffic.Altitude.HasValue));
							DrawTrafficSymbol(traffic.Longitude, traffic.Latitude, vectorPoint.Lon, vectorPoint.Lat, (traffic.Altitude != null) ? altDiff : (int?)null, traffic.Track, VSIndicator, warning);
						}
					}
				}
			}
		}

		public abstract void DrawTrafficSymbol(double lon, double lat, double projectedLon, double projectedLat, int? altDiff, double trackAngle, int vsIndicator, bool warning);

		public EquiRectangularProjection Projection { get; set; }
		public virtual LayerType LayerType { get; set; }
		public virtual ShapeType ShapeType
		{
			get
			{
				return ShapeType.NONE;
			}
		}
		public virtual bool Visible
		{
			get
			{
				// Visibility follows the global DisplayADSBTraffic setting, and the setter ignores
				// assigned values.
				return Settings.GetInstance().DisplayADSBTraffic;
			}

			set
			{
			}
		}

		public virtual IRenderer Renderer
		{

			get;
			set;
		}
	}

	public class ADSBTrafficFeature : BasicFeature {
		public ADSBTrafficFeature (double lon, double lat, ADSBTrafficReport traffic) : base("ADS-B", lon, lat, null)
		{
			TrafficReport = traffic;
		}

		public ADSBTrafficReport TrafficReport {
			get;
			private set;
		}
	}
}
