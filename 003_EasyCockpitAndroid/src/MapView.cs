/*
 * Hosts the moving map as an Android view and turns touch gestures into pan, pinch-zoom, tap and
 * flight-plan drag actions. Init runs on the first OnDraw, after a splash logo is drawn. It builds
 * the projection, the Map and the shared Controller, then an offscreen ARGB bitmap. The map's
 * layers draw into that bitmap through the ISurfaceBackedView members, using the geo-to-device
 * matrix rebuilt in UpdateGeoToDeviceTransform, and every later OnDraw copies the bitmap to the
 * screen. The view also acts as the renderer factory, choosing a renderer per layer type, and most
 * gesture handlers share state through the Settings singleton and the Controller's pan centre.
 */
using System;
using System.IO;
using System.Drawing;
using Android.Content;
using Android.OS;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Canvas2DRenderer;
using EasyCore;
using EasyCore.Geography;
using Java.Nio.Channels.Spi;
using Java.Interop;
using Microsoft.Data.Sqlite;
using static Android.Graphics.Paint;
using System.Data.Common;
using PointF = System.Drawing.PointF;

namespace EasyCockpitAndroid
{
	public class MapView : View, IDisplay, IRendererFactory, ISurfaceBackedView, GestureDetector.IOnGestureListener, ScaleGestureDetector.IOnScaleGestureListener, GestureDetector.IOnDoubleTapListener
	{
        /// <summary>
        /// Static, so the singleton monitors below are set up once per process even if the view is
        /// recreated and Init runs again.
        /// </summary>
        private static bool _staticInit = false;
        /// <summary>
        /// Screen position where the current drag counts from; set on each Down and moved to the
        /// current touch whenever the drag switches between moving the drag point and panning.
        /// </summary>
        private PointF _beginDragEventInit = new PointF(0, 0);
        /// <summary>
        /// Static and read only inside Init, so enabling it affects which navigation database is
        /// chosen only if it happens before the first draw of a view.
        /// </summary>
        private static bool _subscriptionExpiryGracePeriod = false;

		private EquiRectangularProjectionCanvas2D _projection = null;
        private Map _map = null;
		private Controller _controller = null;
		private Bitmap _backingBitmap;
        private MapViewVisible _mapViewVisible;

        public IMapNotifications MapNotificationListener { get; set; }

        private GestureDetector _gestureDetector;
        private ScaleGestureDetector _scaleGestureDetector;
        private GestureDetector _doubleTapDetector;
        public const float TapHitAreaHalfEdgeLength = 32.0f;
        private bool _draggingDragPoint = false;

		/// <summary>
		/// Init pairs the full database with DBKey and the free database with DBKeyFACT, and
		/// SwitchToFullMap always uses the full pair.
		/// </summary>
		private const string DBKey = "YOUR_NAVDATA_DB_KEY";
        private const string DBKeyFACT = "YOUR_NAVDATA_FREE_DB_KEY";

		protected Canvas _bitmapContext;
		protected Matrix _baseTransform;
		protected Matrix _geoToDeviceTransform;
		protected double _geoToDeviceScaleX = 1.0;
		protected double _geoToDeviceScaleY = 1.0;
		protected int _dispayWidthInPixels;
		protected int _displayHeightInPixels;
        private PointF _beginPanMapCentreDevicePoint;
        private Matrix _beginPanDeviceToGeoTransform;
        /// <summary>
        /// Scratch space for the nine values of a 3x3 Android Matrix, used to round-trip inverted
        /// matrices through GetValues/SetValues.
        /// </summary>
        private float[] _matrixVals = new float[9];
        private PointF _beginDragPointDevicePoint;
        /// <summary>
        /// Settings.Range and the distance between the two fingers, both captured in OnScaleBegin;
        /// OnScale scales the range against them.
        /// </summary>
        private double _rangeAtPinchBegin;
        private double _spanAtPinchBegin;

        private string NavDataConnectionString
        {
            // Every database file lives directly in the app's private data directory, e.g.
            // <DataDir>/NavData.db.
            get { return String.Format("Data Source={0};", DBFilePath("NavData.db")); }
        }

        private string NavDataFreeConnectionString
        {
            get { return String.Format("Data Source={0};", DBFilePath("NavDataFACT.db")); }
        }

        private string TopoDataConnectionString
        {
            get { return String.Format("Data Source={0};", DBFilePath("TopoData.db")); }
        }

        private string DEMDataConnectionString
        {
            get { return String.Format("Data Source={0};", DBFilePath("EasyCockpitDEM.db")); }
        }

        private string ConnectionPasswordAttribute()
        {
            // Each character of the stored string is shifted down by one code point to produce the
            // password.
            String connectPwd = "YOUR_ENCODED_CONNECTION_PASSWORD";
            String pwd = "";
            foreach (char c in connectPwd)
                pwd += (char)(c - 1);
            return pwd;
        }

        private string DBFilePath(String dbFileName)
        {
            return System.IO.Path.Combine(Context.ApplicationInfo.DataDir, dbFileName);
        }

        public MapView(Context context, IAttributeSet attrSet) : base(context, attrSet)
		{
		}

        public void SwitchToFullMap()
        {
            // Clears the shared LRU cache before the new Map is built, so nothing cached from the
            // free database is reused with the full one.
            EasyCore.LRUQueues.LRUQueue.Flush();
            // Needs Init to have run, because _controller is only assigned there.
            _map = new Map(this, this, _projection, NavDataConnectionString, DBKey, TopoDataConnectionString, DEMDataConnectionString, "Southern Africa", RunMessageLoop);
            _controller.Map = _map;
        }

        public void PanTo(double lon, double lat)
        {
            // Writes the pan centre directly, then recomputes the map from the current motion data
            // and schedules a redraw.
            _controller._panCenter.Lon = lon;
            _controller._panCenter.Lat = lat;
            _controller.ProcessMapUpdate(MotionData.Instance());
            Invalidate();
        }

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);

            // The first draw happens once the view has its final size, so Init can size the
            // backing bitmap from Width and Height; until rendering fills it, the bitmap drawn
            // below is still empty.
            if (!InitComplete)
            {
                DrawSplashScreenLogo(canvas);
                Init();
            }

            canvas.DrawBitmap(_backingBitmap, 0.0f, 0.0f, null);
        }

        private void DrawSplashScreenLogo(Canvas canvas)
        {
            Android.Graphics.Drawables.Drawable image = Resources.GetDrawable(Resource.Drawable.SplashScreen);
            int width = image.IntrinsicWidth;
            int height = image.IntrinsicHeight;
            image.SetBounds(0, 0, width, height);

            Matrix matrix = new Matrix();

            float scale;
            if (width <= Width && height <= Height)
            {
                scale = 1;
            } else
            {
                // Fits the logo inside the view while keeping its aspect ratio, e.g. a 540x960
                // logo in a 1080x1600 view gives min(2.0, 1.667) = 1.667.
                scale = Math.Min(((float)Width / (float)width), ((float)Height / (float)height));
            }
            // The scale used is always this fit-to-view value, so a small logo is scaled up as
            // well as a large one scaled down.
            scale = Math.Min(((float)Width / (float)width), ((float)Height / (float)height));

            // Centres the scaled logo in the view. The extra offsetY is half the gap between the
            // screen height and the view height, which moves the logo down when the view is
            // shorter than the display.
            float dx = (Width - width * scale) * 0.5f;
            float dy = (Height - height * scale) * 0.5f;
            int offsetY = (Resources.DisplayMetrics.HeightPixels - Height) / 2;
            dy += offsetY;

            matrix.SetScale(scale, scale);
            matrix.PostTranslate(dx, dy);
            canvas.Matrix = matrix;
            image.Draw(canvas);
            // Restores an identity matrix so later drawing on this canvas is not scaled.
            canvas.Matrix = new Matrix();
        }

        protected override void OnFinishInflate()
		{
			base.OnFinishInflate();

            // Because this class implements IOnDoubleTapListener, the GestureDetector also sends
            // double-tap and confirmed single-tap callbacks to it.
            _gestureDetector = new GestureDetector(Context, this);
            _scaleGestureDetector = new ScaleGestureDetector(Context, this);
            _doubleTapDetector = new GestureDetector(Context, this);

        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            base.OnLayout(changed, left, top, right, bottom);

            // defer init
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
        }

        private void Init()
        {
            // Defaults to the free database and key; the full ones are used only while the
            // subscription has not expired or the grace period is on.
            string navDataConnectionString = NavDataFreeConnectionString;
            string DBKeyInUse = DBKeyFACT;
            if (Settings.GetInstance().SubscriptionExpiryDate > DateTime.Now || _subscriptionExpiryGracePeriod)
            {
                navDataConnectionString = NavDataConnectionString;
                DBKeyInUse = DBKey;
            }
            
            _projection = new EquiRectangularProjectionCanvas2D();
            _map = new Map(this, this, _projection, navDataConnectionString, DBKeyInUse, TopoDataConnectionString, DEMDataConnectionString, "Southern Africa", RunMessageLoop);
            _controller = Controller.Instance();
            _controller.CurrentGPSDataProvider = GPSDataProvider.Instance();
            // MapUIVisible is passed as a callback, so the controller asks for visibility each
            // time instead of getting a fixed value.
            _controller.Init(_map, this, MapUIVisible);
            MotionData.Instance().GeoProjector = _projection;

			// The flight plan singleton is created before the monitors, as the existing comment
			// explains, and everything in this block runs only on the first Init in the process.
			if (!_staticInit)
            {
                // The flight plan listens to the motion first, so the monitors below read the
                // distances of the same update.
                FlightPlan.Instance();
                TerrainWarning.Instance().Init(_map.MapDEMLayer);
                AirspaceMonitor.Instance().Init(_map);
                ObstacleWarning.Instance().Init(_map);
                VNavMonitor.Instance().Init();
                AutoZoomOnApproach.Instance().Init();
                FuelTankSwitchReminder.Instance().Init();
                FuelAnalyser.Instance().Init();
                TrackRecording.Instance().Init();
                FlightLogFile.Instance().Init();
                _staticInit = true;
            }

            // Runs on every Init, so the terrain warning always follows the Map just created, even
            // when the block above is skipped.
            TerrainWarning.Instance().HandleMapChanged(_map);

            _dispayWidthInPixels = Width;
            _displayHeightInPixels = Height;
            // The bitmap is sized once here; a later size change does not recreate it.
            _backingBitmap = Bitmap.CreateBitmap(_dispayWidthInPixels, _displayHeightInPixels, Bitmap.Config.Argb8888);
            _bitmapContext = new Canvas(_backingBitmap);

			float halfDisplayWidth = _dispayWidthInPixels / 2.0f;
			float halfDisplayHeight = _displayHeightInPixels / 2.0f;

            _baseTransform = new Matrix();
			// Maps the projection's standard plane, -1..1 on both axes, to pixels with Y flipped.
			// For an 800x600 view, x = -1 gives -400 + 400 = 0 and x = 1 gives 800; y = 1 gives
			// -300 + 300 = 0, the top row.
			_baseTransform.SetScale(halfDisplayWidth, -halfDisplayHeight);
			_baseTransform.PostTranslate(halfDisplayWidth, halfDisplayHeight);

			// Set last, so OnDraw runs Init again if any step above throws.
			InitComplete = true;
		}

        public bool InitComplete { get; protected set; } = false;

        public void EnableSubscriptionExpiryGracePeriod()
        {
            _subscriptionExpiryGracePeriod = true;
        }

        public void ProcessPeriodicUpdate()
        {
            // Periodic updates can arrive before the first draw; nothing is forwarded until Init
            // has assigned the controller.
            if (_controller != null)
            {
                _controller.ProcessPeriodicUpdate();
            }
        }

        private bool RunMessageLoop()
        {
            // nothing to do on the android side
            return false;
        }

		public void SetMapViewVisibility(MapViewVisible mapViewVisible)
        {
            _mapViewVisible = mapViewVisible;
        }

        private bool MapUIVisible()
        {
            // With no visibility delegate set, the map UI counts as visible.
            if (_mapViewVisible == null)
            {
                return true;
            }
            return _mapViewVisible();
        }

        /// <summary>
        /// Only single-pointer events go to the pan and tap detector, so a second finger stops
        /// feeding it while the scale detector takes over.
        /// </summary>
        public override bool OnTouchEvent(MotionEvent e)
        {
            // The scale detector gets every event, including single-pointer ones, so that it can
            // see a pinch begin and end; the result is true if either detector used the event.
            bool result = false;

            if (e.PointerCount < 2)
            {
                result = _gestureDetector.OnTouchEvent(e);
            }
            result = _scaleGestureDetector.OnTouchEvent(e) || result;

            if (e.Action == MotionEventActions.Up)
            {
                // Lifting the finger ends active panning and active rubber-band dragging, but
                // rubber-band mode itself (RubberBandingActive) stays on.
                Settings.GetInstance().PanningActively = false;
                Settings.GetInstance().RubberBandingActively = false;
            }
            else if (e.Action == MotionEventActions.Down)
            {
                _beginDragEventInit.X = e.GetX();
                _beginDragEventInit.Y = e.GetY();
            }
            else if (e.Action == MotionEventActions.Move)
            {
                Settings set = Settings.GetInstance();
                // On the first move of a new drag while rubber-band mode is still on, finds where
                // the drag point now sits on screen, so the hit test below measures from its
                // current position.
                if (set.RubberBandingActive && !set.RubberBandingActively)
                {
                    set.RubberBandingActively = true;
                    _beginDragPointDevicePoint = MatrixHelper.TransformPoint(GeoToDeviceTransform, new PointF((float)(set.RubberBandingDragPoint.Lon), (float)(set.RubberBandingDragPoint.Lat)));
                }

                if (set.RubberBandingActive)
                {
                    // Decides, from the distance between the touch start and the drag point,
                    // whether this move drags the point or pans the map. E.g. with a radius of 20
                    // and Scale.Factor 2, the hit distance is 40 px, so a start 30 px from the
                    // point drags it.
                    float dx = _beginDragPointDevicePoint.X - _beginDragEventInit.X;
                    float dy = _beginDragPointDevicePoint.Y - _beginDragEventInit.Y;
                    float len2 = dx * dx + dy * dy;
                    float hit = set.RubberBandTouchRadius * Scale.Factor;
                    bool draggingDragPointInit = _draggingDragPoint;
                    _draggingDragPoint = len2 < hit * hit;
                    // When the mode changes, the drag is restarted from the current touch so the
                    // offset below starts at zero and the point or map does not jump.
                    if (draggingDragPointInit != _draggingDragPoint)
                    {
                        _beginDragEventInit.X = e.GetX();
                        _beginDragEventInit.Y = e.GetY();
                    }

                    dx = e.GetX() - _beginDragEventInit.X;
                    dy = e.GetY() - _beginDragEventInit.Y;

                    if (_draggingDragPoint)
                    {
                        // The new point is its start position plus the finger offset, mapped back
                        // to geo with the inverse transform captured in OnDown.
                        PointF pt = new PointF(_beginDragPointDevicePoint.X + dx, _beginDragPointDevicePoint.Y + dy);
                        PointF geoPt = MatrixHelper.TransformPoint(_beginPanDeviceToGeoTransform, pt);
                        set.RubberBandingDragPoint = new GeoPoint(geoPt.X, geoPt.Y);
                    }
                    else
                    {
                        // Panning moves the centre against the finger: a 100 px move right puts
                        // the centre 100 px left of where it started, so the map follows the
                        // finger.
                        PointF pt = new PointF(_beginPanMapCentreDevicePoint.X - dx, _beginPanMapCentreDevicePoint.Y - dy);
                        PointF geoPt = MatrixHelper.TransformPoint(_beginPanDeviceToGeoTransform, pt);
                        _controller._panCenter.Lon = geoPt.X;
                        _controller._panCenter.Lat = geoPt.Y;
                    }

                    _controller.ProcessMapUpdate(MotionData.Instance());
                }
            }

            return result;
        }

        public int WidthInPixels
        {
            get
            {
                return Width;
            }
        }

        public int HeightInPixels
        {
            get
            {
                return Height;
            }
        }

		public void PreRender()
		{
		}

		public void PostRender()
		{
			// Rendering into the backing bitmap is finished, so a redraw is requested and OnDraw
			// copies the bitmap to the screen.
			Invalidate();
		}

		public void Clear(ColorARGB color)
        {
            // EraseColor fills the whole bitmap without regard to the canvas matrix.
            _backingBitmap.EraseColor(global::Android.Graphics.Color.Argb(color.A, color.R, color.G, color.B));
        }

        public void ApplyMainProjection()
		{
			// Before Init the projection is null, so no transform is built.
			if (_projection != null)
			{
                UpdateGeoToDeviceTransform(_projection);
			}
		}
        #region IRendererFactory
        public NavStatsLayer CreateNavStatsLayer()
        {
            return new NavStatsLayerCanvas(this, LoadBitmap(Resource.Drawable.arrow));
        }

        public DEMLayer CreateDEMLayer(Map parentMap)
        {
            return new DEMLayerCanvas(parentMap, this);
        }

        public RadarSatelliteLayer CreateRadarLayer(Map parentMap)
        {
            return new RadarSatelliteLayerCanvas(parentMap, RadarSatelliteLayer.ImageType.RADAR, this);
        }

        public RadarSatelliteLayer CreateSatelliteLayer(Map parentMap)
        {
            return new RadarSatelliteLayerCanvas(parentMap, RadarSatelliteLayer.ImageType.SATELLITE, this);
        }

        public ForecastLayer CreateForecastLayer(Map parentMap)
        {
            // Bitmaps are loaded in array order; ForecastLayerCanvas gets them in this order.
            int[] iconIDs = new int[] { Resource.Drawable.w_0, Resource.Drawable.w_1, Resource.Drawable.w_2, Resource.Drawable.w_3,
                                        Resource.Drawable.w_4, Resource.Drawable.w_5, Resource.Drawable.w_6, Resource.Drawable.w_7,
                                        Resource.Drawable.w_8 };
            int[] descriptorIconIDs = new int[] { Resource.Drawable.icon_01d, Resource.Drawable.icon_01n, Resource.Drawable.icon_02d,
                                            Resource.Drawable.icon_02n, Resource.Drawable.icon_03d, Resource.Drawable.icon_03n,
                                            Resource.Drawable.icon_04d, Resource.Drawable.icon_04n, Resource.Drawable.icon_09d,
                                            Resource.Drawable.icon_09n, Resource.Drawable.icon_10d, Resource.Drawable.icon_10n,
                                            Resource.Drawable.icon_11d, Resource.Drawable.icon_11n, Resource.Drawable.icon_13d,
                                            Resource.Drawable.icon_13n, Resource.Drawable.icon_50d_50n };

            return new ForecastLayerCanvas(parentMap, parentMap.MapDEMLayer, this, LoadBitmaps(iconIDs), LoadBitmaps(descriptorIconIDs));
        }

        public ADSBLayer CreateADSBLayer(Map parentMap)
        {
            return new ADSBLayerCanvas(parentMap, this);
        }

        public IRenderer CreateRenderer(LayerType layerType, ShapeType shapeType)
        {
            IRenderer renderer = null;

            // Each layer type gets a new renderer from this method; a MultiRenderer combines
            // several renderers for one layer, such as lines with runway headings or airfield
            // icons with gliding range.
            switch(layerType)
            {
                case LayerType.DEM:
                case LayerType.Political:
                case LayerType.TrackCurrent:
                case LayerType.TrackOther:
                    renderer = new PolylineRenderer(this, _projection);
                    break;
                case LayerType.Runways:
                    MultiRenderer runwayRenderers = new MultiRenderer();
                    runwayRenderers.Add(new PolylineRenderer(this, _projection));
                    runwayRenderers.Add(new RunwayHeadingRenderer(this, _projection));
                    renderer = runwayRenderers;
                    break;
                case LayerType.Road:
                case LayerType.Railway:
                case LayerType.River:
                    // Every shape type of these layers gets a PolylineRenderer; the two branches
                    // build the same renderer.
                    switch(shapeType)
                    {
                        default:
                            renderer = new PolylineRenderer(this, _projection);
                            break;
                        case ShapeType.POLYLINE:
                            renderer = new PolylineRenderer(this, _projection);
                            break;
                    }
                    break;
                case LayerType.ReportingPointVFR:
                case LayerType.ReportingPoint:
                    renderer = new TriangleRenderer(this, _projection);
                    break;
                case LayerType.Urban:
                    switch (shapeType)
                    {
                        case ShapeType.POINT:
                            renderer = new CircleRenderer(this, _projection);
                            break;
                        default:
                            renderer = new PolylineRenderer(this, _projection);
                            break;
                    }
                    break;
                case LayerType.Obstacles:
                    renderer = new TeepeeRenderer(this, _projection);
                    break;
                case LayerType.AirfieldHelipad:
                    renderer = new IconRenderer(LoadBitmap(Resource.Drawable.navigationred), this, _projection, 0.0f, 0.0f);
                    break;
                case LayerType.AirfieldRegistered:
                case LayerType.AirfieldUnregistered:
                case LayerType.AirfieldMicrolight:
                    // Registered airfields use the airport icon, unregistered ones the class G
                    // icon, and microlight fields the class S icon.
                    int bitmapRes = layerType == LayerType.AirfieldRegistered ? Resource.Drawable.map_icon_airport : layerType == LayerType.AirfieldUnregistered ? Resource.Drawable.vfrsectorclassg : Resource.Drawable.vfrsectorclasss;
                    MultiRenderer airfieldRenderers = new MultiRenderer();
                    airfieldRenderers.Add(new IconRenderer(LoadBitmap(bitmapRes), this, _projection, 0.0f, 0.0f));
                    airfieldRenderers.Add(new GlidingRangeRenderer(this, _projection));
                    renderer = airfieldRenderers;
                    break;
                case LayerType.ParaHang:
                    renderer = new IconRenderer(LoadBitmap(Resource.Drawable.hazard), this, _projection, 0.0f, 0.0f);
                    break;
                case LayerType.VOR:
                case LayerType.VORDME:
                    renderer = new IconRenderer(LoadBitmap(Resource.Drawable.vor), this, _projection, 0.0f, 0.0f);
                    break;
                case LayerType.NDB:
                    renderer = new IconRenderer(LoadBitmap(Resource.Drawable.ndb), this, _projection, 0.0f, 0.0f);
                    break;
                case LayerType.WebCams:
                case LayerType.UserWaypoints:
                    renderer = new CircleRenderer(this, _projection);
                    break;
                // Dam, Unknown and any layer type not listed in another case fall to a plain
                // polyline renderer.
                case LayerType.Dam:
                default:
                case LayerType.Unknown:
                    renderer = new PolylineRenderer(this, _projection);
                    break;
                case LayerType.FlightPlan:
                case LayerType.Destinations:
                    MultiRenderer flightPlanRenderers = new MultiRenderer();
                    flightPlanRenderers.Add(new PolylineRenderer(this, _projection));
                    flightPlanRenderers.Add(new MultiFeaturePointRenderer(new CircleRenderer(this, _projection)));
                    renderer = flightPlanRenderers;
                    break;
            }
            return renderer;
        }

        public DBFeature CreateResourceCachingDBFeature(SqliteConnection mapConnection, int dbId, string name, double lat, double lon, string ident, LayerType layerType = LayerType.Unknown, double height = -1.0, string frequency = null)
        {
            return new DBFeatureCanvas(mapConnection, dbId, name, lat, lon, ident, layerType, height, frequency);
        }

        public DBFeature CreateResourceCachingDBFeature(SqliteConnection mapConnection, int dbId)
        {
            return new DBFeatureCanvas(mapConnection, dbId);
        }
        #endregion
        /// <summary>
        /// Decodes a drawable resource into a fresh Bitmap on every call, so each renderer gets its
        /// own instance.
        /// </summary>
        private Bitmap LoadBitmap(int resourceID)
        {
            return BitmapFactory.DecodeResource(Resources, resourceID);
        }

        private Bitmap[] LoadBitmaps(int[] resourceIDs)
        {
            Bitmap[] bitmaps = new Bitmap[resourceIDs.Length];
            for(int i=0; i<resourceIDs.Length; ++i)
            {
                bitmaps[i] = LoadBitmap(resourceIDs[i]);
            }
            return bitmaps;
        }

        #region ISurfaceBackedView implementation

        public virtual int BackingSurfaceWidth
        {
            get { return Width; }
        }

        public virtual int BackingSurfaceHeight
        {
            get { return Height; }
        }

        public virtual Canvas BackingSurfaceGC
        {
            get { return _bitmapContext; }
        }

        public virtual Matrix GeoToDeviceTransform
        {
            get { return _geoToDeviceTransform; }
        }

        public virtual double GeoToDeviceScaleX
        {
            get { return _geoToDeviceScaleX; }
        }

        public virtual double GeoToDeviceScaleY
        {
            get { return _geoToDeviceScaleY; }
        }

        public virtual void UpdateGeoToDeviceTransform(EquiRectangularProjectionCanvas2D geoToStdPlaneTransform)
        {
            // Builds geo-to-pixel as the projection's geo-to-standard-plane matrix followed by the
            // base transform set up in Init.
            _geoToDeviceTransform = geoToStdPlaneTransform.ExportedMatrixTransorm;
            _geoToDeviceTransform.PostConcat(_baseTransform);

            // Pixels per geo unit on each axis: the standard-plane scale times half the view size,
            // e.g. 0.01 per unit across an 800 px width gives 0.01 * 400 = 4 px.
            _geoToDeviceScaleX = geoToStdPlaneTransform.ExportedScaleFactorX * _dispayWidthInPixels / 2.0;
            _geoToDeviceScaleY = geoToStdPlaneTransform.ExportedScaleFactorY * _displayHeightInPixels / 2.0;
        }

        public virtual void ApplyGeoToDeviceTransform()
        {
            // The canvas matrix is cleared before the concat, so this transform never stacks on
            // top of the one from an earlier call.
            ResetState();
            _bitmapContext.Concat(_geoToDeviceTransform);
        }

        public virtual void ResetState()
        {
            // A null matrix resets the canvas to identity, so drawing is in raw pixels.
            _bitmapContext.Matrix = null;
        }

        #endregion

        #region GestureDetector.IOnGestureListener

        public bool OnDown(MotionEvent e)
        {
            // Captures the map centre in pixels and an inverse (pixel-to-geo) snapshot of the
            // current transform at touch-down. OnScroll and OnTouchEvent measure every later move
            // against this fixed snapshot, so map updates during the drag do not shift the
            // reference.
            _beginPanMapCentreDevicePoint = MatrixHelper.TransformPoint(GeoToDeviceTransform, new PointF((float)(_controller.mapCenterLon), (float)(_controller.mapCenterLat)));
            _beginPanDeviceToGeoTransform = new Matrix(GeoToDeviceTransform);
            _beginPanDeviceToGeoTransform.Invert(_beginPanDeviceToGeoTransform);
            // there is some odd copy by value vs contained workaround in android/mono, so extra conversion in and out of values seems to be needed to make it work
            _beginPanDeviceToGeoTransform.GetValues(_matrixVals);
            _beginPanDeviceToGeoTransform.SetValues(_matrixVals);
            return true;
        }

        public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
        {
            // Flings are consumed, but they do not move the map.
            return true;
        }

        public void OnLongPress(MotionEvent e)
        {
            Settings set = Settings.GetInstance();

            // A long press can start a flight-plan drag only when no rubber-band drag or pinch
            // zoom is in progress.
            if (!set.RubberBandingActive && !set.ZoomingActively)
            {
                bool insertMode;
                set.RubberBandingWptIndex = CheckForRubberBandRequest(e, out insertMode);
                // A negative index means nothing on the flight plan was near the press.
                if (set.RubberBandingWptIndex >= 0)
                {
                    set.RubberBandingInsertMode = insertMode;
                    set.RubberBandingActive = true;
                    set.RubberBandingActively = true;
                    if (!set.PanModeActive)
                    {
                        // Only when the map was not already being panned is the pan centre set to
                        // double.MinValue on both axes; pan mode is then turned off either way.
                        _controller._panCenter = new GeoPoint(double.MinValue, double.MinValue);
                    }
                    set.PanModeActive = false;
                    // The fingers start on the drag point, so the first moves drag it rather than
                    // pan.
                    _draggingDragPoint = true;
                }
            }
        }

        public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
        {
            Settings set = Settings.GetInstance();
            // While rubber banding, scrolling is ignored here and OnTouchEvent handles the move.
            if (!set.RubberBandingActive)
            {
                // e1 is the touch-down event, so the offset is the total finger movement since
                // OnDown, not the step since the last scroll.
                PointF pt = new PointF(_beginPanMapCentreDevicePoint.X - (e2.GetX() - e1.GetX()), _beginPanMapCentreDevicePoint.Y - (e2.GetY() - e1.GetY()));
                PointF geoPt = MatrixHelper.TransformPoint(_beginPanDeviceToGeoTransform, pt);
                _controller._panCenter.Lon = geoPt.X;
                _controller._panCenter.Lat = geoPt.Y;
                _controller.ProcessMapUpdate(MotionData.Instance());

                set.PanningActively = true;
                set.PanModeActive = true;
                // Records when panning last happened using the system tick counter.
                set.PanningActiveTickCount = System.Environment.TickCount;
            }
            return true;
        }

        public void OnShowPress(MotionEvent e)
        {
        }

        public bool OnSingleTapUp(MotionEvent e)
        {
            return true;
        }

        // a check is done for rubber bandable items when an initial motion event comes in. As soon as this check is done if 
        // the point in question is a rubber bandable thing it will be put in dragging mode
        private int CheckForRubberBandRequest(MotionEvent e, out bool insertMode)
        {
            // Touch point to geo: the device transform is inverted in place and applied to the
            // event's pixel position.
            insertMode = false;
            int wptIndex = -1;
            int routeIndex = -1;
            Settings set = Settings.GetInstance();

            float x = e.GetX();
            float y = e.GetY();
            Matrix inverse = new Matrix(GeoToDeviceTransform);
            inverse.Invert(inverse);
            PointF geoPt =MatrixHelper.TransformPoint(inverse, new PointF(x, y));
            GeoPoint geoPoint = new GeoPoint(geoPt.X, geoPt.Y);

            // This converts a 32 px half-edge, multiplied by Scale.Factor, into geo units. It uses
            // the smaller of the two axis scales, which is the larger result, so the hit box is
            // at least 32 px on both axes.
            double halfHitSize = MapView.TapHitAreaHalfEdgeLength * Scale.Factor / Math.Min(GeoToDeviceScaleX, GeoToDeviceScaleY);
            GeoPoint intersectPoint;
            FlightPlan.Instance().PointIsOnFlightPlan(geoPoint, halfHitSize, out wptIndex, out routeIndex, out intersectPoint);
            // A hit on a leg (routeIndex) wins over a hit on a waypoint. The returned index is
            // then where a new waypoint would be inserted: a hit on leg 2, between waypoints 2 and
            // 3, returns 3 with insertMode true.
            if (wptIndex >= 0 || routeIndex >= 0)
            {
                set.RubberBandingDragPoint = intersectPoint;
                set.RubberBandingIntersectPoint = set.RubberBandingDragPoint;
                FlightPlan flightPlan = FlightPlan.Instance();
                if (routeIndex >= 0)
                {
                    set.RubberBandingStartPoint = flightPlan.WayPointForIndex(routeIndex).Position;
                    set.RubberBandingEndPoint = flightPlan.WayPointForIndex(routeIndex + 1).Position;
                    wptIndex = routeIndex + 1;
                    insertMode = true;
                }
                else
                {
                    // The first and last waypoints have no neighbour on one side, and GeoPoint(0,
                    // 0) is stored there instead.
                    if (wptIndex == 0)
                    {
                        set.RubberBandingStartPoint = new GeoPoint(0, 0);
                    }
                    else
                    {
                        set.RubberBandingStartPoint = flightPlan.WayPointForIndex(wptIndex-1).Position;
                    }
                    if (wptIndex == flightPlan.NoofWayPoints - 1)
                    {
                        set.RubberBandingEndPoint = new GeoPoint(0, 0);
                    }
                    else
                    {
                        set.RubberBandingEndPoint = flightPlan.WayPointForIndex(wptIndex + 1).Position;
                    }
                }
                // Stores the pixel position of the hit point, which OnTouchEvent compares with the
                // touch start to decide between dragging and panning.
                _beginDragPointDevicePoint = MatrixHelper.TransformPoint(GeoToDeviceTransform, new PointF((float)(set.RubberBandingDragPoint.Lon), (float)(set.RubberBandingDragPoint.Lat)));
            }

            // If neither index is non-negative, the negative waypoint index is returned unchanged.
            return wptIndex;
        }
        #endregion

        #region GestureDetector.IOnDoubleTapListener

        public bool OnDoubleTap(MotionEvent e)
        {
            Matrix inverse = new Matrix(GeoToDeviceTransform);
            inverse.Invert(inverse);
            inverse.GetValues(_matrixVals);
            // Round-trips the inverse matrix through its values before use, the same handling as
            // in OnDown.
            inverse.SetValues(_matrixVals); //workaround
            float x = e.GetX();
            float y = e.GetY();
            PointF geoPt = MatrixHelper.TransformPoint(inverse, new PointF(x, y));
            GeoPoint geoPoint = new GeoPoint(geoPt.X, geoPt.Y);

            // Sends the tapped position in geo units; the listener has to be set before the first
            // double tap.
            MapNotificationListener.DoubleTap(geoPoint);
            return true;
        }

        public bool OnDoubleTapEvent(MotionEvent e)
        {
            return true;
        }

        public bool OnSingleTapConfirmed(MotionEvent e)
        {
            PlaySoundEffect(Android.Views.SoundEffects.Click);
            Matrix inverse = new Matrix(GeoToDeviceTransform);
            inverse.Invert(inverse);
            inverse.GetValues(_matrixVals);
            inverse.SetValues(_matrixVals); //workaround
            float x = e.GetX();
            float y = e.GetY();
            PointF geoPt = MatrixHelper.TransformPoint(inverse, new PointF(x, y));
            // A 32 px half-edge turned into geo units. E.g. with Scale.Factor 2 and scales of 1000
            // and 1200 px per unit, 64 / 1000 gives 0.064.
            double halfHitSize = MapView.TapHitAreaHalfEdgeLength * Scale.Factor / Math.Min(GeoToDeviceScaleX, GeoToDeviceScaleY);
            // Y grows upward in geo space, so the top-left corner has the larger latitude.
            GeoPoint geoTopLeft = new GeoPoint(geoPt.X - halfHitSize, geoPt.Y + halfHitSize);
            GeoPoint geoBottomRight = new GeoPoint(geoPt.X + halfHitSize, geoPt.Y - halfHitSize);
            GeoRect geoRect = new GeoRect(geoTopLeft, geoBottomRight);

            MapNotificationListener.SingleTap(geoRect, _map);
            return true;
        }
        #endregion

        #region ScaleGestureDetector.IOnScaleGestureListener
        public bool OnScaleBegin(ScaleGestureDetector detector)
        {
            // The range and finger span at the start of the pinch are the fixed reference for the
            // whole gesture.
            _spanAtPinchBegin = detector.CurrentSpan;
            _rangeAtPinchBegin = Settings.GetInstance().Range;
            Settings.GetInstance().ZoomingActively = true;
            Settings.GetInstance().ZoomingActiveTickCount = System.Environment.TickCount;
            return true;
        }

        public bool OnScale(ScaleGestureDetector detector)
        {
            // The new range is the start range divided by the span ratio, clamped to 1..300. E.g.
            // from range 50, spreading the fingers to twice the span gives 25, and pinching to
            // half gives 100.
            Settings.GetInstance().Range = Math.Max(Math.Min(_rangeAtPinchBegin / (detector.CurrentSpan / _spanAtPinchBegin), 300.0), 1.0);
            _controller.ProcessMapUpdate(MotionData.Instance());
            return true;
        }

        public void OnScaleEnd(ScaleGestureDetector detector)
        {
            // Only the zooming flag is cleared; the range set during the pinch stays.
            Settings.GetInstance().ZoomingActively = false;
        }
        #endregion
    }
}
