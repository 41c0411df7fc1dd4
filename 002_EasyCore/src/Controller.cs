/*
 * Drives the moving map. ProcessPeriodicUpdate feeds MotionData from either the simulated fixed
 * track or the GPS provider; MotionData then notifies ProcessUpdate, and ProcessMapUpdate redraws
 * through the display. Init must run before any drawing, since it sets the map, display and
 * visibility callback and subscribes to MotionData. Replacing Map raises MapChanged for other
 * singletons such as AirspaceMonitor.
 */
using System;
using EasyCore.Geography;

namespace EasyCore
{
	public class Controller
	{
		public GeoPoint _panCenter;
		public double mapCenterLon, mapCenterLat;
		protected IDisplay _display;
		protected Map _map;
		protected FixedTrackDataProvider _currentFixedTrackDataProvider;
		private int _MapRenderTime;
		private bool _busyProcessingMapUpdate;
		protected static Controller _instance;
		public event MapChangedEventHandler MapChanged;
		private MapViewVisible _mapViewVisible;

		private Controller()
		{
			_currentFixedTrackDataProvider = new FixedTrackDataProvider();
		}

		protected void ClearDisplay()
		{
			_display.Clear(new ColorARGB(0xff, 0x00, 0x00, 0xff));
		}

		/// <summary>
		/// In simulation mode the fixed track is advanced by one second per call before being read,
		/// so each call stands for one second of simulated flight.
		/// </summary>
		public void ProcessPeriodicUpdate()
		{
			if ((CurrentFixedTrackDataProvider != null) && Settings.GetInstance().SimulationMode)
			{
				CurrentFixedTrackDataProvider.Advance(1); // 1 second increment
			}

			if (Settings.GetInstance().SimulationMode)
			{
				MotionData.Instance().UpdateFromDataProvider(CurrentFixedTrackDataProvider);
			}
			else
			{
				MotionData.Instance().UpdateFromDataProvider(CurrentGPSDataProvider);
			}
		}


		protected void ProcessUpdate(MotionData motionData)
		{
			ProcessMapUpdate(motionData);
		}

		public void ProcessMapUpdate(MotionData motionData)
		{
			if ((_display != null) && (_map != null))
			{
				if (!MapUIVisible)
					return;

				// An update that arrives while a redraw is still running is dropped, not queued.
				if (_busyProcessingMapUpdate)
				{
					return;
				}

				if (!ForegroundApp)
				{
					return;
				}

				_busyProcessingMapUpdate = true;

				Settings settings = Settings.GetInstance();

				_display.PreRender();
				ClearDisplay();

				mapCenterLon = motionData.Position.Lon;
				mapCenterLat = motionData.Position.Lat;

				if (settings.PanModeActive || settings.RubberBandingActive)
				{
					// double.MinValue in Lon marks that no pan centre has been set, so the
					// aircraft position stays the centre.
					if ((_panCenter.Lon != double.MinValue))
					{
						mapCenterLon = _panCenter.Lon;
						mapCenterLat = _panCenter.Lat;
					}
				}

				// The same degree offset is used on both axes, giving an area that is square in
				// degrees around the centre.
				double displayRangeInDegreeOfLongitude = Convert.NauticalMilesToDegreesDistance(settings.Range * settings.ForwardRangePercentage);
				GeoRect displayArea = new GeoRect(new GeoPoint(mapCenterLon - displayRangeInDegreeOfLongitude, mapCenterLat + displayRangeInDegreeOfLongitude),
					new GeoPoint(mapCenterLon + displayRangeInDegreeOfLongitude, mapCenterLat - displayRangeInDegreeOfLongitude));

				LayerType declutterLayer = LayerType.None;
				if (settings.AutoDeclutter)
				{
					// The range is rounded to the nearest whole number before comparing, so 19.6
					// becomes 20 and starts hiding runways.
					int displayRange = (int)(settings.DisplayRange + 0.5);
					if (settings.DeviceType == Settings.DeviceTypes.TABLET)
					{
						if (displayRange >= 20)
						{
							declutterLayer |= LayerType.Runways;
						}

						if (displayRange >= 40)
						{
							declutterLayer |= LayerType.Road | LayerType.Railway | LayerType.River | LayerType.Urban | LayerType.ReportingPointVFR | LayerType.ReportingPoint | LayerType.Obstacles;
						}
					}
					else
					{
						if (displayRange >= 20)
						{
							declutterLayer |= LayerType.Runways;
						}

						if (displayRange >= 40)
						{
							declutterLayer |= LayerType.River | LayerType.Obstacles;
						}

						if (displayRange >= 60)
						{
							declutterLayer |= LayerType.Road | LayerType.Railway | LayerType.Urban | LayerType.ReportingPointVFR | LayerType.ReportingPoint;
						}
					}
				}

				// Zooming and panning count as active for 1000 ms after their last recorded tick;
				// after that the flag is cleared here.
				if (settings.ZoomingActively && ((Environment.TickCount - Settings.GetInstance().ZoomingActiveTickCount) > 1000))
				{
					settings.ZoomingActively = false;
				}

				if (settings.PanningActively && ((Environment.TickCount - Settings.GetInstance().PanningActiveTickCount) > 1000))
				{
					settings.PanningActively = false;
				}

				if (settings.FastZoomAndPan)
				{
					if (settings.PanningActively || settings.ZoomingActively || settings.RubberBandingActively)
					{
						declutterLayer |= LayerType.Road | LayerType.Railway | LayerType.River | LayerType.Urban;

						// Airspaces are hidden only while panning or zooming, not while only
						// rubber-banding.
						if (settings.PanningActively || settings.ZoomingActively)
						{
							declutterLayer |= LayerType.Airspaces;
						}
					}
				}

				int begin = Environment.TickCount;

				_map.Draw(displayArea, motionData, declutterLayer);

				_display.PostRender();

				// Render time covers Draw and PostRender only, in milliseconds.
				_MapRenderTime = Environment.TickCount - begin;
				_busyProcessingMapUpdate = false;
			}
		}

		public static Controller Instance()
		{
			if (_instance == null) _instance = new Controller();
			return _instance;
		}

		public void Init(Map map, IDisplay display, MapViewVisible mapViewVisible)
		{
			_map = map;
			_display = display;
			_mapViewVisible = mapViewVisible;

			if (!Settings.GetInstance().PanModeActive && !Settings.GetInstance().RubberBandingActive)
			{
				_panCenter = new GeoPoint(double.MinValue, double.MinValue);
			}

			ForegroundApp = true;

			// Removing the handler first stops repeated Init calls from subscribing ProcessUpdate
			// more than once.
			MotionData.Instance().NotifyEvent -= ProcessUpdate;
			MotionData.Instance().NotifyEvent += ProcessUpdate;
		}

		public bool MapUIVisible => _mapViewVisible();

		public bool ForegroundApp { get; set; }

		public int MapRenderTime => _MapRenderTime;

		public Map Map
		{
			get => _map;
			set
			{
				_map = value;
				MapChanged?.Invoke(_map);
			}
		}

		public FixedTrackDataProvider CurrentFixedTrackDataProvider => _currentFixedTrackDataProvider;

		public IGPSDataProvider CurrentGPSDataProvider { get; set; }
	}
}
