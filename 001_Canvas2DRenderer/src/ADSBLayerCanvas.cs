using System;
using Android.Graphics;
using EasyCore;
using PointF = System.Drawing.PointF;
using Color = Android.Graphics.Color;
using Path = Android.Graphics.Path;
using Convert = EasyCore.Convert;

namespace Canvas2DRenderer
{
    /// <summary>
    /// Draws ADS-B traffic: an arrowhead turned to the track, a line to where it will be in a
    /// minute, and its height above (+) or below (-) the aircraft in hundreds of feet with an arrow
    /// when it climbs or descends. Traffic that warrants a warning is red.
    /// </summary>
    public class ADSBLayerCanvas : ADSBLayer
    {
        private const float _symbolSize = 10f; // half the symbol's length, in addition to Scale.Factor

        protected ISurfaceBackedView _surfaceBackedView;

        private Path _symbolPath;
        private Paint _paint;

        public ADSBLayerCanvas(Map parentMap, ISurfaceBackedView surfaceBackedView) : base(parentMap)
        {
            _surfaceBackedView = surfaceBackedView;

            // Arrowhead pointing up (north on a north-up map) around the origin, unit size.
            _symbolPath = new Path();
            _symbolPath.MoveTo(0f, -1f);
            _symbolPath.LineTo(0.7f, 0.8f);
            _symbolPath.LineTo(0f, 0.4f);
            _symbolPath.LineTo(-0.7f, 0.8f);
            _symbolPath.Close();

            _paint = new Paint();
            _paint.AntiAlias = true;
            _paint.TextAlign = Paint.Align.Left;
        }

        public override void DrawTrafficSymbol(double lon, double lat, double projectedLon, double projectedLat, int? altDiff, double trackAngle, int vsIndicator, bool warning)
        {
            Canvas ctx = _surfaceBackedView.BackingSurfaceGC;
            Matrix geoToDevice = _surfaceBackedView.GeoToDeviceTransform;
            PointF position = MatrixHelper.TransformPoint(geoToDevice, new PointF((float)lon, (float)lat));
            PointF projected = MatrixHelper.TransformPoint(geoToDevice, new PointF((float)projectedLon, (float)projectedLat));
            Color colour = warning ? Color.Argb(255, 230, 20, 20) : Color.Argb(255, 40, 40, 40);
            float size = _symbolSize * Scale.Factor;

            _surfaceBackedView.ResetState();

            // One-minute vector
            _paint.SetStyle(Paint.Style.Stroke);
            _paint.StrokeWidth = 2.0f * Scale.Factor;
            _paint.Color = colour;
            ctx.DrawLine(position.X, position.Y, projected.X, projected.Y, _paint);

            // Symbol, turned by the track relative to the map's rotation
            Matrix symbolTransform = new Matrix();
            symbolTransform.SetRotate((float)(trackAngle - Projection.Rotation));
            symbolTransform.PreScale(size, size);
            symbolTransform.PostTranslate(position.X, position.Y);
            Path symbol = new Path();
            _symbolPath.Transform(symbolTransform, symbol);
            _paint.SetStyle(Paint.Style.Fill);
            ctx.DrawPath(symbol, _paint);
            _paint.SetStyle(Paint.Style.Stroke);
            _paint.StrokeWidth = 1.0f * Scale.Factor;
            _paint.Color = Color.White;
            ctx.DrawPath(symbol, _paint);

            if (altDiff.HasValue)
            {
                int hundredsOfFeet = (int)Math.Round(Convert.MetersToFeet(altDiff.Value) / 100.0);
                string text = (hundredsOfFeet < 0 ? "-" : "+") + Math.Abs(hundredsOfFeet).ToString("D2");
                _paint.SetStyle(Paint.Style.Fill);
                _paint.Color = colour;
                _paint.TextSize = (float)((12.0 + Settings.GetInstance().MapFontIncrement) * Scale.FontFactor);
                Rect bounds = new Rect();
                _paint.GetTextBounds(text, 0, text.Length, bounds);
                float textX = position.X + size;
                float textY = position.Y + size + bounds.Height();
                ctx.DrawText(text, textX, textY, _paint);

                if (vsIndicator != 0)
                {
                    // A vertical arrow after the text, pointing up when climbing.
                    float arrowX = textX + _paint.MeasureText(text) + 4.0f * Scale.Factor;
                    float arrowTop = textY - bounds.Height();
                    float head = bounds.Height() / 3.0f;
                    float tipY = vsIndicator > 0 ? arrowTop : textY;
                    float headY = vsIndicator > 0 ? tipY + head : tipY - head;
                    _paint.SetStyle(Paint.Style.Stroke);
                    _paint.StrokeWidth = 1.5f * Scale.Factor;
                    ctx.DrawLine(arrowX, arrowTop, arrowX, textY, _paint);
                    ctx.DrawLine(arrowX - head, headY, arrowX, tipY, _paint);
                    ctx.DrawLine(arrowX + head, headY, arrowX, tipY, _paint);
                }
            }
        }
    }
}
