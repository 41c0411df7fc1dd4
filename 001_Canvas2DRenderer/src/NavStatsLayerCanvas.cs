/*
 * Draws a navigation overlay onto an Android canvas supplied by an ISurfaceBackedView. The overlay
 * has an optional OBI radial ray, the aircraft bitmap with its track line, an HSI deviation bar, a
 * compass rose (with track box, degree labels, range rings and RMI needles) and a rubber-band drag
 * line. Draw is the entry point; each drawing step sets its own canvas matrix, from the view's
 * GeoToDeviceTransform or a screen location, and then calls ResetState so the next step starts
 * clean. Paths and paints are cached in fields and rebuilt only when Scale.Factor, the font
 * increment or change flags held by the base class differ from what they were built with. Draw
 * records the scale factor and font increment only after every step has run, so those comparisons
 * are against the previous frame.
 */
using System;
using System.Drawing;

using EasyCore;
using EasyCore.Geography;

using Android.Graphics;

using PointF = System.Drawing.PointF;
using Color = Android.Graphics.Color;
using Path = Android.Graphics.Path;

namespace Canvas2DRenderer
{
	/// <summary>
	/// Canvas renderer for the nav stats layer; geometry settings such as CompassRoseRadius, tick
	/// lengths, needle percentages and colours come from the NavStatsLayer base, and this class
	/// turns them into cached Android paths and paints.
	/// </summary>
	public class NavStatsLayerCanvas : NavStatsLayer
	{
		#region Protected members
		/// <summary>
		/// Supplies the canvas (BackingSurfaceGC), its size, the geo-to-device matrix and
		/// ResetState; every draw method depends on it, so it must be non-null before the
		/// constructor's Init calls run.
		/// </summary>
		protected ISurfaceBackedView _surfaceBackedView;
		#endregion

		#region Private members
		// Aircraft to render
		private Bitmap _aircraftSymbol;

		// Track Line
		private Path _trackPath;
		/// <summary>
		/// Reused for both passes of the track line; Color and StrokeWidth are overwritten on every
		/// draw, so the last pass's values are what remain between frames.
		/// </summary>
		private Paint _trackLinePaint;

		// Obi Radial
		private Path _rayPath;
		/// <summary>
		/// Shared by the solid and dashed OBI passes; DrawOBIRadial clears and resets its path
		/// effect each time, so the order of the two passes matters.
		/// </summary>
		private Paint _obiRadialPaint;
		/// <summary>
		/// Unscaled dash and gap lengths; DrawOBIRadial multiplies them by Scale.Factor into a new
		/// array each draw, leaving these base values untouched.
		/// </summary>
		float[] _obiLineDashValues;

		// Rubber Band resources
		private Paint _rubberBandLinePaint;
		/// <summary>
		/// Copy of the line paint with a thinner stroke, used for the touch and intersect circles
		/// when the drag point is on screen.
		/// </summary>
		private Paint _rubberBandBorderPaint;
		/// <summary>
		/// Copy of the border paint with twice its stroke width, used instead when the drag point
		/// has been clamped to the screen edge.
		/// </summary>
		private Paint _rubberBandOffScreenBorderPaint;
		/// <summary>
		/// Solid fill for the small dots marking the drag and intersect points.
		/// </summary>
		private Paint _rubberBandSymbolPaint;

		// HSI resources
		private const float _hsiMarkerSize = 3f;  // This is in addition to Scale.Factor
		/// <summary>
		/// Gap between neighbouring HSI markers, and also the pixel distance the deviation bar
		/// moves per one HSISensitivity of off-track distance.
		/// </summary>
		private const float _hsiMarkerSpacing = 20f; // This is in addition to Scale.Factor
		private const float _hsiHorizontalMargin = 5f; // This is in addition to Scale.Factor
		private const float _hsiVerticalMargin = 5f; // This is in addition to Scale.Factor
		/// <summary>
		/// Bar end points in the Y-flipped HSI frame; they are not multiplied by Scale.Factor,
		/// unlike the widths below.
		/// </summary>
		private const float _hsiBarBottom = -30f;
		private const float _hsiBarTop = 60f;
		private const float _hsiBarLineWidthOuter = 5f;
		private const float _hsiBarLineWidthInner = 3f;
		/// <summary>
		/// Alpha out of 255 for the white box behind the HSI markers.
		/// </summary>
		private const int _hsiVisibilityBoxAlpha = 153; // 60%

		// Constants
		private const float _rangeRingAdjustment = 1f;

		// Drawing elements for HSI
		private Path _hsiMarkers;
		/// <summary>
		/// Rounded background behind the eight HSI markers; rebuilt together with _hsiMarkers.
		/// </summary>
		private Path _hsiVisibilityBox;
		/// <summary>
		/// Semi-transparent white fill, created once since it does not depend on scale.
		/// </summary>
		private Paint _hsiVisibilityBoxPaint;
		/// <summary>
		/// Black fill for the square HSI markers.
		/// </summary>
		private Paint _hsiMarkersPaint;
		/// <summary>
		/// Round-capped stroke reused for the black outer and white inner bar passes.
		/// </summary>
		private Paint _hsiBarPaint;

		// Drawing elements for Compass Rose
		private Path _compassRosePath = null;
		/// <summary>
		/// Circle at half the compass rose radius; drawn only in north-up mode with range rings
		/// enabled.
		/// </summary>
		private Path _rangeRingPath = null;
		/// <summary>
		/// Reused for both the rose stroke and the degree labels; DrawCompassRose switches its
		/// style between Stroke and Fill.
		/// </summary>
		private Paint _compassRosePaint = null;
		/// <summary>
		/// Vertical line through the origin spanning the needle length; rotated per needle at draw
		/// time.
		/// </summary>
		private Path _needlePath = null;
		/// <summary>
		/// Small triangle with its apex at the origin, placed at needle ends by the pointer
		/// matrices below.
		/// </summary>
		private Path _needlePointerPath;
		/// <summary>
		/// Point on the needle's head side where the bearing label is centred, before the needle
		/// matrix is applied.
		/// </summary>
		private PointF _labelPositionInNeedleSpace;
		/// <summary>
		/// Translate the pointer triangle to the needle head (negative Y) and tail (positive Y).
		/// </summary>
		private Matrix _pointerToNeedleXformHead;
		private Matrix _pointerToNeedleXformTail;
		/// <summary>
		/// Translate pointers to the inner positions drawn only in north-up mode.
		/// </summary>
		private Matrix _pointerToNeedleXformTrackUpHead;
		private Matrix _pointerToNeedleXformTrackUpTail;

		/// <summary>
		/// Per-label values cached by UpdateCompassRoseResources so each frame only transforms the
		/// centre and adds the pixel offsets.
		/// </summary>
		public struct CompassRoseLabelResources
		{
			/// <summary>
			/// Label centre in unrotated compass rose space, origin at the rose centre.
			/// </summary>
			public PointF _labelCentrePoint;
			public string _labelLine;
			/// <summary>
			/// Pixel offsets from the transformed centre to the DrawText origin, so the text is
			/// centred on the point.
			/// </summary>
			public double _labelOffsetX;
			public double _labelOffsetY;
	}
		/// <summary>
		/// One entry per NavStatsLayer._compassRoseLabels element, allocated once in
		/// InitCompassRoseResources with matching length.
		/// </summary>
		private CompassRoseLabelResources[] _compassRoseLabelResources;

		// Range ring label resources
		private PointF _rangeRingTextPosInner;
		/// <summary>
		/// Baseline origins for the inner and outer range ring labels, in screen coordinates.
		/// </summary>
		private PointF _rangeRingTextPosOuter;
		private Path _rangeRingBackgroundInner;
		/// <summary>
		/// White rectangles painted behind the range ring labels.
		/// </summary>
		private Path _rangeRingBackgroundOuter;
		private Paint _rangeRingPaint;

		// Track Box
		private Path _trackBoxPath;
		/// <summary>
		/// Used both to fill, outline and write the track box text; style and colour are set before
		/// each pass.
		/// </summary>
		private Paint _trackBoxPaint;
		/// <summary>
		/// Text baseline origin, relative to the pointer tip at (0,0).
		/// </summary>
		private PointF _trackBoxTextPos;

		/// <summary>
		/// Reset and refilled for every needle label instead of being allocated per needle.
		/// </summary>
		private Path _rmiNeedleLabelBackgroundPath; // Background behind needle labels
		private Paint _rmiNeedlePaint;

		/// <summary>
		/// Scale.Factor at the end of the previous Draw; starts at 0 so the first comparisons
		/// against a non-zero scale trigger a build.
		/// </summary>
		private float _lastScaleFactor;
		/// <summary>
		/// Scale.Factor the HSI paths were built with; separate from _lastScaleFactor because
		/// InitHSIGraphics updates it itself.
		/// </summary>
		private float _hsiScaleFactor;
		/// <summary>
		/// NavStatsFontIncrement at the end of the previous Draw; the track box is rebuilt when it
		/// changes.
		/// </summary>
		private int _lastNavStatFontIncrement;
		#endregion

		/// <summary>
		/// Builds every cached resource up front; the track and ray lengths use the backing surface
		/// size at this moment.
		/// </summary>
		public NavStatsLayerCanvas(ISurfaceBackedView surfaceBackedView, Bitmap aircraftSymbol) : base()
		{
			// Assigned before the Init calls, which read the surface size and Scale.Factor.
			_surfaceBackedView = surfaceBackedView;
			_aircraftSymbol = aircraftSymbol;

			// Zero ensures InitRubberBandResources builds its paints here unless Scale.Factor is
			// itself 0.
			_lastScaleFactor = 0;
			_lastNavStatFontIncrement = 0;

			// Resources that don't change
			InitTrackLineResources();
			InitOBIRadialResources();

			InitRubberBandResources();

			InitHSIResources();

			InitCompassRoseResources();
			InitRangeRingResources();

			InitTrackBoxResources();

			InitRMINeedleResources();
		}

	#region Resource Init
		/// <summary>
		/// Makes a ray from the origin straight up (negative Y) as long as the surface diagonal, so
		/// from any on-screen start and any rotation it reaches past the edge; e.g. an 600 by 800
		/// surface gives a 1000-pixel ray.
		/// </summary>
		void InitTrackLineResources()
		{
			float backingSurfaceDiagonal = (float)Math.Sqrt((_surfaceBackedView.BackingSurfaceWidth * _surfaceBackedView.BackingSurfaceWidth) + 
				(_surfaceBackedView.BackingSurfaceHeight * _surfaceBackedView.BackingSurfaceHeight ));

			_trackPath = new Path();
			_trackPath.MoveTo(0.0f, 0.0f);
			_trackPath.LineTo(0.0f, -backingSurfaceDiagonal);

			_trackLinePaint = new Paint();
			_trackLinePaint.SetStyle(Paint.Style.Stroke);
			_trackLinePaint.AntiAlias = true;
		}

		/// <summary>
		/// Same diagonal-length upward ray as the track line, used for the OBI radial; width,
		/// colour and dash are set per draw.
		/// </summary>
		void InitOBIRadialResources()
		{
			float backingSurfaceDiagonal = (float)Math.Sqrt((_surfaceBackedView.BackingSurfaceWidth * _surfaceBackedView.BackingSurfaceWidth) +
				(_surfaceBackedView.BackingSurfaceHeight * _surfaceBackedView.BackingSurfaceHeight));

			_rayPath = new Path();
			_rayPath.MoveTo(0.0f, 0.0f);
			_rayPath.LineTo(0.0f, -backingSurfaceDiagonal);

			_obiRadialPaint = new Paint();
			_obiRadialPaint.SetStyle(Paint.Style.Stroke);
			_obiRadialPaint.AntiAlias = true;

			// Dash of 4 and gap of 2 before scaling.
			_obiLineDashValues = new[] { 4f, 2f };
		}

		/// <summary>
		/// Rebuilds all four rubber-band paints only when Scale.Factor differs from
		/// _lastScaleFactor; called from the constructor and at the start of every DrawRubberband.
		/// </summary>
		void InitRubberBandResources()
		{
			if (_lastScaleFactor != Scale.Factor)
			{
				_rubberBandLinePaint = new Paint();
				_rubberBandLinePaint.AntiAlias = true;
				_rubberBandLinePaint.SetStyle(Paint.Style.Stroke);

				// Dash and gap lengths scale with the display, e.g. Scale.Factor 2 gives 8-pixel
				// dashes and 8-pixel gaps.
				float[] intervals = new[] { 4.0f * Scale.Factor, 4.0f * Scale.Factor };
				float[] intervalsBorder = new[] { 4.0f * Scale.Factor, 4.0f * Scale.Factor };

				float rubberBandWidth = 3.0f * Scale.Factor;
				float rubberBandWidthBorder = 2.0f * Scale.Factor;

				DashPathEffect effect = new DashPathEffect(intervals, 0.0f);

				_rubberBandLinePaint.SetPathEffect(effect);
				_rubberBandLinePaint.Color = Color.Fuchsia;
				_rubberBandLinePaint.StrokeWidth = rubberBandWidth;

				// Copy constructor carries over colour, anti-aliasing, style and dash, so only
				// width and dash need resetting.
				_rubberBandBorderPaint = new Paint(_rubberBandLinePaint);
				_rubberBandBorderPaint.StrokeWidth = rubberBandWidthBorder;
				effect = new DashPathEffect(intervalsBorder, 0.0f);
				_rubberBandBorderPaint.SetPathEffect(effect);

				_rubberBandOffScreenBorderPaint = new Paint(_rubberBandBorderPaint);
				// Double the border width: 4 * Scale.Factor.
				_rubberBandOffScreenBorderPaint.StrokeWidth = rubberBandWidthBorder * 2.0f;

				_rubberBandSymbolPaint = new Paint();
				_rubberBandSymbolPaint.Color = Color.Fuchsia;
				_rubberBandSymbolPaint.SetStyle(Paint.Style.Fill);
			}
		}

		/// <summary>
		/// Only the paint and label array are made here; the rose path and label positions depend
		/// on the radius and are built in UpdateCompassRoseResources.
		/// </summary>
		void InitCompassRoseResources()
		{
			_compassRosePaint = new Paint();
			_compassRosePaint.AntiAlias = true;
			_compassRosePaint.SetStyle(Paint.Style.Stroke);

			_compassRoseLabelResources = new CompassRoseLabelResources[NavStatsLayer._compassRoseLabels.Length];
		}

		/// <summary>
		/// Text size and colour are set at draw time from RangeRingLabelTextSize.
		/// </summary>
		void InitRangeRingResources()
		{
			_rangeRingPaint = new Paint();
			_rangeRingPaint.AntiAlias = true;
		}

		void InitTrackBoxResources()
		{
			_trackBoxPaint = new Paint();
			_trackBoxPaint.AntiAlias = true;
		}

		/// <summary>
		/// The background path is allocated once and reset per needle label.
		/// </summary>
		void InitRMINeedleResources()
		{
			_rmiNeedlePaint = new Paint();
			_rmiNeedlePaint.AntiAlias = true;

			_rmiNeedleLabelBackgroundPath = new Path();
		}

		/// <summary>
		/// Builds the scale-dependent HSI paths, then the three paints that do not depend on scale.
		/// </summary>
		void InitHSIResources()
		{
			// Graphics resources first
			InitHSIGraphics();

			// These are created once
			_hsiVisibilityBoxPaint = new Paint();
			_hsiVisibilityBoxPaint.AntiAlias = true;
			_hsiVisibilityBoxPaint.SetStyle(Paint.Style.Fill);
			_hsiVisibilityBoxPaint.Color = Color.Argb(_hsiVisibilityBoxAlpha, 255, 255, 255);

			_hsiMarkersPaint = new Paint();
			_hsiMarkersPaint.AntiAlias = true;
			_hsiMarkersPaint.SetStyle(Paint.Style.Fill);
			_hsiMarkersPaint.Color = Color.Black;

			_hsiBarPaint = new Paint();
			_hsiBarPaint.AntiAlias = true;
			_hsiBarPaint.SetStyle(Paint.Style.Stroke);
			_hsiBarPaint.StrokeCap = Paint.Cap.Round;
		}

		/// <summary>
		/// Builds eight square markers, four either side of the centre, and a box around them; e.g.
		/// at Scale.Factor 1 markers sit at x = ±20, ±40, ±60, ±80 and the box spans x from -86.5
		/// to 86.5 and y from -6.5 to 6.5.
		/// </summary>
		void InitHSIGraphics()
		{
			// The marker and box paths are built only when the scale factor differs from the one
			// they were last built with, so an HSI switched on after a scale change is rebuilt.
			if (_hsiScaleFactor != Scale.Factor)
			{
				// Recorded first so later calls skip rebuilding until the scale changes again.
				_hsiScaleFactor = Scale.Factor;
				float hsiMarkerSize = _hsiMarkerSize * Scale.Factor;
				float hsiMarkerSpacing = _hsiMarkerSpacing * Scale.Factor;
				float hsiHorizontalMargin = _hsiHorizontalMargin * Scale.Factor;
				float hsiVerticalMargin = _hsiVerticalMargin * Scale.Factor;

				_hsiMarkers = new Path();

				// Half a marker, so each square is centred on its nominal position.
				float offset = hsiMarkerSize / 2;

				// i runs 1 to 4, leaving the centre (the aircraft position) unmarked.
				for (uint i = 1; i < 5; i++)
				{
					float markerHorizontalOffset = (float)i * hsiMarkerSpacing;

					RectangleF leftMarker = new RectangleF(-markerHorizontalOffset - offset, -offset, hsiMarkerSize, hsiMarkerSize);
					_hsiMarkers.AddRect(RectConversion(leftMarker), Android.Graphics.Path.Direction.Ccw);

					RectangleF rightMarker = new RectangleF(markerHorizontalOffset - offset, -offset, hsiMarkerSize, hsiMarkerSize);
					_hsiMarkers.AddRect(RectConversion(rightMarker), Android.Graphics.Path.Direction.Ccw);
				}

				_hsiVisibilityBox = new Path();

				// Left edge is the outermost marker minus half a marker and the margin; width
				// covers 8 spacings plus one marker plus both margins.
				RectangleF box = new RectangleF(-4 * hsiMarkerSpacing - offset - hsiHorizontalMargin, -offset - hsiVerticalMargin,
					8 * hsiMarkerSpacing + hsiMarkerSize + 2 * hsiHorizontalMargin, (hsiMarkerSize + 2 * hsiVerticalMargin));
				_hsiVisibilityBox.AddRect(RectConversion(box), Path.Direction.Ccw);
			}
		}
		#endregion

		/// <summary>
		/// Builds the track box: a rectangle above a pointer at (0,0), with a triangular notch from
		/// the middle third of its bottom edge down to the pointer. It is rebuilt when missing,
		/// when the scale changes, or when the font increment changes, since all of these alter its
		/// size.
		/// </summary>
		void InitTrackboxGraphics()
		{
			Settings settings = Settings.GetInstance();

			if ((_trackBoxPath == null || _lastScaleFactor != Scale.Factor || _lastNavStatFontIncrement != settings.NavStatsFontIncrement))
			{
				// Base size 12 plus the user increment, scaled by the font factor; the box is
				// sized from this text.
				_trackBoxPaint.TextSize = (float)(12.0 + settings.NavStatsFontIncrement) * Scale.FontFactor;

				Rect bounds = new Rect();
				// "000" measures a three-digit track value, matching the D3 format used in
				// DrawMagneticTrackBox.
				_trackBoxPaint.GetTextBounds("000", 0, 3, bounds);

				float labelWidth = bounds.Width();
				float labelHeight = bounds.Height();
				// Pixel padding on each side of the text; not scaled.
				int margin = 3;

				labelWidth = labelWidth + margin * 2;
				labelHeight = labelHeight + margin * 2;

				// Leaves a gap of half a box height between the box bottom and the pointer tip,
				// where the notch triangle sits.
				float verticalMargin = labelHeight / 2.0f;
				float left = -labelWidth / 2.0f;
				float right = labelWidth / 2.0f;
				float top = -labelHeight - verticalMargin;
				float bottom = -verticalMargin;

				_trackBoxPath = new Path();
				_trackBoxPath.MoveTo(left, top);
				_trackBoxPath.LineTo(left, bottom);
				_trackBoxPath.LineTo(left + labelWidth / 3.0f, bottom);
				_trackBoxPath.LineTo(0, 0); // centre of pointer
				_trackBoxPath.LineTo(right - labelWidth / 3.0f, bottom);
				_trackBoxPath.LineTo(right, bottom);
				_trackBoxPath.LineTo(right, top);
				_trackBoxPath.LineTo(left, top);
				_trackBoxPath.Close();

				// Text baseline sits one margin inside the bottom-left corner.
				_trackBoxTextPos = new PointF(left + margin, bottom - margin);
			}
		}

		/// <summary>
		///  RectangleF to RectF conversion. 
		///  Belongs in platform code
		/// </summary>
		/// <param name="rect"></param>
		/// <returns></returns>
		Android.Graphics.RectF RectConversion(RectangleF rect)
		{
			// RectangleF stores left, top, width and height while RectF wants left, top, right and
			// bottom; e.g. (-1.5, -1.5, 3, 3) becomes (-1.5, -1.5, 1.5, 1.5).
			return new Android.Graphics.RectF(rect.Left, rect.Top, rect.Left + rect.Width, rect.Top + rect.Height);
		}

		/// <summary>
		/// Draw nav stats
		/// </summary>
		/// <param name="clipRect"></param>
		public override void Draw(GeoRect clipRect)
		{
			// Draw order is the paint order: OBI radial underneath, then the aircraft group, then
			// the rubber band on top. The clipRect argument is not read here.
			Canvas backingSurfaceGC = _surfaceBackedView.BackingSurfaceGC;
			Settings settings = Settings.GetInstance();

			DrawOBIRadial();
			DrawAircraftSymbol(backingSurfaceGC);
			DrawRubberband();

			// Stored only after all drawing so every check against these fields during this frame
			// sees the previous frame's values.
			_lastScaleFactor = Scale.Factor;
			_lastNavStatFontIncrement = settings.NavStatsFontIncrement;
		}

		#region Aircraft Symbol
		/// <summary>
		/// Draws the track line first, then the HSI and compass rose unless pan mode or rubber
		/// banding is active, and the aircraft bitmap last so it sits on top.
		/// </summary>
		private void DrawAircraftSymbol(Canvas backingSurfaceGC)
		{
			Settings settings = Settings.GetInstance();
			MotionData md = MotionData.Instance();

			// X is longitude and Y latitude, the order GeoToDeviceTransform expects throughout
			// this class.
			PointF geoLocation = new PointF((float)md.Position.Lon, (float)md.Position.Lat);

			// Calculate the where will the symbol be drawn
			PointF screenLocation = MatrixHelper.TransformPoint(_surfaceBackedView.GeoToDeviceTransform, geoLocation);

			// Calculate angle to north up
			double symbolRotation = md.TrueTrack - Projection.Rotation;

			if (settings.TrackLineEnabled)
				DrawTrackLine(screenLocation, symbolRotation);

			// When in pan mode, remove unnecessary elements from the nav stat display
			if (!settings.PanModeActive && !settings.RubberBandingActive)
			{
				if (settings.HSIEnabled)
					DrawHSI(screenLocation);

				if (settings.CompassRoseEnabled)
					DrawCompassRose(screenLocation);
			}

			// Rotate and translate the aircraft and draw it
			Matrix m = new Matrix();
			// Rotates about the symbol's screen position, so no separate translate is needed; the
			// bitmap is then drawn in screen coordinates.
			m.SetRotate((float)symbolRotation, screenLocation.X, screenLocation.Y);
			
			backingSurfaceGC.Matrix = m;

			// Centres the bitmap horizontally and vertically, then raises it by one eighth of its
			// height; e.g. a 32-pixel bitmap is drawn 4 pixels higher.
			float screenX = screenLocation.X - _aircraftSymbol.Width / 2;
			float screenY = screenLocation.Y - _aircraftSymbol.Height / 2 - (4 * _aircraftSymbol.Height / 32.0f);

			backingSurfaceGC.DrawBitmap(_aircraftSymbol, screenX, screenY, null);

			// Reset the state after the draw is done
			_surfaceBackedView.ResetState();
		}

		/// <summary>
		/// Draw an Obi Radial with our Aircraft as the origin
		/// </summary>
		private void DrawOBIRadial()
		{
			// Draws nothing unless the radial info exists, is enabled and has a waypoint.
			OBIRadialInfo obiRadialInfo = Settings.GetInstance().OBIRadialInfo;

			if (obiRadialInfo != null && obiRadialInfo.Enabled)
			{
				// WP of the OBI Radial being tracked
				IFeature watchedWP = obiRadialInfo.WayPoint;

				if (watchedWP != null)
				{
					Canvas backingSurfaceGC = _surfaceBackedView.BackingSurfaceGC;

					// Take into account any declination
					double radial = obiRadialInfo.Radial + obiRadialInfo.FeatureMagneticDeclination;

					// Add 180 if its an inbound radial
					if (obiRadialInfo.OBIRadialType == OBIRadialType.OBIRadialTrackTp)
						radial += 180.0;

					GeoPoint wp = new GeoPoint(watchedWP.Lon, watchedWP.Lat);
					PointF screenWPPoint = MatrixHelper.TransformPoint(_surfaceBackedView.GeoToDeviceTransform, new PointF((float)wp.Lon, (float)wp.Lat));

					// Translate and rotate the canvas to be drawn on the WP and the correct radial
					Matrix translateRotate = new Matrix();
					// Rotate first, then translate, so the upward ray spins about its own start
					// and is then moved onto the waypoint.
					translateRotate.SetRotate((float)(radial - Projection.Rotation));
					translateRotate.PostTranslate(screenWPPoint.X, screenWPPoint.Y);

					backingSurfaceGC.Matrix = translateRotate;

					// Pattern dark green
					_obiRadialPaint.SetPathEffect(null);
					_obiRadialPaint.StrokeWidth = 4.0f * Scale.Factor;
					// First pass: a wide translucent green line; the thin dashed black pass below
					// is drawn over its centre.
					_obiRadialPaint.Color = Color.Argb(190, 30, 249, 195);

					backingSurfaceGC.DrawPath(_rayPath, _obiRadialPaint);

					// Overlay obirad dashed line
					// Apply scale
					float[] values = new float[_obiLineDashValues.Length];
					// Dash lengths are scaled into a new array so the stored base values are not
					// compounded frame to frame.
					for (int i = 0; i < _obiLineDashValues.Length; ++i)
						values[i] = _obiLineDashValues[i] * Scale.Factor;

					DashPathEffect dashEffect = new DashPathEffect(values, 0);

					_obiRadialPaint.SetPathEffect(dashEffect);
					_obiRadialPaint.StrokeWidth = 1.0f * Scale.Factor;
					_obiRadialPaint.Color = Color.Black;

					backingSurfaceGC.DrawPath(_rayPath, _obiRadialPaint);

					// Reset canvas for future draw calls
					_surfaceBackedView.ResetState();
				}
			}
		}

		/// <summary>
		/// Draws the fly through indicator (track line)
		/// </summary>
		private void DrawTrackLine(PointF aircraftScreenLocation, double symbolRotation)
		{
			// Uses the same rotation as the aircraft symbol, so the line extends straight ahead of
			// the symbol to beyond the screen edge.
			Canvas backingSurfaceGC = _surfaceBackedView.BackingSurfaceGC;

			// Translate and rotate the canvas to be drawn on the aircraft and drift corrected
			Matrix translateRotate = new Matrix();
			translateRotate.SetRotate((float)symbolRotation);
			translateRotate.PostTranslate(aircraftScreenLocation.X, aircraftScreenLocation.Y);

			backingSurfaceGC.Matrix = translateRotate;

			// Driftline border
			_trackLinePaint.Color = Color.Black;
			// Black pass at 5 pixels wide, then a grey 2-pixel pass on top, leaving a black border
			// either side.
			_trackLinePaint.StrokeWidth = 5.0f * Scale.Factor;

			backingSurfaceGC.DrawPath(_trackPath, _trackLinePaint);

			// Center line
			_trackLinePaint.Color = Color.Argb(255, 180, 180, 180);
			_trackLinePaint.StrokeWidth = 2.0f * Scale.Factor;

			backingSurfaceGC.DrawPath(_trackPath, _trackLinePaint);

			// Reset canvas for future draw calls
			_surfaceBackedView.ResetState();
		}

		/// <summary>
		/// Draws a dashed line from the start point through the drag point to the end point, dots
		/// at the drag and intersect points, and a circle around the drag point. Paints are
		/// refreshed first in case the scale changed.
		/// </summary>
		private void DrawRubberband()
		{
			InitRubberBandResources();

			Settings settings = Settings.GetInstance();
			if (settings.RubberBandingActive)
			{
				PointF pt;

				// Make a path for drawing
				Path rbandPath = new Path();

				// A point counts as set only when both its longitude and latitude are non-zero.
				bool hasStart = (settings.RubberBandingStartPoint.Lon != 0.0 &&  settings.RubberBandingStartPoint.Lat != 0.0);
				bool hasEnd = (settings.RubberBandingEndPoint.Lon != 0.0 && settings.RubberBandingEndPoint.Lat != 0.0);

				if (hasStart)
				{
					pt = new PointF((float)settings.RubberBandingStartPoint.Lon, (float)settings.RubberBandingStartPoint.Lat);
					PointF pt1 = MatrixHelper.TransformPoint(_surfaceBackedView.GeoToDeviceTransform, pt);

					rbandPath.MoveTo(pt1.X, pt1.Y);
				}

				pt = new PointF((float)settings.RubberBandingDragPoint.Lon, (float)settings.RubberBandingDragPoint.Lat);
				PointF pt2 = MatrixHelper.TransformPoint(_surfaceBackedView.GeoToDeviceTransform, pt);

				// Without a start point the path begins at the drag point, so only the drag-to-end
				// segment is drawn.
				if (hasStart)
					rbandPath.LineTo(pt2.X, pt2.Y);
				else
					rbandPath.MoveTo(pt2.X, pt2.Y);

				if (hasEnd)
				{
					pt = new PointF((float)settings.RubberBandingEndPoint.Lon, (float)settings.RubberBandingEndPoint.Lat);
					PointF pt3 = MatrixHelper.TransformPoint(_surfaceBackedView.GeoToDeviceTransform, pt);

					rbandPath.LineTo(pt3.X, pt3.Y);
				}

				Canvas backingSurfaceGC = _surfaceBackedView.BackingSurfaceGC;

				Matrix mat = new Matrix();
				// Identity matrix: all points are already transformed to screen coordinates.
				backingSurfaceGC.Matrix = mat;

				backingSurfaceGC.DrawPath(rbandPath, _rubberBandLinePaint);

				pt = new PointF((float)settings.RubberBandingDragPoint.Lon, (float)settings.RubberBandingDragPoint.Lat);
				pt2 = MatrixHelper.TransformPoint(_surfaceBackedView.GeoToDeviceTransform, pt);

				backingSurfaceGC.DrawCircle(pt2.X, pt2.Y, 5.0f * Scale.Factor, _rubberBandSymbolPaint);

				// The Intersect point
				pt = new PointF((float)settings.RubberBandingIntersectPoint.Lon, (float)settings.RubberBandingIntersectPoint.Lat);
				pt2 = MatrixHelper.TransformPoint(_surfaceBackedView.GeoToDeviceTransform, pt);

				backingSurfaceGC.DrawCircle(pt2.X, pt2.Y, 5.0f * Scale.Factor, _rubberBandSymbolPaint);

				// Determine if any part of the rubber band circle is off screen
				pt = new PointF((float)settings.RubberBandingDragPoint.Lon, (float)settings.RubberBandingDragPoint.Lat);
				pt2 = MatrixHelper.TransformPoint(_surfaceBackedView.GeoToDeviceTransform, pt);

				// PointF is a struct, so clamping ptPath leaves pt2 unchanged for the comparison
				// below.
				PointF ptPath = pt2;

				int min = 5;

				// Keeps the circle centre at least 5 pixels inside every edge; e.g. on an 800-wide
				// surface a drag point at x 820 becomes 795.
				ptPath.X = Math.Max(min, ptPath.X);
				ptPath.X = Math.Min(_surfaceBackedView.BackingSurfaceWidth - min, ptPath.X);
				ptPath.Y = Math.Max(min, ptPath.Y);
				ptPath.Y = Math.Min(_surfaceBackedView.BackingSurfaceHeight - min, ptPath.Y);

				// Draw it with a different borders
				if (ptPath != pt2)
				{
					backingSurfaceGC.DrawCircle(ptPath.X, ptPath.Y, (settings.RubberBandTouchRadius) * Scale.Factor, _rubberBandOffScreenBorderPaint);
				}
				else
				{
					backingSurfaceGC.DrawCircle(ptPath.X, ptPath.Y, (settings.RubberBandTouchRadius) * Scale.Factor, _rubberBandBorderPaint);

					// On screen, both the touch radius and the airspace intersect radius circles
					// are drawn around the drag point.
					backingSurfaceGC.DrawCircle(ptPath.X, ptPath.Y, (settings.RubberBandAirspaceIntersectRadius) * Scale.Factor, _rubberBandBorderPaint);
				}

				// Reset canvas for future draw calls
				_surfaceBackedView.ResetState();
			}
		}
		#endregion

		/// <summary>
		/// Draws the deviation bar over the marker box at the aircraft position. Each marker
		/// spacing stands for one HSISensitivity of off-track distance, and the bar stops at the
		/// outermost marker.
		/// </summary>
		private void DrawHSI(PointF centreScreenLocation)
		{
			// HSI resources first
			InitHSIGraphics();

			Settings settings = Settings.GetInstance();

			double distanceOffTrack = FlightPlan.Instance().GetDistanceOffTrack();
			// Sensitivity is converted from nautical miles to meters, the unit expected of
			// GetDistanceOffTrack.
			double hsiSensitivity = EasyCore.Convert.NauticalMilesToMeters(settings.HSISensitivity);

			float hsiMarkerSpacing = _hsiMarkerSpacing * Scale.Factor;
			// E.g. 926 m off track with 1 nm (1852 m) sensitivity and a 20-pixel spacing gives a
			// 10-pixel offset, half way to the first marker.
			double barOffset = (distanceOffTrack * hsiMarkerSpacing) / hsiSensitivity;

			// Limits the bar to ±4 spacings, the outermost markers; e.g. 3 nm off track with 0.5
			// nm sensitivity would be 120 pixels and is held at 80.
			if (barOffset >= 0)
				barOffset = Math.Min(barOffset, 4 * hsiMarkerSpacing);
			else
				barOffset = Math.Max(barOffset, -4 * hsiMarkerSpacing);

			Canvas backingSurfaceGC = _surfaceBackedView.BackingSurfaceGC;

			Matrix xlateYInv = new Matrix();
			// Flips Y so positive values point up the screen; the bar's top value of 60 therefore
			// lies above the centre and the bottom value of -30 below.
			xlateYInv.SetScale(1, -1);
			xlateYInv.PostTranslate(centreScreenLocation.X, centreScreenLocation.Y);

			backingSurfaceGC.Matrix = xlateYInv;

			backingSurfaceGC.DrawPath(_hsiVisibilityBox, _hsiVisibilityBoxPaint);
			backingSurfaceGC.DrawPath(_hsiMarkers, _hsiMarkersPaint);

			// Bar path
			Path barPath = new Path();
			barPath.MoveTo((float)barOffset, _hsiBarBottom);
			barPath.LineTo((float)barOffset, _hsiBarTop);

			// Black wide pass then white narrow pass, giving a white bar with a black outline.
			_hsiBarPaint.Color = Color.Black;
			_hsiBarPaint.StrokeWidth = _hsiBarLineWidthOuter * Scale.Factor;

			backingSurfaceGC.DrawPath(barPath, _hsiBarPaint);

			_hsiBarPaint.Color = Color.White;
			_hsiBarPaint.StrokeWidth = _hsiBarLineWidthInner * Scale.Factor;

			backingSurfaceGC.DrawPath(barPath, _hsiBarPaint);

			// Reset canvas for future draw calls
			_surfaceBackedView.ResetState();
		}

		/// <summary>
		/// Sizes the rose to the display range, draws the track box above it in north-up mode, then
		/// strokes the circle and ticks, draws upright degree labels, RMI needles, and range ring
		/// labels.
		/// </summary>
		private void DrawCompassRose(PointF centreScreenLocation)
		{
			Settings settings = Settings.GetInstance();
			// Radius is the surface height times the fraction of the range shown; e.g. height
			// 1000, DisplayRange 5 and Range 10 give 500 pixels.
			double compassRoseRadius = _surfaceBackedView.BackingSurfaceHeight * settings.DisplayRange / settings.Range;

			// SVT validation/functionality, we draw a track box at the top of the compass rose. If the circle is half then its
			// just the track needle at the bottom
			if (settings.CurrentDisplayMode == Settings.DisplayMode.TRACK_UP)
				compassRoseRadius /= 2.0;
			else
				DrawMagneticTrackBox(new PointF(centreScreenLocation.X, centreScreenLocation.Y - (float)compassRoseRadius));
			
			// Make this available for needle draw calculations etc.
			CompassRoseRadius = compassRoseRadius;

			// Update our resources
			UpdateCompassRoseResources();

			// Draw the CompassRose
			Canvas backingSurfaceGC = _surfaceBackedView.BackingSurfaceGC;

			// Find the rotation matrix
			double northAngle = Projection.Rotation - MotionData.Instance().MagneticVariation;
			double xlate_x = centreScreenLocation.X;
			double xlate_y = centreScreenLocation.Y;

			Matrix rotateTranslateCompassRose = new Matrix();
			rotateTranslateCompassRose.SetRotate((float)-northAngle);
			rotateTranslateCompassRose.PostTranslate((float)xlate_x, (float)xlate_y);

			backingSurfaceGC.Matrix = rotateTranslateCompassRose;

			_compassRosePaint.SetStyle(Android.Graphics.Paint.Style.Stroke);
			_compassRosePaint.StrokeWidth = (float)(CompassRoseStrokeWidth * Scale.Factor);
			_compassRosePaint.Color = Color.Argb((int)CompassRoseColour.A, (int)CompassRoseColour.R, (int)CompassRoseColour.G, (int)CompassRoseColour.B);

			backingSurfaceGC.DrawPath(_compassRosePath, _compassRosePaint);

			// The half-radius ring shares the rose's paint and matrix.
			if (settings.RangeRingsEnabled && settings.CurrentDisplayMode == Settings.DisplayMode.NORTH_UP)
				backingSurfaceGC.DrawPath(_rangeRingPath, _compassRosePaint);

			// Reset before the labels, which are drawn in screen coordinates so the text stays
			// upright while only their centres rotate.
			_surfaceBackedView.ResetState();

			// Compass Rose degree labels
			_compassRosePaint.TextSize = ((float)(10.0 + settings.NavStatsFontIncrement)) * Scale.FontFactor;
			_compassRosePaint.SetStyle(Android.Graphics.Paint.Style.Fill);
			_compassRosePaint.StrokeWidth = (1.0f);

			for (int i = 0; i < _compassRoseLabelResources.Length; i++)
			{
				// Moves each cached centre through the rose's rotation and translation, then the
				// offsets centre the text on it.
				PointF transformedLabelCentre = MatrixHelper.TransformPoint(rotateTranslateCompassRose, _compassRoseLabelResources[i]._labelCentrePoint);

				PointF labelOrigin = new PointF((float)(transformedLabelCentre.X + _compassRoseLabelResources[i]._labelOffsetX),
					(float)(transformedLabelCentre.Y + _compassRoseLabelResources[i]._labelOffsetY));

				backingSurfaceGC.DrawText(_compassRoseLabelResources[i]._labelLine, labelOrigin.X, labelOrigin.Y, _compassRosePaint);
			}

			// RMI needles
			DrawRMINeedles(rotateTranslateCompassRose);

			// Range Rings if Enabled
			if (settings.RangeRingsEnabled)
			{
				// Outer label shows the display range and inner label half of it; with this format
				// 5 gives "5 nm", 2.5 gives "2.5 nm" and 0.5 gives ".5 nm".
				RangeRingTextOuter = String.Format("{0:###.#} nm", settings.DisplayRange);
				RangeRingTextInner = String.Format("{0:###.#} nm", settings.DisplayRange / 2);

				RangeRingLabelTextSize = (12 + settings.NavStatsFontIncrement) * Scale.FontFactor;
				_rangeRingPaint.TextSize = (float)RangeRingLabelTextSize;

				// Rebuilds label positions and backgrounds if the inherited text flag or scale
				// changed.
				UpdateRangeRingTextResources(centreScreenLocation, settings.CurrentDisplayMode == Settings.DisplayMode.TRACK_UP);

				_rangeRingPaint.SetStyle(Android.Graphics.Paint.Style.Fill);
				_rangeRingPaint.Color = Color.White;

				// The canvas matrix is already reset, so the inner background and text draw in
				// screen coordinates.
				backingSurfaceGC.DrawPath(_rangeRingBackgroundInner, _rangeRingPaint);

				_rangeRingPaint.StrokeWidth = 1.0f;
				_rangeRingPaint.Color = Color.Black;
				backingSurfaceGC.DrawText(RangeRingTextInner, _rangeRingTextPosInner.X, _rangeRingTextPosInner.Y, _rangeRingPaint);

				// The outer label is drawn only in north-up mode.
				if (settings.CurrentDisplayMode == Settings.DisplayMode.NORTH_UP)
				{
					_rangeRingPaint.SetStyle(Android.Graphics.Paint.Style.Fill);
					_rangeRingPaint.Color = Color.White;

					backingSurfaceGC.DrawPath(_rangeRingBackgroundOuter, _rangeRingPaint);

					_rangeRingPaint.StrokeWidth = 1.0f;
					_rangeRingPaint.Color = Color.Black;
					backingSurfaceGC.DrawText(RangeRingTextOuter, _rangeRingTextPosOuter.X, _rangeRingTextPosOuter.Y, _rangeRingPaint);
				}
			}
		}

		/// <summary>
		/// Rebuilds the rose circle, ticks, label positions and range ring circle, all centred on
		/// the origin, when the inherited change flag is set or the scale changed; clears the flag
		/// afterwards.
		/// </summary>
		private void UpdateCompassRoseResources()
		{
			// Only new compass rose resources if it changed
			if (_compassRoseAttributesChanged || _lastScaleFactor != Scale.Factor)
			{
				// Labels sit inside the circle by the scaled edge offset.
				_compassRoseLabelCentreRadius = CompassRoseRadius - (CompassRoseLabelEdgeOffset * Scale.Factor);

				// Paths
				_compassRosePath = new Path();
				_compassRosePath.AddCircle(0.0f, 0.0f, (float)CompassRoseRadius, Path.Direction.Ccw);

				double rad;
				uint tickCount = 0;
				// One tick per interval around the full circle; every
				// CompassRoseMajorTickIntervalInTicks-th tick, starting with the first, uses the
				// major length.
				for (rad = 0.0; rad < 360.0; rad += CompassRoseTickIntervalInDegrees)
				{
					// Converts a bearing, measured clockwise from north, to a maths angle measured
					// from the x-axis; e.g. bearing 90 gives angle 0, so cos 1 and sin 0.
					double rotation = (90.0 - rad) * Math.PI / 180.0;
					double rcos = Math.Cos(rotation);
					double rsin = Math.Sin(rotation);
					bool major = (tickCount % CompassRoseMajorTickIntervalInTicks == 0);
					double tickLength = major ? CompassRoseMajorTickLength * Scale.Factor : CompassRoseMinorTickLength * Scale.Factor;

					double perimeterRadius = CompassRoseRadius;
					// Ticks run inward from the perimeter by their length.
					double otherRadius = CompassRoseRadius - tickLength;

					PointF perimeterPoint = new PointF((float)(perimeterRadius * rcos), (float)(perimeterRadius * rsin));
					PointF otherPoint = new PointF((float)(otherRadius * rcos), (float)(otherRadius * rsin));

					_compassRosePath.MoveTo(perimeterPoint.X, perimeterPoint.Y);
					_compassRosePath.LineTo(otherPoint.X, otherPoint.Y);

					tickCount++;
				}

				// Text size must be set before GetTextBounds so the measured offsets match what
				// DrawCompassRose draws.
				_compassRosePaint.TextSize = ((float)(10.0 + Settings.GetInstance().NavStatsFontIncrement)) * Scale.FontFactor;

				// Label positions
				for (int i = 0; i < _compassRoseLabels.Length; i++)
				{
					double rotation = (90.0 - _compassRoseLabels[i]._labelCentreBearingInDegrees) * Math.PI / 180.0;

					// Y is negated because screen Y grows downward, so bearing 0 lands directly
					// above the centre and bearing 90 to its right.
					_compassRoseLabelResources[i]._labelCentrePoint = new PointF((float)(Math.Cos(rotation) * _compassRoseLabelCentreRadius),
						(float)(Math.Sin(rotation) * _compassRoseLabelCentreRadius) * -1.0f);

					_compassRoseLabelResources[i]._labelLine = _compassRoseLabels[i]._labelText;

					Rect bounds = new Rect();
					_compassRosePaint.GetTextBounds(_compassRoseLabelResources[i]._labelLine, 0, _compassRoseLabelResources[i]._labelLine.Length, bounds);
					
					// We want the position to be relative to the middle of the text, so offset by half the width and height
					_compassRoseLabelResources[i]._labelOffsetX = -bounds.Width() / 2;
					_compassRoseLabelResources[i]._labelOffsetY = bounds.Height() / 2;
				}

				_rangeRingPath = new Path();
				_rangeRingPath.AddCircle(0.0f, 0.0f, (float)(CompassRoseRadius / 2.0), Path.Direction.Ccw);

				_compassRoseAttributesChanged = false;
			}
		}

		/// <summary>
		/// Places each range ring label centred on a point to the right of the rose centre, and
		/// builds a white rectangle from the label's baseline up past its top, padded by the border
		/// size.
		/// </summary>
		protected void UpdateRangeRingTextResources(PointF centreScreenLocation, bool trackUpMode)
		{
			if (_rangeRingTextChanged || _lastScaleFactor != Scale.Factor)
			{
				_rangeRingPaint.TextSize = (float)RangeRingLabelTextSize;
				_rangeRingPaint.Color = Color.Black;

				// Total padding added to width and height: the border on both sides.
				float borderSize = (float)(RangeRingLabelBorderSize * 2);

				// Inner range ring
				Rect bounds = new Rect();
				_rangeRingPaint.GetTextBounds(RangeRingTextInner, 0, RangeRingTextInner.Length, bounds);

				float width = bounds.Width();
				float height = bounds.Height();
				// In track-up mode the inner label sits at the full radius, and in north-up mode
				// at half of it.
				float d = centreScreenLocation.X + (float)(trackUpMode ? CompassRoseRadius : CompassRoseRadius / 2);
				 
				// Baseline half the text height above the centre line.
				_rangeRingTextPosInner = new PointF(d - width / 2, centreScreenLocation.Y- height / 2);

				// Top edge sits above the baseline by the text height, half a border and
				// _rangeRingAdjustment.
				RectangleF labelBoxInner = new RectangleF(_rangeRingTextPosInner.X - (float)RangeRingLabelBorderSize,
					_rangeRingTextPosInner.Y - (float)RangeRingLabelBorderSize / 2 - _rangeRingAdjustment - height, width + borderSize,
					height + borderSize);

				_rangeRingBackgroundInner = new Path();
				_rangeRingBackgroundInner.AddRect(RectConversion(labelBoxInner), Path.Direction.Ccw);

				// Outer range ring
				Rect boundsOuter = new Rect();
				_rangeRingPaint.GetTextBounds(RangeRingTextOuter, 0, RangeRingTextOuter.Length, boundsOuter);

				float widthOuter = boundsOuter.Width();
				float heightOuter = boundsOuter.Height();
				// Outer label is always at the full radius.
				float x = centreScreenLocation.X + (float)CompassRoseRadius;

				_rangeRingTextPosOuter = new PointF(x - widthOuter / 2, centreScreenLocation.Y- heightOuter / 2);

				RectangleF labelBoxOuter = new RectangleF(_rangeRingTextPosOuter.X - (float)RangeRingLabelBorderSize,
					_rangeRingTextPosOuter.Y - (float)RangeRingLabelBorderSize / 2 - _rangeRingAdjustment - heightOuter, 
					widthOuter + borderSize, heightOuter + borderSize);

				_rangeRingBackgroundOuter = new Path();
				_rangeRingBackgroundOuter.AddRect(RectConversion(labelBoxOuter), Path.Direction.Ccw);
			}
		}

		/// <summary>
		/// Builds the needle, its label position and the four pointer matrices from the compass
		/// radius; rebuilds only when the inherited needle flag is set, then clears it.
		/// </summary>
		private void UpdateNeedleResources()
		{
			if (_RMINeedlesAttributesChanged)
			{
				// Needle half-length as a percentage of the rose radius; e.g. radius 500 and 80
				// percent give a 400-pixel half-length.
				double needleRadius = CompassRoseRadius * RMINeedleRadiusPercentage / 100.0;

				// Set up path, which for now we assume as stationary irrespective of the rotation applied to it
				_needlePath = new Path();
				_needlePath.MoveTo(0.0f, -(float)needleRadius);
				_needlePath.LineTo(0.0f, (float)needleRadius);

				// These matrices contain the transforms required to put _needlePointerPath at the ends of the
				// RMI needle head and tail respectively.
				double labelNudgeFactor = 1.0;

				// Nudge factor force in for north up mode towards the centre to compensate for the smaller compass rose 
				if (Settings.GetInstance().CurrentDisplayMode == Settings.DisplayMode.NORTH_UP)
					labelNudgeFactor = 0.5;

				// Label sits along the head side; in north-up mode the percentage is halved,
				// pulling it toward the centre.
				_labelPositionInNeedleSpace = new PointF(0.0f,  (float)(-needleRadius * (RMINeedleLabelRadiusPercentage * labelNudgeFactor) / 100.0));

				_pointerToNeedleXformHead = new Matrix();
				_pointerToNeedleXformHead.SetTranslate(0.0f, (float)-needleRadius);

				_pointerToNeedleXformTail = new Matrix();
				_pointerToNeedleXformTail.SetTranslate(0.0f, (float)needleRadius);

				// These matrices contain the tranforms required to put the
				// track up needle indicator under its contemporary fixed head
				// and tail needles.
				_pointerToNeedleXformTrackUpHead = new Matrix();
				// Positive percentages place these pointers on the tail side; negative ones would
				// place them toward the head.
				_pointerToNeedleXformTrackUpHead
					.SetTranslate(0.0f, (float)(needleRadius * (RMINeedleTrackUpHeadPointerRadiusPercentage / 100.0)));
				_pointerToNeedleXformTrackUpTail = new Matrix();
				_pointerToNeedleXformTrackUpTail
					.SetTranslate(0.0f, (float)(needleRadius * (RMINeedleTrackUpTailPointerRadiusPercentage / 100.0)));

				// Needles done
				_RMINeedlesAttributesChanged = false;
			}
		}

		/// <summary>
		/// Rebuilds the pointer triangle when the inherited pointer flag is set or the scale
		/// changed.
		/// </summary>
		private void UpdateNeedlePointerResources()
		{
			if (_RMINeedlePointerAttributesChanged || _lastScaleFactor != Scale.Factor)
			{
				// Set up path, which for now we assume as stationary irrespective of the rotation applied to it
				_needlePointerPath = new Path();

				_needlePointerPath.MoveTo(0.0f, 0.0f);
				// Triangle with its apex at the origin and its base RMINeedlePointerHeight below,
				// RMINeedlePointerHalfWidth either side, all scaled.
				_needlePointerPath.LineTo((float)(-RMINeedlePointerHalfWidth * Scale.Factor), (float)(RMINeedlePointerHeight * Scale.Factor));
				_needlePointerPath.LineTo((float)(RMINeedlePointerHalfWidth * Scale.Factor), (float)(RMINeedlePointerHeight * Scale.Factor));
				_needlePointerPath.LineTo(0.0f, 0.0f);
				// Needle Pointer set up has been updated

				_RMINeedlePointerAttributesChanged = false;
			}
		}

		/// <summary>
		/// Draws the track box with its pointer tip at the given screen point: white fill, black
		/// outline, then the rounded magnetic track.
		/// </summary>
		private void DrawMagneticTrackBox(PointF pointerLocation)
		{
			// Ensures the box path and text position match the current scale and font increment.
			InitTrackboxGraphics();

			Canvas backingSurfaceGC = _surfaceBackedView.BackingSurfaceGC;

			Matrix xlate = new Matrix();
			xlate.SetTranslate(pointerLocation.X, pointerLocation.Y);

			backingSurfaceGC.Matrix = xlate;

			_trackBoxPaint.SetStyle(Android.Graphics.Paint.Style.Fill);
			_trackBoxPaint.Color = Color.White;
			_trackBoxPaint.StrokeWidth = (1.0f);

			backingSurfaceGC.DrawPath(_trackBoxPath, _trackBoxPaint);

			_trackBoxPaint.SetStyle(Android.Graphics.Paint.Style.Stroke);
			_trackBoxPaint.Color = Color.Black;

			backingSurfaceGC.DrawPath(_trackBoxPath, _trackBoxPaint);

			// The text
			string trackValueAsString = ((int)(MotionData.Instance().MagneticTrack + 0.5)).ToString("D3");

			_trackBoxPaint.SetStyle(Android.Graphics.Paint.Style.Fill);
			backingSurfaceGC.DrawText(trackValueAsString, _trackBoxTextPos.X, _trackBoxTextPos.Y, _trackBoxPaint);

			// Reset canvas for future draw calls
			_surfaceBackedView.ResetState();
		}

		/// <summary>
		/// For each enabled needle with a waypoint, draws a needle through the rose centre pointing
		/// along the bearing to the waypoint, pointers at its ends, and a bearing label near its
		/// head.
		/// </summary>
		private void DrawRMINeedles(Matrix rotateTranslateCompassRose)
		{
			UpdateNeedleResources();

			Settings settings = Settings.GetInstance();
			Canvas backingSurfaceGC = _surfaceBackedView.BackingSurfaceGC;

			// Waypoint bearing hands
			GeoPoint ac = MotionData.Instance().Position;
			for (int i = 0; i < settings.RMINeedleCount; i++)
			{
				RMINeedleInfo needleInfo = settings.GetRMINeedleInfo(i);
				// Needles that are disabled or have no waypoint are skipped.
				if (needleInfo.Enabled && needleInfo.WayPoint != null)
				{
					GeoPoint wp = new GeoPoint(needleInfo.WayPoint.Lon, needleInfo.WayPoint.Lat);
					// Skipped when the waypoint is exactly at the aircraft position, where a
					// course has no direction.
					if (wp.Lon != ac.Lon || wp.Lat != ac.Lat)
					{
						double hdg = AviationForumla.RhumbLineTrueCourse(ac, wp);
						double magneticVariation = MotionData.Instance().MagneticVariation;
						// Converts the true rhumb-line course to magnetic by subtracting the
						// magnetic variation.
						double angle = GeomUtils.AngularAddition(hdg, -magneticVariation);

						Matrix rotateTranslateNeedle = new Matrix();
						// Rotates about the rose centre in rose space; PostConcat then applies the
						// rose's own rotation and translation after it.
						rotateTranslateNeedle.SetRotate((float)angle);

						rotateTranslateNeedle.PostConcat(rotateTranslateCompassRose);

						backingSurfaceGC.Matrix = rotateTranslateNeedle;

						_rmiNeedlePaint.SetStyle(Android.Graphics.Paint.Style.Stroke);
						_rmiNeedlePaint.StrokeWidth = 2 * Scale.Factor;
						_rmiNeedlePaint.Color = Color.Argb((int)RMINeedleStrokeColour.A, (int)RMINeedleStrokeColour.R, (int)RMINeedleStrokeColour.G, (int)RMINeedleStrokeColour.B);

						// Needle body
						backingSurfaceGC.DrawPath(_needlePath, _rmiNeedlePaint);

						// Head and tail pointers are drawn in every mode; the inner pair is added
						// in north-up mode.
						DrawNeedlePointer(backingSurfaceGC, _pointerToNeedleXformHead);
						DrawNeedlePointer(backingSurfaceGC, _pointerToNeedleXformTail);

						// Track up pointers
						if (settings.CurrentDisplayMode == Settings.DisplayMode.NORTH_UP)
						{
							DrawNeedlePointer(backingSurfaceGC, _pointerToNeedleXformTrackUpHead);
							DrawNeedlePointer(backingSurfaceGC, _pointerToNeedleXformTrackUpTail);
						}

						// Reset canvas for future draw calls
						_surfaceBackedView.ResetState();

						// Finally the text box
						PointF transformedLabelPos = MatrixHelper.TransformPoint(rotateTranslateNeedle, _labelPositionInNeedleSpace);

						// Rounds the magnetic bearing to whole degrees and pads it; e.g. 45.6
						// gives "046".
						int hdgInt = (int)(angle + 0.5);
						string label = hdgInt.ToString("D3");

						Rect bounds = new Rect();
						_rmiNeedlePaint.TextSize = (10.0f + Settings.GetInstance().NavStatsFontIncrement) * Scale.FontFactor;
						_rmiNeedlePaint.GetTextBounds(label, 0, label.Length, bounds);

						// Paint the background
						float width = bounds.Width();
						float height = bounds.Height();
						// Top-left of the text, so that the text is centred on the transformed
						// label point.
						PointF textOrigin = new PointF(transformedLabelPos.X - width / 2, transformedLabelPos.Y - height / 2);
						RectangleF labelBackgroundRect = new RectangleF(textOrigin.X - (float)RMINeedleLabelMargin, textOrigin.Y - (float)RMINeedleLabelMargin,
							 width + (float)RMINeedleLabelMargin * 2, height + (float)RMINeedleLabelMargin * 2);

						_rmiNeedlePaint.SetStyle(Android.Graphics.Paint.Style.Fill);
						_rmiNeedlePaint.Color = Color.Argb((int)RMINeedleLabelBackgroundColour.A, (int)RMINeedleLabelBackgroundColour.R, (int)RMINeedleLabelBackgroundColour.G, (int)RMINeedleLabelBackgroundColour.B);

						_rmiNeedleLabelBackgroundPath.Reset();
						_rmiNeedleLabelBackgroundPath.AddRect(RectConversion(labelBackgroundRect), Android.Graphics.Path.Direction.Ccw);

						backingSurfaceGC.DrawPath(_rmiNeedleLabelBackgroundPath, _rmiNeedlePaint);

						// Then the text
						_rmiNeedlePaint.StrokeWidth = 1.0f;
						_rmiNeedlePaint.Color = Android.Graphics.Color.Black;

						// DrawText takes the baseline, so height is added back to the top-left Y.
						backingSurfaceGC.DrawText(label, textOrigin.X, textOrigin.Y + height, _rmiNeedlePaint);
					}
				}
			}
		}

		/// <summary>
		/// Draws one filled and outlined pointer triangle placed by pointerToNeedle, on top of
		/// whatever matrix the canvas already holds.
		/// </summary>
		public void DrawNeedlePointer(Canvas drawContext, Matrix pointerToNeedle)
		{
			UpdateNeedlePointerResources();

			// Save and Restore leave the canvas on the needle matrix, so the next pointer is
			// placed from the same starting frame.
			drawContext.Save();

			// Concat, not replace, so the pointer offset is applied within the current needle
			// rotation.
			drawContext.Concat(pointerToNeedle);

			// Colours are set in every draw in case the preferences
			// have changed since the last call.
			_rmiNeedlePaint.SetStyle(Android.Graphics.Paint.Style.Fill);
			_rmiNeedlePaint.Color = Color.Argb((int)RMINeedleFillColour.A, (int)RMINeedleFillColour.R, (int)RMINeedleFillColour.G, (int)RMINeedleFillColour.B);

			drawContext.DrawPath(_needlePointerPath, _rmiNeedlePaint);

			_rmiNeedlePaint.SetStyle(Android.Graphics.Paint.Style.Stroke);
			// Outline matches the needle body's width and colour.
			_rmiNeedlePaint.StrokeWidth = 2 * Scale.Factor;
			_rmiNeedlePaint.Color = Color.Argb((int)RMINeedleStrokeColour.A, (int)RMINeedleStrokeColour.R, (int)RMINeedleStrokeColour.G, (int)RMINeedleStrokeColour.B);
			
			drawContext.DrawPath(_needlePointerPath, _rmiNeedlePaint);

			drawContext.Restore();
		}

		#region IRenderLayer
		/// <summary>
		/// The layer always reports itself visible; the individual elements are switched by
		/// Settings inside the draw methods.
		/// </summary>
		public override bool Visible { get { return true; } }
		#endregion
	}
}
