/*
 * Provides the label drawing shared by the circle, triangle and teepee renderers, which draw their
 * symbol and then call Render here. Render stacks the label and, when the settings ask for it, the
 * frequency into a box placed against the symbol's scaled GeomSize. Positions come from
 * DevicePosition, which maps the feature's lon, lat through the view's geo-to-device matrix. All
 * drawing goes to the view's backing canvas.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using EasyCore;
using PointF = System.Drawing.PointF;
using Color = Android.Graphics.Color;

namespace Canvas2DRenderer
{
    /// <summary>
    /// Base of the point renderers: draws the feature's label (and its frequency when frequencies
    /// are shown) beside the feature's device position, outside a symbol of GeomSize.
    /// </summary>
    public class GeomRenderer : EasyCore.BasicRenderer
    {
        /// <summary>
        /// Subclasses use this for the canvas and the geo-to-device matrix, reading both each time
        /// they draw rather than keeping them.
        /// </summary>
        protected ISurfaceBackedView _surfaceBackedView;

        /// <summary>
        /// One paint is reused for both backdrop and text, so its style and colour are set before
        /// every draw.
        /// </summary>
        private Paint _labelPaint;

        public GeomRenderer(ISurfaceBackedView surfaceBackedView, EquiRectangularProjectionCanvas2D mapProjection)
        {
            _surfaceBackedView = surfaceBackedView;

            _labelPaint = new Paint();
            _labelPaint.AntiAlias = true;
            _labelPaint.TextAlign = Paint.Align.Left;
        }

        public override void Render(IFeature feature)
        {
            Settings settings = Settings.GetInstance();

            List<string> lines = new List<string>();
            if (!string.IsNullOrEmpty(feature.Label))
            {
                lines.Add(feature.Label);
            }
            if (settings.DisplayFrequencies && !string.IsNullOrEmpty(feature.Frequency))
            {
                lines.Add(feature.Frequency);
            }
            // With nothing to show, nothing is drawn, not even a backdrop.
            if (lines.Count == 0)
            {
                return;
            }

            PointF devicePoint = DevicePosition(feature);
            // For example, TextSize 10 with MapFontIncrement 2 and FontFactor 1.5 gives text 18
            // pixels high.
            _labelPaint.TextSize = (TextSize + settings.MapFontIncrement) * Scale.FontFactor;

            // Every line gets the height of "Ag" (ascender to descender), so two labels of the same
            // size line up whatever their letters.
            Rect lineBounds = new Rect();
            _labelPaint.GetTextBounds("Ag", 0, 2, lineBounds);
            float lineHeight = lineBounds.Height();
            float textWidth = 0;
            foreach (string line in lines)
            {
                textWidth = Math.Max(textWidth, _labelPaint.MeasureText(line));
            }

            float margin = 2.0f * Scale.Factor;
            float boxWidth = textWidth + 2 * margin;
            // With Scale.Factor 1 the margin is 2, so two lines of height 20 give a box 44 high
            // and 4 wider than the longest line.
            float boxHeight = lineHeight * lines.Count + 2 * margin;
            float halfGeomWidth = GeomSize.Width * Scale.Factor / 2.0f;
            float halfGeomHeight = GeomSize.Height * Scale.Factor / 2.0f;

            // The box touches the symbol's bounding box at the corner (or side) LabelLocation names.
            float left, top;
            // For TOPRIGHT at (100, 100) with a 10 by 10 symbol and a 44-high box, left is 105 and
            // top is 100 - 5 - 44 = 51. Any LabelLocation not listed falls to this case.
            switch (LabelLocation)
            {
                case LabelLocations.TOPLEFT:
                    left = devicePoint.X - halfGeomWidth - boxWidth;
                    top = devicePoint.Y - halfGeomHeight - boxHeight;
                    break;
                case LabelLocations.BOTTOMLEFT:
                    left = devicePoint.X - halfGeomWidth - boxWidth;
                    top = devicePoint.Y + halfGeomHeight;
                    break;
                case LabelLocations.BOTTOMRIGHT:
                    left = devicePoint.X + halfGeomWidth;
                    top = devicePoint.Y + halfGeomHeight;
                    break;
                case LabelLocations.CENTERRIGHT:
                    left = devicePoint.X + halfGeomWidth;
                    top = devicePoint.Y - boxHeight / 2.0f;
                    break;
                default: // TOPRIGHT
                    left = devicePoint.X + halfGeomWidth;
                    top = devicePoint.Y - halfGeomHeight - boxHeight;
                    break;
            }

            Canvas ctx = _surfaceBackedView.BackingSurfaceGC;

            if (UseLabelBackdrop)
            {
                _labelPaint.SetStyle(Paint.Style.Fill);
                _labelPaint.Color = Color.Argb(LabelBackdropColor.A, LabelBackdropColor.R, LabelBackdropColor.G, LabelBackdropColor.B);
                ctx.DrawRect(new RectF(left, top, left + boxWidth, top + boxHeight), _labelPaint);
            }

            // Style and colour are reset because the backdrop pass may have left the paint in the
            // backdrop colour.
            _labelPaint.SetStyle(Paint.Style.Fill);
            _labelPaint.Color = Color.Argb(TextColor.A, TextColor.R, TextColor.G, TextColor.B);
            for (int i = 0; i < lines.Count; i++)
            {
                // lineBounds.Top is the (negative) ascent above the baseline.
                float baseline = top + margin + i * lineHeight - lineBounds.Top;
                ctx.DrawText(lines[i], left + margin, baseline, _labelPaint);
            }
        }

        /// <summary>
        /// The feature's position in device pixels.
        /// </summary>
        protected PointF DevicePosition(IFeature feature)
        {
            // Lon goes in as X and lat as Y, the same order DBFeatureCanvas uses for its path.
            return MatrixHelper.TransformPoint(_surfaceBackedView.GeoToDeviceTransform, new PointF((float)feature.Lon, (float)feature.Lat));
        }
    }
}
