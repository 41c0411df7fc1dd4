using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Microsoft.Data.Sqlite;

using EasyCore.Geography;
using EasyCore.LRUQueues;

namespace EasyCore {
	/// <summary>
	/// Owns the map's database connections, its ordered layer stack and the projection all
	/// renderers share. Dispose closes the connections opened by the constructor.
	/// </summary>
	public class Map : IDisposable {
		/// <summary>
		/// Diagnostic counters that are zeroed at the start of each Draw and printed once its layer
		/// loop ends. They are public, so code outside this class can update them during drawing.
		/// </summary>
		public uint _debugTotalContainers = 0;
		public uint _debugCachedContainers = 0;
		public uint _debugUncachedContainers = 0;

		/// <summary>
		/// Ids of Feature rows whose date window did not contain the moment of construction.
		/// LoadDateExpiredFeatures fills it once and DateExcludedFeature scans it. It stays null
		/// until that load runs, so no query may run before it.
		/// </summary>
		private int[] _dateExcludedFeatures = null;
		/// <summary>
		/// Corners of the view in normal space, where each axis runs from -1 to 1. Draw projects
		/// them to geographic coordinates to bound the area that layers must cover.
		/// </summary>
		private Point[] _viewRectVertices = null;
		/// <summary>
		/// Created by the display and appended last to _layers, so it is drawn after every other
		/// layer. UpdateMapViewDimensionDependencies asks it to refresh its size-dependent
		/// attributes.
		/// </summary>
		protected NavStatsLayer _navStatsLayer = null;
		protected IDisplay _display;
		protected IRendererFactory _rendererFactory;
		/// <summary>
		/// One projection object shared by every renderer and by the forecast, ADS-B and nav stats
		/// layers. Draw changes its properties in place before each render, so every layer draws
		/// against the same view.
		/// </summary>
		protected EquiRectangularProjection _projection;
		protected string _dbConnectionStringNav;
		protected string _dbConnectionStringTopo;
		protected string _dbConnectionStringDEM;
		protected string _mapName;
		/// <summary>
		/// Display width divided by height, passed to the projection's ViewWidthHeightRatio on
		/// every Draw. For a 1920 by 1080 display it is about 1.778.
		/// </summary>
		protected double _aspectRatio;
		/// <summary>
		/// Opened in the constructor and held open for the Map's lifetime. The navigation
		/// connection is also handed to every DBFeature that the query methods build.
		/// </summary>
		protected SqliteConnection _dbConnectionNav;
		protected SqliteConnection _dbConnectionTopo;
		protected SqliteConnection _dbConnectionDEM;
		/// <summary>
		/// Draw walks this list from front to back, so later entries paint over earlier ones, and
		/// the constructor's add order is the z-order.
		/// </summary>
		protected List<ILayer> _layers = new List<ILayer>();
		protected DEMLayer _demLayer;
		protected RadarSatelliteLayer _radarLayer;
		protected RadarSatelliteLayer _satelliteLayer;
		protected ForecastLayer _forecastLayer;
		protected ADSBLayer _adsbLayer;

		/// <summary>
		/// Fixed quad key bounds, exposed through the QuadKeyXMin to QuadKeyYMax properties. No
		/// method in this class reads them.
		/// </summary>
		protected const int _quadKeyXMin = 191;
		protected const int _quadKeyXMax = 222;
		protected const int _quadKeyYMin = 176;
		protected const int _quadKeyYMax = 216;

		/// <summary>
		/// Callback polled after each layer in Draw. When it returns true the loop stops and the
		/// remaining layers are not drawn in that frame.
		/// </summary>
		protected UIInterruptRendering _uiInterruptRendering;
		/// <summary>
		/// Bitwise OR of the LayerType of each layer actually drawn in the latest Draw. It is reset
		/// to zero at the start, so an interrupted render records only the layers it reached.
		/// </summary>
		protected ulong _currentlyVisibleLayersMask = 0;
		
		/// <summary>
		/// Layer types excluded from the latest Draw. The hit tests clear these bits from the
		/// visibility mask when asked to exclude decluttered layers.
		/// </summary>
		protected LayerType _declutteredLayers;

		// Public

		// ****************************************
		// MARK: - Display Methods
		public void UpdateMapViewDimensionDependencies() {
			// Call after the display changes size. It recomputes the aspect ratio that Draw passes
			// to the projection and lets the nav stats layer refresh. Each step is skipped when
			// its object is null.
			if (_display != null) {
				this._aspectRatio = (double)_display.WidthInPixels / (double)_display.HeightInPixels;
			}
			if (_navStatsLayer != null) {
				_navStatsLayer.InitMapDimensionDependentAttributes();
			}
		}
		// ****************************************

		 // ****************************************
		 // MARK: - Constructor
		public Map(IRendererFactory rendererFactory, IDisplay display, EquiRectangularProjection projection, string dbConnectionStringNav, string DBKey, string dbConnectionStringTopo, string dbConnectionStringDEM, string mapName, UIInterruptRendering uiInterruptRendering) {
			// The constructor's steps depend on their order. The navigation connection must be
			// opened and keyed before the metadata and date loaders query it. Every layer must be
			// in _layers before renderers are created, and renderers must exist before any
			// styling. The projection and visibility are attached last.
			this._display = display;
			this._rendererFactory = rendererFactory;
			this._projection = projection;
			this._dbConnectionStringNav = dbConnectionStringNav;
			this._dbConnectionStringTopo = dbConnectionStringTopo;
			this._dbConnectionStringDEM = dbConnectionStringDEM;
			this._mapName = mapName;
			this._uiInterruptRendering = uiInterruptRendering;

			// The display dimensions are read directly here, so display must be non-null. A zero
			// height would make the ratio infinite, or NaN if the width is also zero.
			this._aspectRatio = (double)_display.WidthInPixels / (double)_display.HeightInPixels;

			this._viewRectVertices = new Point[] {
				new Point(-1.0, -1.0),
				new Point(-1.0, 1.0),
				new Point(1.0, 1.0),
				new Point(1.0, -1.0)
			};

			this._dbConnectionNav = new SqliteConnection(this._dbConnectionStringNav);
			this._dbConnectionNav.Open();

			using(var commandKey = this._dbConnectionNav.CreateCommand()) {
				// Single quotes in the key are doubled, which is SQL's escape, so a key such as
				// ab'c is sent as 'ab''c' and stays a single literal.
				commandKey.CommandText = "PRAGMA key = '" + DBKey?.Replace("'", "''") + "';";
				commandKey.ExecuteNonQuery();
			}

			string licenseKey = "YOUR_SQLCIPHER_LICENSE_KEY";

			using(var commandLicenseKey = this._dbConnectionNav.CreateCommand()) {
				commandLicenseKey.CommandText = "PRAGMA cipher_license = '" + licenseKey + "';";
				commandLicenseKey.ExecuteNonQuery();
			}

			using(var commandCompatibility = this._dbConnectionNav.CreateCommand())
			{
				// Compatibility level 3 selects the settings the cipher layer uses to read the
				// file. Like the key, it has to be set before the first data read.
				commandCompatibility.CommandText = "PRAGMA cipher_compatibility = 3;";
				commandCompatibility.ExecuteNonQuery();
			}

			this._dbConnectionTopo = new SqliteConnection(this._dbConnectionStringTopo);
			this._dbConnectionTopo.Open();

			this._dbConnectionDEM = new SqliteConnection(this._dbConnectionStringDEM);
			this._dbConnectionDEM.Open();

			// Both loaders query the open connections. The first copies each database's generation
			// date into Settings, and the second takes the snapshot of out-of-window feature ids
			// that DateExcludedFeature depends on.
			LoadMapMetaData();
			LoadDateExpiredFeatures();

			// Each DBLayer pairs a LayerType with a name string. Several layers share a type:
			// coastline and islands both use DEM, urban regions and centers both use Urban, and
			// VFR routes use AirspaceSpecial. The type-driven styling and visibility below
			// therefore treat them alike.
			DBLayer roadLayer = new DBLayer(LayerType.Road, this, "ROAD");
			DBLayer railroadLayer = new DBLayer(LayerType.Railway, this, "RAILWAYLINE");
			DBLayer runwaysLayer = new DBLayer(LayerType.Runways, this, "RUNWAYS");
			DBLayer riverLayer = new DBLayer(LayerType.River, this, "RIVER");
			DBLayer damsLayer = new DBLayer(LayerType.Dam, this, "DAM");
			DBLayer politicalLayer = new DBLayer(LayerType.Political, this, "POLITICAL");
			DBLayer urbanRegions = new DBLayer(LayerType.Urban, this, "URBAN_REGION");
			DBLayer urbanCenters = new DBLayer(LayerType.Urban, this, "URBAN_POINT");
			DBLayer coastlineLayer = new DBLayer(LayerType.DEM, this, "COASTLINE");
			DBLayer islandsLayer = new DBLayer(LayerType.DEM, this, "ISLANDS");
			DBLayer airfieldsMicrolight = new DBLayer(LayerType.AirfieldMicrolight, this, "AIRFIELD_MICROLIGHT");
			DBLayer airfieldsRegistered = new DBLayer(LayerType.AirfieldRegistered, this, "AIRFIELD_REG");
			DBLayer airfieldsUnregistered = new DBLayer(LayerType.AirfieldUnregistered, this, "AIRFIELD_UNREG");
			DBLayer nondirectionalbeaconLayer = new DBLayer(LayerType.NDB, this, "NDB");
			DBLayer reportingpointsVFRLayer = new DBLayer(LayerType.ReportingPointVFR, this, "REPORTINGPT_VFR");
			DBLayer reportingpointsLayer = new DBLayer(LayerType.ReportingPoint, this, "REPORTINGPT");
			DBLayer vordmeLayer = new DBLayer(LayerType.VORDME, this, "VOR_DME");
			DBLayer vorLayer = new DBLayer(LayerType.VOR, this, "VOR");
			UserWaypointLayer userWaypointLayer = new UserWaypointLayer(this);
			DBLayer towersLayer = new DBLayer(LayerType.Obstacles, this, "OBSTACLES");
			DBLayer webcamLayer = new DBLayer(LayerType.WebCams, this, "WEBCAMS");
			DBLayer paraHangLayer = new DBLayer(LayerType.ParaHang, this, "PARA_HANG");
			DBLayer helipadLayer = new DBLayer(LayerType.AirfieldHelipad, this, "AIRFIELD_HELIPAD");
			DBLayer airspaceATZLayer = new DBLayer(LayerType.AirspaceATZ, this, "AIRSPACE_ATZ");
            DBLayer airspaceCTALayer = new DBLayer(LayerType.AirspaceCTA, this, "AIRSPACE_CTA");
            DBLayer airspaceCTRLayer = new DBLayer(LayerType.AirspaceCTR, this, "AIRSPACE_CTR");
            DBLayer airspaceFADLayer = new DBLayer(LayerType.AirspaceFAD, this, "AIRSPACE_FAD");
            DBLayer airspaceFAPLayer = new DBLayer(LayerType.AirspaceFAP, this, "AIRSPACE_FAP");
            DBLayer airspaceFARLayer = new DBLayer(LayerType.AirspaceFAR, this, "AIRSPACE_FAR");
            DBLayer airspaceFIRLayer = new DBLayer(LayerType.AirspaceFIR, this, "AIRSPACE_FIR");
            DBLayer airspaceSpecialLayer = new DBLayer(LayerType.AirspaceSpecial, this, "AIRSPACE_SPECIAL");
            DBLayer airspaceTMALayer = new DBLayer(LayerType.AirspaceTMA, this, "AIRSPACE_TMA");
            DBLayer airspaceUTALayer = new DBLayer(LayerType.AirspaceUTA, this, "AIRSPACE_UTA");
            // Because VFR routes are tagged AirspaceSpecial, they get the special-airspace colours
            // in the airspace loop and the same Settings visibility as airspaceSpecialLayer. Their
            // widths and polygon flags are overridden after that loop.
            DBLayer airspaceVFRRoutesLayer = new DBLayer(LayerType.AirspaceSpecial, this, "AIRSPACE_VFRROUTES");
            DBLayer airspaceFANPLayer = new DBLayer(LayerType.AirspaceFANP, this, "AIRSPACE_FANP");
            TrackLayer otherTrackLayer = new TrackLayer(LayerType.TrackOther, this);
			TrackLayer currentTrackLayer = new TrackLayer(LayerType.TrackCurrent, this);
			FlightPlanLayer flightplanLayer = new FlightPlanLayer(LayerType.FlightPlan, this);
			DestinationsLayer destinationsLayer = new DestinationsLayer(LayerType.Destinations, this);

			// The display supplies the raster and overlay layers. Forecast and ADS-B also receive
			// the shared projection directly, in addition to the renderer projection set in the
			// final loop.
			this._demLayer = display.CreateDEMLayer(this);
			this._radarLayer = display.CreateRadarLayer(this);
			this._satelliteLayer = display.CreateSatelliteLayer(this);
			this._forecastLayer = display.CreateForecastLayer(this);
			this._forecastLayer.Projection = this._projection;
			this._adsbLayer = display.CreateADSBLayer(this);
			this._adsbLayer.Projection = this._projection;

			// Relative z-index
			this._layers.Add(this._demLayer);
			// The DEM base goes first, followed by coastline, satellite and radar, so the imagery
			// paints over the coastline fill. Topographic features, airspaces, navaids, routes and
			// tracks then stack upward.
			this._layers.Add(coastlineLayer);
			this._layers.Add(this._satelliteLayer);
			this._layers.Add(this._radarLayer);
			this._layers.Add(riverLayer);
			this._layers.Add(damsLayer);
			this._layers.Add(islandsLayer);
			this._layers.Add(urbanRegions);
			this._layers.Add(politicalLayer);
			this._layers.Add(urbanCenters);
			this._layers.Add(railroadLayer);
			this._layers.Add(roadLayer);
			this._layers.Add(runwaysLayer);
			this._layers.Add(airspaceFANPLayer);
			this._layers.Add(airspaceATZLayer);
			this._layers.Add(airspaceCTALayer);
			this._layers.Add(airspaceCTRLayer);
			this._layers.Add(airspaceFADLayer);
			this._layers.Add(airspaceFAPLayer);
			this._layers.Add(airspaceFARLayer);
			this._layers.Add(airspaceFIRLayer);
			this._layers.Add(airspaceSpecialLayer);
			this._layers.Add(airspaceVFRRoutesLayer);
            this._layers.Add(airspaceTMALayer);
            this._layers.Add(airspaceUTALayer);
			this._layers.Add(reportingpointsVFRLayer);
			this._layers.Add(reportingpointsLayer);
			this._layers.Add(airfieldsMicrolight);
			this._layers.Add(airfieldsRegistered);
			this._layers.Add(airfieldsUnregistered);
			this._layers.Add(helipadLayer);
			this._layers.Add(nondirectionalbeaconLayer);
			this._layers.Add(vordmeLayer);
			this._layers.Add(vorLayer);
			this._layers.Add(userWaypointLayer);
			this._layers.Add(flightplanLayer);
			this._layers.Add(destinationsLayer);
			this._layers.Add(otherTrackLayer);
			this._layers.Add(currentTrackLayer);
			this._layers.Add(towersLayer);
			this._layers.Add(webcamLayer);
			this._layers.Add(paraHangLayer);
			// Always on top, annotation layers
			this._layers.Add(this._forecastLayer);
			this._layers.Add(this._adsbLayer);

			// Nav stats is added after forecast and ADS-B, so it is the last layer drawn. Its
			// compass rose and RMI needle settings are assigned here, before the renderer loop
			// runs.
			this._navStatsLayer = display.CreateNavStatsLayer();
			_navStatsLayer.Projection = this._projection;
			_navStatsLayer.CompassRoseColour = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			_navStatsLayer.CompassRoseLabelColour = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			_navStatsLayer.CompassRoseRadius = 150.0;
			_navStatsLayer.CompassRoseTickIntervalInDegrees = 10.0;
			_navStatsLayer.CompassRoseMajorTickIntervalInTicks = 3;
			_navStatsLayer.CompassRoseMinorTickLength = 5.0;
			_navStatsLayer.CompassRoseMajorTickLength = 10.0;
			_navStatsLayer.CompassRoseStrokeWidth = 2.0;
			_navStatsLayer.CompassRoseLabelEdgeOffset = 20.0;
			_navStatsLayer.CompassRoseLabelFontName = "Helvetica";
			_navStatsLayer.RangeRingLabelFontName = "Helvetica";
			_navStatsLayer.RangeRingLabelBorderSize = 2.0;
			_navStatsLayer.RMINeedleRadiusPercentage = 100.0;
			_navStatsLayer.RMINeedleStrokeColour = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			_navStatsLayer.RMINeedleFillColour = new ColorARGB(0xff, 0xff, 0xff, 0xff);
			_navStatsLayer.RMINeedlePointerHalfWidth = 5.0;
			_navStatsLayer.RMINeedlePointerHeight = 10;
			_navStatsLayer.RMINeedleLabelRadiusPercentage = 60.0;
			_navStatsLayer.RMINeedleTrackUpHeadPointerRadiusPercentage = 40.0;
			_navStatsLayer.RMINeedleTrackUpTailPointerRadiusPercentage = -40.0;
			_navStatsLayer.RMINeedleLabelFontName = "Helvetica";
			_navStatsLayer.RMINeedleLabelTextSize = 10.0;
			_navStatsLayer.RMINeedleLabelTextColour = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			_navStatsLayer.RMINeedleLabelBackgroundColour = new ColorARGB(0xff, 0xff, 0xff, 0xff);
			_navStatsLayer.RMINeedleLabelMargin = 3;
			this._layers.Add(this._navStatsLayer);

			// Create the Renderers...
			foreach(var layer in this._layers) {
				// Every layer, nav stats included, gets a renderer chosen from its LayerType and
				// ShapeType. The styling code below dereferences these renderers, so this loop
				// must stay ahead of it.
				layer.Renderer = rendererFactory.CreateRenderer(layer.LayerType, layer.ShapeType);
			}

			// Basic default point attributes
			foreach(var layer in this._layers) {
				// Point layers get shared defaults. When a renderer is a MultiRenderer, only its
				// first sub-renderer is styled, and the overrides below then change label
				// placement and the second sub-renderer.
				if(layer.ShapeType == ShapeType.POINT) {
					var renderer = layer.Renderer;
					if(renderer is MultiRenderer) {
						renderer = (renderer as MultiRenderer).RendererAt(0);
					}
					renderer.GeomSize = new Dimensions(6f, 6f);
					renderer.PenWidth = 1.0;
					renderer.PenColor = new ColorARGB(0xff, 0x00, 0x00, 0x00);
					renderer.FillColor = new ColorARGB(0xff, 0xff, 0xff, 0xff);

					renderer.TextColor = new ColorARGB(0xff, 0x00, 0x00, 0x00);
					renderer.TextSize = 10;
					renderer.LabelLocation = LabelLocations.TOPRIGHT;
				}
			}

			(airfieldsRegistered.Renderer as MultiRenderer).RendererAt(0).LabelLocation = LabelLocations.BOTTOMRIGHT;
			(airfieldsUnregistered.Renderer as MultiRenderer).RendererAt(0).LabelLocation = LabelLocations.BOTTOMRIGHT;
			(airfieldsMicrolight.Renderer as MultiRenderer).RendererAt(0).LabelLocation = LabelLocations.BOTTOMRIGHT;
			// The helipad renderer is styled directly, while the three airfield layers go through
			// sub-renderer 0 of their MultiRenderers.
			helipadLayer.Renderer.LabelLocation = LabelLocations.BOTTOMRIGHT;

			foreach(var renderer in new IRenderer[] {
					airfieldsRegistered.Renderer, airfieldsUnregistered.Renderer, airfieldsMicrolight.Renderer
				}) {
				// Sub-renderer 1 of each airfield MultiRenderer gets a 3-wide pen in a colour with
				// alpha 0xb4; sub-renderer 0 keeps the point defaults. These casts require the
				// factory to return a MultiRenderer with at least two sub-renderers for each
				// airfield type.
				var renderer1 = (renderer as MultiRenderer).RendererAt(1);
				renderer1.PenWidth = 3;
				renderer1.PenColor = new ColorARGB(0xb4, 0x00, 0x00, 0x7f);
			}

			// Obstacle markers...
			towersLayer.Renderer.PenColor = new ColorARGB(0xff, 0xff, 0x00, 0x00);
			// This runs after the point-defaults loop, so the 9 by 9 symbol replaces the 6 by 6
			// default for obstacles.
			towersLayer.Renderer.GeomSize = new Dimensions(9f, 9f);
			towersLayer.Renderer.LabelLocation = LabelLocations.BOTTOMRIGHT;

			// Coastline...
			coastlineLayer.Renderer.FillColor = new ColorARGB(0xff, 0x00, 0x4d, 0xff);
			// Coastline and island polygons are closed and filled solid with no outline. Both
			// layers are LayerType.DEM, so they follow that type's visibility in Settings.
			coastlineLayer.Renderer.ClosePolygons = true;
			coastlineLayer.Renderer.FillPolygons = true;
			coastlineLayer.Renderer.OutlinePolygons = false;
			coastlineLayer.Renderer.FillPattern = false;

			// Islands...
			islandsLayer.Renderer.FillColor = new ColorARGB(0xff, 0xad, 0xcb, 0x3a);
			islandsLayer.Renderer.ClosePolygons = true;
			islandsLayer.Renderer.FillPolygons = true;
			islandsLayer.Renderer.OutlinePolygons = false;
			islandsLayer.Renderer.FillPattern = false;

			// Urban...
			urbanRegions.Renderer.PenColor = new ColorARGB(0xff, 0xfe, 0xfc, 0x2b);
			urbanRegions.Renderer.PenWidth = 1.0;
			urbanRegions.Renderer.FillColor = new ColorARGB(0xff, 0xfe, 0xfc, 0x2b);
			urbanRegions.Renderer.ClosePolygons = true;
			urbanRegions.Renderer.FillPolygons = true;
			urbanRegions.Renderer.OutlinePolygons = true;
			urbanRegions.Renderer.FillPattern = false;

			// Urban centers set the point defaults explicitly. If this layer's ShapeType is POINT,
			// the loop above has already set the same values.
			urbanCenters.Renderer.GeomSize = new Dimensions(6f, 6f);
			urbanCenters.Renderer.PenWidth = 1.0;
			urbanCenters.Renderer.PenColor = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			urbanCenters.Renderer.FillColor = new ColorARGB(0xff, 0xff, 0xff, 0xff);
			urbanCenters.Renderer.TextColor = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			urbanCenters.Renderer.TextSize = 10;
			urbanCenters.Renderer.LabelLocation = LabelLocations.TOPRIGHT;


			// Rail...
			railroadLayer.Renderer.PenColor = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			railroadLayer.Renderer.PenWidth = 4.0;
			// Rail uses a 4-wide dashed pen plus a second, 1-wide pen. The pattern {1, 4}
			// alternates a 1-unit dash with a 4-unit gap.
			railroadLayer.Renderer.DashPattern = new float[] { 1, 4 };
			railroadLayer.Renderer.PenColor2 = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			railroadLayer.Renderer.PenWidth2 = 1.0;

			railroadLayer.Renderer.ClosePolygons = false;
			railroadLayer.Renderer.FillPolygons = false;
			railroadLayer.Renderer.OutlinePolygons = true;
			railroadLayer.Renderer.FillPattern = false;

			// Runways...
			IRenderer innerRendererRunways = (runwaysLayer.Renderer as MultiRenderer).RendererAt(0);
			innerRendererRunways.PenColor = new ColorARGB(0xff, 0xff, 0xff, 0xff);
			innerRendererRunways.PenWidth = 2.0;
			innerRendererRunways.DashPattern = new float[] { 4, 2 };
			innerRendererRunways.PenColor2 = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			innerRendererRunways.PenWidth2 = 8.0;

			innerRendererRunways.ClosePolygons = false;
			innerRendererRunways.FillPolygons = false;
			innerRendererRunways.OutlinePolygons = true;
			innerRendererRunways.FillPattern = false;

			// Political...
			politicalLayer.Renderer.PenColor = new ColorARGB(0xff, 0xff, 0x00, 0x00);
			politicalLayer.Renderer.PenWidth = 2.0;

			politicalLayer.Renderer.ClosePolygons = false;
			politicalLayer.Renderer.FillPolygons = false;
			politicalLayer.Renderer.OutlinePolygons = true;
			politicalLayer.Renderer.FillPattern = false;

			// Airspaces...
			foreach(var layer in this._layers) {
				// Airspace styling selects layers by bitmask, so any type that shares a bit with
				// LayerType.Airspaces gets these widths and polygon flags. Colours then come from
				// the exact-type switch, and a type with no case keeps its factory colours.
				if((layer.LayerType & LayerType.Airspaces) != 0) {
					layer.Renderer.PenWidth = 2.0;
					layer.Renderer.PenWidth2 = 6.0;
					layer.Renderer.ClosePolygons = true;
					layer.Renderer.FillPolygons = false;
					layer.Renderer.OutlinePolygons = true;
					layer.Renderer.FillPattern = false;
				}

				switch(layer.LayerType) {
				case LayerType.AirspaceATZ:
					layer.Renderer.PenColor = new ColorARGB(0xff, 0x62, 0x62, 0xba);
					// Each case pairs an opaque main pen with a second pen at alpha 0x7f. ATZ and
					// CTR share colours, and so do FAD and FAP.
					layer.Renderer.PenColor2 = new ColorARGB(0x7f, 0x6c, 0x6c, 0xc4);
					break;
				case LayerType.AirspaceCTA:
					layer.Renderer.PenColor = new ColorARGB(0xff, 0x64, 0x64, 0x64);
					layer.Renderer.PenColor2 = new ColorARGB(0x7f, 0x6a, 0x6a, 0x73);
					break;
				case LayerType.AirspaceCTR:
					layer.Renderer.PenColor = new ColorARGB(0xff, 0x62, 0x62, 0xba);
					layer.Renderer.PenColor2 = new ColorARGB(0x7f, 0x6c, 0x6c, 0xc4);
					break;
				case LayerType.AirspaceFAD:
					layer.Renderer.PenColor = new ColorARGB(0xff, 0xff, 0x00, 0x00);
					layer.Renderer.PenColor2 = new ColorARGB(0x7f, 0xff, 0x15, 0x15);
					break;
				case LayerType.AirspaceFAP:
					layer.Renderer.PenColor = new ColorARGB(0xff, 0xff, 0x00, 0x00);
					layer.Renderer.PenColor2 = new ColorARGB(0x7f, 0xff, 0x15, 0x15);
					break;
				case LayerType.AirspaceFAR:
					layer.Renderer.PenColor = new ColorARGB(0xff, 0x00, 0x4d, 0x99);
					layer.Renderer.PenColor2 = new ColorARGB(0x7f, 0xcc, 0xef, 0xff);
					break;
				case LayerType.AirspaceFIR:
					layer.Renderer.PenColor = new ColorARGB(0xff, 0x2b, 0x6e, 0x2a);
					layer.Renderer.PenColor2 = new ColorARGB(0x7f, 0x2f, 0x82, 0x2d);
					break;
				case LayerType.AirspaceSpecial:
					layer.Renderer.PenColor = new ColorARGB(0xff, 0x99, 0x00, 0xcc);
					layer.Renderer.PenColor2 = new ColorARGB(0x7f, 0xa9, 0x00, 0xe1);
					break;
				case LayerType.AirspaceTMA:
					layer.Renderer.PenColor = new ColorARGB(0xff, 0x1b, 0x4f, 0x19);
					layer.Renderer.PenColor2 = new ColorARGB(0x7f, 0x1e, 0x62, 0x1c);
					break;
				case LayerType.AirspaceUTA:
					layer.Renderer.PenColor = new ColorARGB(0xff, 0x82, 0x1e, 0x77);
					layer.Renderer.PenColor2 = new ColorARGB(0x7f, 0x97, 0x1e, 0x8b);
					break;
                case LayerType.AirspaceFANP:
                    layer.Renderer.PenColor = new ColorARGB(0xff, 0x00, 0x00, 0x00);
                    layer.Renderer.PenColor2 = new ColorARGB(0x7f, 0xff, 0xff, 0xff);
                    break;
                }
			}

			// VFR Routes...
			airspaceVFRRoutesLayer.Renderer.PenWidth = 4.0;
			// This is set after the airspace loop so these values win. The second pen width is
			// zeroed and the route lines are left as open polylines, while the colours stay those
			// of AirspaceSpecial.
			airspaceVFRRoutesLayer.Renderer.PenWidth2 = 0.0;
			airspaceVFRRoutesLayer.Renderer.ClosePolygons = false;
			airspaceVFRRoutesLayer.Renderer.FillPolygons = false;
			airspaceVFRRoutesLayer.Renderer.OutlinePolygons = true;
			airspaceVFRRoutesLayer.Renderer.FillPattern = false;

			// Rivers...
			riverLayer.Renderer.PenColor = new ColorARGB(0xff, 0x00, 0x85, 0xd2);
			riverLayer.Renderer.PenWidth = 1.0;

			riverLayer.Renderer.ClosePolygons = false;
			riverLayer.Renderer.FillPolygons = false;
			riverLayer.Renderer.OutlinePolygons = true;
			riverLayer.Renderer.FillPattern = false;

			// Dams...
			damsLayer.Renderer.PenColor = new ColorARGB(0xff, 0x00, 0x85, 0xd2);
			damsLayer.Renderer.PenWidth = 1.0;
			damsLayer.Renderer.FillColor = new ColorARGB(0xff, 0x00, 0x85, 0xd2);

			damsLayer.Renderer.ClosePolygons = true;
			damsLayer.Renderer.FillPolygons = true;
			damsLayer.Renderer.OutlinePolygons = true;
			damsLayer.Renderer.FillPattern = false;


			// Roads...
			roadLayer.Renderer.PenColor = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			roadLayer.Renderer.PenWidth = 1.0;

			roadLayer.Renderer.ClosePolygons = false;
			roadLayer.Renderer.FillPolygons = false;
			roadLayer.Renderer.OutlinePolygons = true;
			roadLayer.Renderer.FillPattern = false;

			// Flightplan...
			IRenderer innerRendererFP = (flightplanLayer.Renderer as MultiRenderer).RendererAt(0);
			innerRendererFP.PenColor = new ColorARGB(0xff, 0xff, 0xff, 0xff);
			innerRendererFP.PenWidth = 3.0;
			innerRendererFP.PenWidth2 = 5.0;
			innerRendererFP.PenColor2 = new ColorARGB(0xff, 0x00, 0x00, 0x00);

			innerRendererFP.ClosePolygons = false;
			innerRendererFP.FillPolygons = false;
			innerRendererFP.OutlinePolygons = true;
			innerRendererFP.FillPattern = false;

			// The flight plan's second sub-renderer must be a MultiFeaturePointRenderer. Its inner
			// point renderer draws waypoints as 12 by 12 symbols, labelled to the right on a white
			// backdrop.
			IRenderer innerRendererFPPoint = ((flightplanLayer.Renderer as MultiRenderer).RendererAt(1) as MultiFeaturePointRenderer).GetPointRenderer();
			innerRendererFPPoint.GeomSize = new Dimensions(12f, 12f);
			innerRendererFPPoint.PenWidth = 1.0;
			innerRendererFPPoint.PenColor = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			innerRendererFPPoint.FillColor = new ColorARGB(0xff, 0xff, 0xff, 0xff);
			innerRendererFPPoint.TextColor = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			innerRendererFPPoint.TextSize = 10;
			innerRendererFPPoint.LabelLocation = LabelLocations.CENTERRIGHT;
			innerRendererFPPoint.LabelBackdropColor = new ColorARGB(0xff, 0xff, 0xff, 0xff);
			innerRendererFPPoint.UseLabelBackdrop = true;


			// Destinations...
			IRenderer innerRendererDestinations = (destinationsLayer.Renderer as MultiRenderer).RendererAt(0);
			innerRendererDestinations.PenColor = new ColorARGB(0xff, 0x3f, 0xea, 0xf5);
			innerRendererDestinations.PenWidth = 3.0;
			innerRendererDestinations.PenWidth2 = 5.0;
			innerRendererDestinations.PenColor2 = new ColorARGB(0xff, 0x00, 0x00, 0x00);

			innerRendererDestinations.ClosePolygons = false;
			innerRendererDestinations.FillPolygons = false;
			innerRendererDestinations.OutlinePolygons = true;
			innerRendererDestinations.FillPattern = false;

			// Destinations reuse the flight plan layout and change only the main line colour and
			// the waypoint fill.
			IRenderer innerRendererDestinationsPoint = ((destinationsLayer.Renderer as MultiRenderer).RendererAt(1) as MultiFeaturePointRenderer).GetPointRenderer();
			innerRendererDestinationsPoint.GeomSize = new Dimensions(12f, 12f);
			innerRendererDestinationsPoint.PenWidth = 1.0;
			innerRendererDestinationsPoint.PenColor = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			innerRendererDestinationsPoint.FillColor = new ColorARGB(0xff, 0x3f, 0xea, 0xf5);
			innerRendererDestinationsPoint.TextColor = new ColorARGB(0xff, 0x00, 0x00, 0x00);
			innerRendererDestinationsPoint.TextSize = 10;
			innerRendererDestinationsPoint.LabelLocation = LabelLocations.CENTERRIGHT;
			innerRendererDestinationsPoint.LabelBackdropColor = new ColorARGB(0xff, 0xff, 0xff, 0xff);
			innerRendererDestinationsPoint.UseLabelBackdrop = true;

			// Current track...
			currentTrackLayer.Renderer.PenColor = new ColorARGB(0xff, 0xff, 0xff, 0x00);
			currentTrackLayer.Renderer.PenWidth = 3.0;
			currentTrackLayer.Renderer.PenWidth2 = 5.0;
			currentTrackLayer.Renderer.PenColor2 = new ColorARGB(0xff, 0x00, 0x00, 0x00);

			currentTrackLayer.Renderer.ClosePolygons = false;
			currentTrackLayer.Renderer.FillPolygons = false;
			currentTrackLayer.Renderer.OutlinePolygons = true;
			currentTrackLayer.Renderer.FillPattern = false;

			// Other tracks...
			otherTrackLayer.Renderer.PenColor = new ColorARGB(0xff, 0xff, 0xb3, 0x00);
			otherTrackLayer.Renderer.PenWidth = 3.0;
			otherTrackLayer.Renderer.PenWidth2 = 5.0;
			otherTrackLayer.Renderer.PenColor2 = new ColorARGB(0xff, 0x00, 0x00, 0x00);

			otherTrackLayer.Renderer.ClosePolygons = false;
			otherTrackLayer.Renderer.FillPolygons = false;
			otherTrackLayer.Renderer.OutlinePolygons = true;
			otherTrackLayer.Renderer.FillPattern = false;


			// Required Final Step: Attach the Projection
			foreach(var layer in this._layers) {
				// This runs last so every renderer, including those styled above, holds the shared
				// projection that Draw updates. Layers whose LayerType is 0 skip the Settings
				// lookup and keep the Visible value they were created with.
				if(layer.Renderer != null) {
					layer.Renderer.Projection = this._projection;
				}
				if(layer.LayerType != 0) {
					layer.Visible = Settings.GetInstance().LayerVisible(layer.LayerType);
				}
			}
		}

		public void Dispose() {
			// Only the three connections are closed here. Layers and renderers are not touched.
			if(this._dbConnectionNav != null) {
				this._dbConnectionNav.Close();
			}
			if(this._dbConnectionTopo != null) {
				this._dbConnectionTopo.Close();
			}
			if(this._dbConnectionDEM != null) {
				this._dbConnectionDEM.Close();
			}
		}
		// ****************************************
		
        // ****************************************
        // MARK: - Method
		public void Draw(GeoRect clipRect, MotionData motionData, LayerType layersToExclude) {
			// Renders one frame. It configures the shared projection from Settings and the motion
			// data, derives a geographic box around the rotated view, and then draws each visible,
			// non-excluded layer in list order. It stops early if the UI hides the map or the
			// interrupt callback fires. Only the center of clipRect is used.
			GeoRect featureVisibilityClip;		// The clip rectangle to use when considering visibility of a feature.  Note that this is larger than the clipRect (to take
												// into account the size of the point symbol)
			Settings settings = Settings.GetInstance();
			Controller controller = Controller.Instance();
			double trackingAngle = 0.0;

			// Map in a rendering burst is about to take place - record the layers decluttered from it
			_declutteredLayers = layersToExclude;
			
			// Only track-up mode rotates the map to the true track. Other modes leave
			// trackingAngle at 0, which is north up.
			if(settings.CurrentDisplayMode == Settings.DisplayMode.TRACK_UP) {		// Current (OSD style)
				trackingAngle = motionData.TrueTrack;
			}

			// Set the Projection properties...
			GeoPoint centerViewPoint = clipRect.Center();
			// The range in nautical miles becomes the view height in degrees. The width follows
			// from this height and the aspect ratio.
			double viewHeightInDegrees = Convert.NauticalMilesToDegreesDistance(settings.Range);
			// The view rotates about the center of the clip rectangle.
			_projection.RotationPoint = centerViewPoint;
			// While panning or rubber-banding, the previous rotation is kept so the view does not
			// spin under the user's gesture; north up has no rotation to keep.
			if((!settings.PanModeActive && !settings.RubberBandingActive) || settings.CurrentDisplayMode == Settings.DisplayMode.NORTH_UP) {
				_projection.Rotation = trackingAngle;
			}
			_projection.ViewHeightInDegrees = viewHeightInDegrees;
			// Outside track-up mode the forward factor is fixed at 0.5, which centres the view
			// point vertically.
			_projection.ForwardRangeFactor = settings.CurrentDisplayMode == Settings.DisplayMode.TRACK_UP ? settings.ForwardRangePercentage : 0.5;
			_projection.ViewWidthHeightRatio = this._aspectRatio;

			// Find the min and max point of the view...
			double minLon = double.MaxValue;
			double maxLon = double.MinValue;
			double minLat = double.MaxValue;
			double maxLat = double.MinValue;

			// Projecting all four corners and taking the minimum and maximum gives an axis-aligned
			// box around the rotated view. For a square view rotated 45 degrees, the corners land
			// on the midpoints of the box edges, so each side of the box is about 1.41 times the
			// view's side.
			foreach(Point normalPt in this._viewRectVertices) {
				GeoPoint geoPt = this._projection.NormalSpacePointToGeoPoint(normalPt);
				minLon = Math.Min(minLon, geoPt.Lon);
				maxLon = Math.Max(maxLon, geoPt.Lon);
				minLat = Math.Min(minLat, geoPt.Lat);
				maxLat = Math.Max(maxLat, geoPt.Lat);
			}

			// GeoRect takes NW and then SE, so NW is (min lon, max lat) and SE is (max lon, min
			// lat). The hit-test queries read the corners back in this same convention.
			featureVisibilityClip = new GeoRect(new GeoPoint(minLon, maxLat), new GeoPoint(maxLon, minLat));
			
			// Render...
			_display.ApplyMainProjection();
			_display.Clear(new ColorARGB(0xff, 0xff, 0x00, 0xff));					// This colour will only be visible if the background map is completely missing (won't be seen in all tiles)

			Console.WriteLine("Start rendering...");
			// The per-frame counters and the drawn-layer mask are reset before the loop, so the
			// totals printed at the end cover only this render.
			LRUQueue.ResetNoOfRequests();
			_debugTotalContainers = 0;
			_debugCachedContainers = 0;
			_debugUncachedContainers = 0;
			_currentlyVisibleLayersMask = 0;
			
			foreach(var layer in this._layers) {
				// This is checked before each layer, so hiding the map UI stops the render at the
				// next layer boundary without drawing that layer.
				if(!controller.MapUIVisible) {
					break;
				}
				
				// A layer is drawn only if it is visible and none of its type bits overlap
				// layersToExclude. For example, a layer of type 0b0100 is skipped when
				// layersToExclude is 0b0110, and drawn when it is 0b0010.
				if(layer.Visible && ((layer.LayerType & layersToExclude) == 0)) {
					layer.Draw(featureVisibilityClip);
					_currentlyVisibleLayersMask = (ulong)layer.LayerType | _currentlyVisibleLayersMask;
				}
							
				// The callback is polled after every layer, drawn or not. A true result abandons
				// the remaining layers for this frame.
				if(_uiInterruptRendering()) {
					break;
				}
			}

			Console.WriteLine("Finish rendering...");
			Console.WriteLine("Total: " + this._debugTotalContainers + "; Uncached: " + this._debugUncachedContainers + "; Cached: " + this._debugCachedContainers);
		}

		// ****************************************
		// MARK: - Hit Detection
		public IFeature FindFeature(string ID, double targetLon = 0.0, double targetLat = 0.0) {
			// Looks up a navigation feature by exact Ident or Name, falling back to user
			// waypoints. With no target location the first matching row wins; otherwise the row
			// nearest the target in plain lon/lat distance wins.
			DBFeature currentFeature = null;

			// An empty ID returns null at once. A leading '+' is stripped before matching, so
			// '+ABC' searches for 'ABC'.
			if(ID.Length == 0) {
				return null;
			}
			if(ID[0] == '+') {
				ID = ID.Remove(0, 1);
			}

			// Both parameters carry the same ID, so a single query matches either column.
			var commandSearchString = new SqliteCommand("SELECT Id, Name, Lat, Lon, Ident, Elevation, Freq FROM Feature WHERE Ident = @param1 OR Name = @param2", DBConnectionNav);
			SqliteParameter identParam = commandSearchString.CreateParameter();

			identParam.ParameterName = "param1";
			SqliteParameter nameParam = commandSearchString.CreateParameter();
			nameParam.ParameterName = "param2";

			identParam.Value = ID;
			nameParam.Value = ID;

			commandSearchString.Parameters.Add(identParam);
			commandSearchString.Parameters.Add(nameParam);

			var commandSearchStringReader = commandSearchString.ExecuteReader();

			// A row at or beyond this distance from the target is never chosen.
			double currentMinDistance = 5000.0;

			if(commandSearchStringReader.HasRows) {
				while(commandSearchStringReader.Read()) {
					int Id = commandSearchStringReader.IsDBNull(0) ? 0 : System.Convert.ToInt32(commandSearchStringReader[0]);
					string Name = commandSearchStringReader.IsDBNull(1) ? "" : System.Convert.ToString(commandSearchStringReader[1]);
					double Lat = commandSearchStringReader.IsDBNull(2) ? 0.0 : System.Convert.ToDouble(commandSearchStringReader[2]);
					double Lon = commandSearchStringReader.IsDBNull(3) ? 0.0 : System.Convert.ToDouble(commandSearchStringReader[3]);
					string Ident = commandSearchStringReader.IsDBNull(4) ? "" : System.Convert.ToString(commandSearchStringReader[4]);
					string elev = commandSearchStringReader.IsDBNull(5) ? "" : System.Convert.ToString(commandSearchStringReader[5]);
					// The elevation text is parsed as a number of feet and converted to meters. An
					// empty or null value becomes -1, which skips the conversion and is passed to
					// DBFeature as the no-elevation value.
					double elevation = elev.Length == 0 ? -1.0 : System.Convert.ToDouble(elev);
					if(elevation >= 0.0) {
						elevation = Convert.FeetToMeters(elevation);
					}
					string rawFreq = commandSearchStringReader.IsDBNull(6) ? "" : System.Convert.ToString(commandSearchStringReader[6]);
					// A target of exactly (0, 0) is read as no target, and the first row is taken.
					if(targetLon == 0.0 && targetLat == 0.0) {
						currentFeature = new DBFeature(this.DBConnectionNav, Id, Name, Lat, Lon, Ident, LayerType.Unknown, elevation, rawFreq);
						break;
					}
					else {
						// The distance is Euclidean in degrees. For a target at (10, 50), rows at
						// (10.1, 50) and (12, 50) give 0.1 and 2, so the first is kept. A later
						// row at an equal distance does not replace an earlier one.
						double distanceFromTarget = GeomUtils.Magnitude(new Point(Lon, Lat), new Point(targetLon, targetLat));
						if(distanceFromTarget < currentMinDistance) {
							currentMinDistance = distanceFromTarget;
							currentFeature = new DBFeature(this.DBConnectionNav, Id, Name, Lat, Lon, Ident, LayerType.Unknown, elevation, rawFreq);
						}
					}
				}
			}

			commandSearchStringReader.Close();
			commandSearchString.Dispose();

			// User waypoints are searched only when no database row matched. Both a waypoint's ID
			// and Name are compared with the stripped ID. Any exception during this search is
			// swallowed, and the null result is returned.
			if(currentFeature == null) {
				try {
					UserWaypoint waypoint = UserWaypoints.Instance().Waypoints().FirstOrDefault(waypoint => (waypoint.ID == ID || waypoint.Name == ID));
					if(waypoint != null) {
						return waypoint;
					}
				}
				catch(Exception) {
				}
			}

			return currentFeature;
		}

		/// <summary>
		/// Returns every feature whose layer type overlaps layerMask, minus date-excluded ids. When
		/// onlyUserEnabledLayers is true, the result is also limited to the layers visible in
		/// Settings. All user waypoints follow when their type is both requested and visible. No
		/// location filter is applied.
		/// </summary>
		public IEnumerable<IFeature> NavaidFeatures(LayerType layerMask = LayerType.NavAids, bool onlyUserEnabledLayers = true) {
			List<IFeature> results = new List<IFeature>();

			// With all bits set, there is no visibility filter when onlyUserEnabledLayers is
			// false.
			ulong visibleMask = UInt64.MaxValue;

			if(onlyUserEnabledLayers) {
				visibleMask = (ulong)Settings.GetInstance().VisibleLayers;
			}

			// The combined mask is written into the SQL as a decimal number. For example,
			// layerMask 6 (0b110) with visible layers 3 (0b011) gives 2, so only layers whose
			// TypeId has that bit set match. A combined mask of 0 matches no rows.
			SqliteCommand commandSearchString = new SqliteCommand("SELECT B.Id, B.Name, B.Lat, B.Lon, B.Ident, B.Elevation, B.Freq FROM Layer A, Feature B WHERE A.TypeId & " + ((UInt64)layerMask & visibleMask).ToString() + " <>  0 AND A.Id = B.LayerId", DBConnectionNav);
			SqliteDataReader commandSearchStringReader = commandSearchString.ExecuteReader();

			if(commandSearchStringReader.HasRows) {
				while(commandSearchStringReader.Read()) {
					int Id = commandSearchStringReader.IsDBNull(0) ? 0 : System.Convert.ToInt32(commandSearchStringReader[0]);
					if(!this.DateExcludedFeature(Id)) {
						string Name = commandSearchStringReader.IsDBNull(1) ? "" : System.Convert.ToString(commandSearchStringReader[1]);
						double Lat = commandSearchStringReader.IsDBNull(2) ? 0.0 : System.Convert.ToDouble(commandSearchStringReader[2]);
						double Lon = commandSearchStringReader.IsDBNull(3) ? 0.0 : System.Convert.ToDouble(commandSearchStringReader[3]);
						string Ident = commandSearchStringReader.IsDBNull(4) ? "" : System.Convert.ToString(commandSearchStringReader[4]);
						string elev = commandSearchStringReader.IsDBNull(5) ? "" : System.Convert.ToString(commandSearchStringReader[5]);
						double elevation = elev.Length == 0 ? -1.0 : System.Convert.ToDouble(elev);
						if(elevation >= 0.0) {
							elevation = Convert.FeetToMeters(elevation);
						}
						string rawFreq = commandSearchStringReader.IsDBNull(6) ? "" : System.Convert.ToString(commandSearchStringReader[6]);
						// Features are tagged LayerType.Unknown here, unlike the range search,
						// which reads each feature's real type.
						results.Add(new DBFeature(this.DBConnectionNav, Id, Name, Lat, Lon, Ident, LayerType.Unknown, elevation, rawFreq));
					}
				}
			}
			commandSearchStringReader.Close();
			commandSearchString.Dispose();

			// Waypoints need the UserWaypoints bit in both masks. They are added with no date
			// check and no location filter.
			if((visibleMask & ((ulong)LayerType.UserWaypoints & (ulong)layerMask)) != 0) {
				foreach(var waypoint in UserWaypoints.Instance().Waypoints()) {
					results.Add(waypoint);
				}
			}

			return results;
		}

		/// <summary>
		/// Collects hit-test results in a fixed order. First come nav-aid points, plus WebCams and
		/// ParaHang when requested, then flight plan hits, then airspaces unless excluded, then the
		/// forecast hit, then ADS-B traffic. Weather and traffic are consulted only when their
		/// layer is visible.
		/// </summary>
		public IEnumerable<IFeature> FeaturesByGeoRect(GeoRect hitRect, bool excludeAirspaces = false, bool excludeDeclutteredLayers = false, bool includeWeather = false, bool includeADSBTraffic = false, bool includeWebcams = false, bool includeParaHang = false) {
			List<IFeature> results = new List<IFeature>();

			LayerType layerType = LayerType.NavAids;

			if(includeWebcams) {
				layerType = layerType | LayerType.WebCams;
			}
			if(includeParaHang) {
				layerType = layerType | LayerType.ParaHang;
			}

			this.PointFeaturesInGeoRect(hitRect, layerType, results, excludeDeclutteredLayers);
			// The flight plan is always consulted, whatever the visibility and declutter flags.
			FlightPlan.Instance().FlightPlanHits(hitRect, results);

			if(!excludeAirspaces) {
				this.AirspaceFeaturesInGeoRect(hitRect, results, excludeDeclutteredLayers);
			}

			if(includeWeather && this._forecastLayer.Visible) {
				IFeature feature = this._forecastLayer.HitDetection(hitRect);
				if(feature != null) {
					results.Add(feature);
				}
			}

			if(includeADSBTraffic && this._adsbLayer.Visible) {
				this._adsbLayer.TrafficHits(hitRect, results);
			}

			return results;
		}

		/// <summary>
		/// Range search over the Feature table with inclusive bounds. NW supplies the lower
		/// longitude and the upper latitude bound, and SE supplies the others. A box passed with NW
		/// at (max lon, min lat) therefore returns no database rows.
		/// </summary>
		private void PointFeaturesInGeoRect(GeoRect hitRect, LayerType layerType, List<IFeature> results, bool excludeDeclutteredLayers) {
			ulong visibleMask = (ulong)Settings.GetInstance().VisibleLayers;

			// Clears the types decluttered in the last Draw. For example, visible 0b1110 with
			// decluttered 0b0100 leaves 0b1010.
			if(excludeDeclutteredLayers) {
				ulong declutteredBits = (ulong)this._declutteredLayers;
				visibleMask = visibleMask & ~declutteredBits;
			}

			// Joining LayerType C on A.TypeId returns the layer's type id as column 6, which
			// becomes the feature's LayerType. Only the type mask is concatenated into the text;
			// the coordinates go through parameters.
			string rangeSearchStatement = "SELECT B.Id, B.Name, B.Lat, B.Lon, B.Ident, B.Elevation, C.Id, B.Freq FROM Layer A, Feature B, LayerType C WHERE A.TypeId & " + ((UInt64)layerType & visibleMask).ToString() + " <>  0 AND A.Id = B.LayerId AND B.Lon >= @lonLowerBound\r\n" +
			"\t\t\t\tAND B.Lon <= @lonUpperBound\r\n" +
			"\t\t\t\tAND B.Lat <= @latUpperBound AND B.Lat >= @latLowerBound AND A.TypeId = C.Id";

			var commandSearchString = new SqliteCommand(rangeSearchStatement, DBConnectionNav);
			SqliteParameter lonLowerBound = commandSearchString.CreateParameter();
			lonLowerBound.ParameterName = "lonLowerBound";
			lonLowerBound.Value = hitRect.NW.Lon;
			SqliteParameter lonUpperBound = commandSearchString.CreateParameter();
			lonUpperBound.ParameterName = "lonUpperBound";
			lonUpperBound.Value = hitRect.SE.Lon;
			SqliteParameter latUpperBound = commandSearchString.CreateParameter();
			latUpperBound.ParameterName = "latUpperBound";
			latUpperBound.Value = hitRect.NW.Lat;
			SqliteParameter latLowerBound = commandSearchString.CreateParameter();
			latLowerBound.ParameterName = "latLowerBound";
			latLowerBound.Value = hitRect.SE.Lat;
			commandSearchString.Parameters.Add(lonLowerBound);
			commandSearchString.Parameters.Add(lonUpperBound);
			commandSearchString.Parameters.Add(latUpperBound);
			commandSearchString.Parameters.Add(latLowerBound);
			var commandSearchStringReader = commandSearchString.ExecuteReader();

			if(commandSearchStringReader.HasRows) {
				while(commandSearchStringReader.Read()) {
					int Id = commandSearchStringReader.IsDBNull(0) ? 0 : System.Convert.ToInt32(commandSearchStringReader[0]);
					if(!this.DateExcludedFeature(Id)) {
						string Name = commandSearchStringReader.IsDBNull(1) ? "" : System.Convert.ToString(commandSearchStringReader[1]);
						double Lat = commandSearchStringReader.IsDBNull(2) ? 0.0 : System.Convert.ToDouble(commandSearchStringReader[2]);
						double Lon = commandSearchStringReader.IsDBNull(3) ? 0.0 : System.Convert.ToDouble(commandSearchStringReader[3]);
						string Ident = commandSearchStringReader.IsDBNull(4) ? "" : System.Convert.ToString(commandSearchStringReader[4]);
						string elev = commandSearchStringReader.IsDBNull(5) ? "" : System.Convert.ToString(commandSearchStringReader[5]);
						double elevation = elev.Length == 0 ? -1.0 : System.Convert.ToDouble(elev);
						if(elevation >= 0.0) {
							elevation = Convert.FeetToMeters(elevation);
						}
						// The type id is read as Int64 and then cast to ulong, so an id with the
						// top bit set keeps its bit pattern.
						LayerType Type = (LayerType)(ulong)System.Convert.ToInt64(commandSearchStringReader[6]);
						string rawFreq = commandSearchStringReader.IsDBNull(7) ? "" : System.Convert.ToString(commandSearchStringReader[7]);
						results.Add(new DBFeature(this.DBConnectionNav, Id, Name, Lat, Lon, Ident, Type, elevation, rawFreq));
					}
				}
			}
			commandSearchStringReader.Close();
			commandSearchString.Dispose();

			// Add user waypoints...

			if((visibleMask & (ulong)LayerType.UserWaypoints) != 0) {
				foreach(var waypoint in UserWaypoints.Instance().Waypoints()) {
					if(hitRect.Contains(new GeoPoint(waypoint.Lon, waypoint.Lat))) {
						results.Add(waypoint);
					}
				}
			}
		}

		/// <summary>
		/// Finds airspaces whose boundary comes within half the box width of the box center.
		/// Candidates come from the quad key index table, and each is then tested geometrically. A
		/// hit is returned at its closest boundary point instead of its stored position.
		/// </summary>
		private void AirspaceFeaturesInGeoRect(GeoRect hitRect, List<IFeature> results, bool excludeDeclutteredLayers) {
			int[] overlappingQuadKeys = QuadKey.GetOverlappingQuadKeys(hitRect);

			uint count = 0;
			string inClause = "";
			// Builds the comma-separated IN list, so quad keys 12, 13 and 20 become "12, 13, 20".
			// count decides when a separator is needed and whether any key was found.
			foreach(int quadKey in overlappingQuadKeys) {
				if(count++ != 0) {
					inClause += ", ";
				}
				inClause += quadKey.ToString();
			}

			// When no quad keys overlap, no query runs and nothing is added.
			if(count != 0) {
				ulong visibleMask = (ulong)Settings.GetInstance().VisibleLayers;

				if(excludeDeclutteredLayers) {
					ulong declutteredBits = (ulong)this._declutteredLayers;
					visibleMask = visibleMask & ~declutteredBits;
				}

				GeoPoint centerPoint = new GeoPoint((hitRect.NW.Lon + hitRect.SE.Lon) / 2, (hitRect.NW.Lat + hitRect.SE.Lat) / 2);
				// Only the longitude span sets the radius. For example, a box from lon 10.0 to
				// 10.2 gives 0.1 degrees around its center, whatever its latitude span.
				double distance = (hitRect.SE.Lon - hitRect.NW.Lon) / 2; // Ignore Zoom

				// DISTINCT drops duplicate rows when a feature is indexed under several of the
				// listed quad keys.
				SqliteCommand commandSearchString = new SqliteCommand("SELECT DISTINCT A.Id, A.Name, A.Lat, A.Lon, A.Ident, C.Id, A.Freq FROM Feature A, Layer X, LayerType C, MultiQuadFeatureQuadKeyMatch B WHERE A.Id = B.FeatureId AND B.QuadKey IN (" + inClause + ") AND A.LayerId = X.Id AND X.TypeId & " + ((UInt64)LayerType.Airspaces & visibleMask).ToString() + " <> 0 AND X.TypeId = C.Id", DBConnectionNav);
				SqliteDataReader commandSearchStringReader = commandSearchString.ExecuteReader();

				if(commandSearchStringReader.HasRows) {
					while(commandSearchStringReader.Read()) {
						int Id = commandSearchStringReader.IsDBNull(0) ? 0 : System.Convert.ToInt32(commandSearchStringReader[0]);
						if(!this.DateExcludedFeature(Id)) {
							string Name = commandSearchStringReader.IsDBNull(1) ? "" : System.Convert.ToString(commandSearchStringReader[1]);
							double Lat = commandSearchStringReader.IsDBNull(2) ? 0.0 : System.Convert.ToDouble(commandSearchStringReader[2]);
							double Lon = commandSearchStringReader.IsDBNull(3) ? 0.0 : System.Convert.ToDouble(commandSearchStringReader[3]);
							string Ident = commandSearchStringReader.IsDBNull(4) ? "" : System.Convert.ToString(commandSearchStringReader[4]);
							LayerType Type = (LayerType)System.Convert.ToUInt64(commandSearchStringReader[5]);
							string rawFreq = commandSearchStringReader.IsDBNull(6) ? "" : System.Convert.ToString(commandSearchStringReader[6]);

							// The probe feature sits at the box center only to run the boundary
							// test. Results carry closestPoint instead of the row's Lat and Lon,
							// with Y as latitude and X as longitude.
							DBFeature checkedFeature = new DBFeature(this.DBConnectionNav, Id, Name, centerPoint.Lat, centerPoint.Lon, Ident, Type, -1.0/* elevation */, rawFreq),
								closestPointFeature = null;

							Point closestPoint;

							if(checkedFeature.BoundaryWithinDistanceOfPoint(centerPoint, distance, true, out closestPoint)) {
								closestPointFeature = new DBFeature(this.DBConnectionNav, Id, Name, closestPoint.Y, closestPoint.X, Ident, Type, -1.0/* elevation */, rawFreq);
								results.Add(closestPointFeature);
							}
						}
					}
				}
				commandSearchStringReader.Close();
				commandSearchString.Dispose();
			}
		}

		/// <summary>
		/// Returns one pair for each point where the segment from pt1 to pt2 crosses a visible
		/// airspace boundary, so a boundary crossed twice yields two pairs with the same feature.
		/// Decluttered layers are not excluded, and the features carry LayerType.Unknown and a 0,0
		/// position.
		/// </summary>
		public IEnumerable<Tuple<IFeature, GeoPoint>> VectorAirspaceIntersections(GeoPoint pt1, GeoPoint pt2) {
			List<Tuple<IFeature, GeoPoint>> results = new List<Tuple<IFeature, GeoPoint>>();
			
			Settings settings = Settings.GetInstance();
			
			// The GeoRect around pt1 and pt2, with NW(min lon, max lat) and SE(max lon, min lat)
			
			GeoPoint NW = new GeoPoint(Math.Min(pt1.Lon,pt2.Lon),Math.Max(pt1.Lat, pt2.Lat));
			GeoPoint SE = new GeoPoint(Math.Max(pt1.Lon,pt2.Lon),Math.Min(pt1.Lat, pt2.Lat));
			
			// The quad keys overlapping the segment's bounding box give the candidate set. The
			// exact crossing test runs per feature below.
			int[] overlappingQuadKeys = QuadKey.GetOverlappingQuadKeys(new GeoRect(NW, SE));
			
			uint count = 0;
			string inClause = "";
			foreach(int quadKey in overlappingQuadKeys) {
				if(count++ != 0) {
					inClause += ", ";
				}
				inClause += quadKey.ToString();
			}
			
			if(count != 0) {
				ulong visibleMask = (ulong)settings.VisibleLayers;
				SqliteCommand commandSearchString = new SqliteCommand("SELECT DISTINCT A.Id, A.Name, A.Lat, A.Lon, A.Ident, A.Freq FROM Feature A, Layer X, MultiQuadFeatureQuadKeyMatch B WHERE A.Id = B.FeatureId AND B.QuadKey IN (" + inClause + ") AND A.LayerId = X.Id AND X.TypeId & " + ((UInt64)LayerType.Airspaces & visibleMask).ToString() + " <> 0", DBConnectionNav);
				SqliteDataReader commandSearchStringReader = commandSearchString.ExecuteReader();

				if(commandSearchStringReader.HasRows) {
					while(commandSearchStringReader.Read()) {
						int Id = commandSearchStringReader.IsDBNull(0) ? 0 : System.Convert.ToInt32(commandSearchStringReader[0]);
						if(!this.DateExcludedFeature(Id)) {
							string Name = commandSearchStringReader.IsDBNull(1) ? "" : System.Convert.ToString(commandSearchStringReader[1]);
							double Lat = commandSearchStringReader.IsDBNull(2) ? 0.0 : System.Convert.ToDouble(commandSearchStringReader[2]);
							double Lon = commandSearchStringReader.IsDBNull(3) ? 0.0 : System.Convert.ToDouble(commandSearchStringReader[3]);
							string Ident = commandSearchStringReader.IsDBNull(4) ? "" : System.Convert.ToString(commandSearchStringReader[4]);
							string rawFreq = commandSearchStringReader.IsDBNull(5) ? "" : System.Convert.ToString(commandSearchStringReader[5]);

							DBFeature checkedFeature = new DBFeature(this.DBConnectionNav, Id, Name, 0.0, 0.0, Ident, LayerType.Unknown, -1.0, rawFreq);

							var points = new List<Point>();
							// BoundaryIntersectsVector fills points with each crossing. X is
							// longitude and Y is latitude, matching GeoPoint's lon, lat order.
							if(checkedFeature.BoundaryIntersectsVector(pt1, pt2, true, points)) {
								foreach(var point in points) {
									GeoPoint geo = new GeoPoint(point.X, point.Y);
									results.Add(new Tuple<IFeature, GeoPoint>(checkedFeature, geo));
								}
							}
						}
					}
				}
				commandSearchStringReader.Close();
				commandSearchString.Dispose();
			}

			return results;
		}
		// ****************************************

		// ****************************************
		// MARK: - Map MetaData
		private void LoadMapMetaData() {
			// Copies each database's generation date into Settings. A database that cannot be read
			// leaves its setting at the fixed default date.
			Settings settings = Settings.GetInstance();
			settings.NavDataDate = GetMapDataGenerationDate(this.DBConnectionNav);
			settings.TopoDataDate = GetMapDataGenerationDate(this.DBConnectionTopo);
			settings.DEMDataDate = GetMapDataGenerationDate(this.DBConnectionDEM);
		}

		private DateTime GetMapDataGenerationDate(SqliteConnection dbConnection) {
			// This default is returned when the table has no rows or when any step throws.
			DateTime DataGenerationDate = new DateTime(2011, 1, 1);

			try {
				using var command = new SqliteCommand("SELECT DataGenerationDate FROM MapMetaData", dbConnection);
				using var commandReader = command.ExecuteReader();

				if(commandReader.HasRows) {
					// If several rows exist, the last one read wins.
					while(commandReader.Read()) {
						DataGenerationDate = System.Convert.ToDateTime(commandReader["DataGenerationDate"]);
					}
				}
				commandReader.Close();
				command.Dispose();
			}
			catch(Exception) {
			}

			return DataGenerationDate;
		}
		// ****************************************

		// ****************************************
		// MARK: - Dated Excluded Features
		private void LoadDateExpiredFeatures() {
			// Builds the date exclusion list once, at construction, from rows with a nonzero
			// StartDate or EndDate. The dates are OLE Automation day numbers. Later changes of the
			// clock do not refresh this list.
			List<int> expiredFeatures = new List<int>();

			var command = new SqliteCommand("SELECT Id, StartDate, EndDate FROM Feature WHERE StartDate != 0 or EndDate != 0", DBConnectionNav);
			var commandReader = command.ExecuteReader();

			if(commandReader.HasRows) {
				while(commandReader.Read()) {
					int Id = System.Convert.ToInt32(commandReader[0]);
					// A null start becomes 0, and a null or zero end becomes the fixed value
					// 2858465.0, so every row has both bounds before conversion.
					double startOADate = commandReader.IsDBNull(1) ? 0 : System.Convert.ToDouble(commandReader[1]);
					double endOADate = commandReader.IsDBNull(2) ? 2858465.0 : System.Convert.ToDouble(commandReader[2]);
					if(endOADate == 0.0) {
						endOADate = 2858465.0;
					}
					DateTime startDate = DateTime.FromOADate(startOADate);
					DateTime endDate = DateTime.FromOADate(endOADate);
					// A whole day number converts to midnight at the start of that day. Adding one
					// day keeps the feature valid until the end of its last day.
					endDate = endDate.AddDays(1.0);
					// The bounds are compared with local time. A feature is excluded when now
					// falls before its start or after its adjusted end.
					if(DateTime.Now < startDate || DateTime.Now > endDate) {
						expiredFeatures.Add(Id);
					}
				}
			}
			commandReader.Close();
			command.Dispose();

			this._dateExcludedFeatures = expiredFeatures.ToArray();
		}

		/// <summary>
		/// Linear scan of the snapshot that returns true for ids outside their date window. The
		/// nav-aid, range, airspace and intersection queries call it for each row; FindFeature does
		/// not.
		/// </summary>
		public bool DateExcludedFeature(int featureID) {
			for(int pos = 0; pos < this._dateExcludedFeatures.Length; pos++) {
				if(this._dateExcludedFeatures[pos] == featureID) {
					return true;
				}
			}
			return false;
		}
		// ****************************************

		// ****************************************
		// MARK: - Properties
		public String Name {
			// Read-only accessors. The connections returned are the ones this Map opened and
			// closes in Dispose, so closing one elsewhere affects every query here.
			get {
				return this._mapName;
			}
		}
		public IRendererFactory RendererFactory {
			get {
				return this._rendererFactory;
			}
		}
		public SqliteConnection DBConnectionNav {
			get {
				return this._dbConnectionNav;
			}
		}
		public SqliteConnection DBConnectionTopo {
			get {
				return this._dbConnectionTopo;
			}
		}
		public SqliteConnection DBConnectionDEM {
			get {
				return this._dbConnectionDEM;
			}
		}
		/// <summary>
		/// These return the fixed quad key bounds declared with the fields.
		/// </summary>
		public int QuadKeyXMin {
			get {
				return _quadKeyXMin;
			}
		}
		public int QuadKeyXMax {
			get {
				return _quadKeyXMax;
			}
		}
		public int QuadKeyYMin {
			get {
				return _quadKeyYMin;
			}
		}
		public int QuadKeyYMax {
			get {
				return _quadKeyYMax;
			}
		}
		public DEMLayer MapDEMLayer {
			get {
				return this._demLayer;
			}
		}

		/// <summary>
		/// Delegates to the DEM layer, or returns 0.0 when there is none, so 0 is also what callers
		/// get when no DEM is available.
		/// </summary>
		public double AltitudeFromDEM(GeoPoint location) {
			if(this._demLayer != null) {
				return this._demLayer.AltitudeFromDEM(location);
			}
			else {
				return 0.0;
			}
		}
		// ****************************************
	}


}
