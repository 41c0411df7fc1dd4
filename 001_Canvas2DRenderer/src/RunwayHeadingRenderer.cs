/*
 * Draws boxed heading labels at both ends of a runway when the display range rounds to six or
 * less, then lets the base renderer draw the feature's geometry. Only database features are
 * handled; any other feature returns before anything is drawn. Runway details are loaded on each
 * call from the feature's connection and ID. Each label is placed in device pixels by transforming
 * its end point through GeoToDeviceTransform, so the text is not scaled along with the geo
 * geometry.
 */
using Canvas2DRenderer;
using EasyCore;
using EasyCore.Geography;

using Android.Graphics;

using System.Drawing;
using System.Numerics;




namespace Canvas2DRenderer
{
    public class RunwayHeadingRenderer : GeomRenderer
    {
        /// <summary>
        /// Reused for the box fill, the box outline and the text; its colour and style change
        /// several times within each label.
        /// </summary>
        private Paint _paint;

        public RunwayHeadingRenderer(ISurfaceBackedView surfaceBackedView, EquiRectangularProjectionCanvas2D mapProjection) : base(surfaceBackedView, mapProjection)
        {
            _paint = new Paint();
            _paint.AntiAlias = true;
            _paint.Color = Android.Graphics.Color.Black;
            _paint.TextAlign = Paint.Align.Left;
        }

        public override void Render(IFeature feature)
        {
            DBFeature dbFeature = feature as DBFeature;

            if (dbFeature == null)
            {
                return;
            }

            EasyCore.Settings settings = EasyCore.Settings.GetInstance();

            // Rounds to the nearest integer: 6.4 becomes 6 and still draws labels, while 6.5
            // becomes 7 and skips them.
            int iDisplayRange = (int)(settings.DisplayRange + 0.5);

            const int MAXVISRANGENM = 6;
            if (iDisplayRange > MAXVISRANGENM)
            {
                return;
            }

            EasyCore.DBRunwayFeature runwayInfo = new EasyCore.DBRunwayFeature(dbFeature.MapConnection, dbFeature.DBFeatureID);

            // E.g. an increment of 2 with FontFactor 1.5 gives (12 + 2) * 1.5 = 21.
            double mapFontSize = (12d + settings.MapFontIncrement) * Scale.FontFactor;
            _paint.TextSize = (float)mapFontSize;

            // Only the first two points are used as the two runway ends; fewer than two leaves a
            // default (0, 0) entry that the label loop still draws.
            GeoPoint[] pointsArray = new GeoPoint[2];
            int indexer = 0;
            foreach (GeoPoint geoPt in feature.Points)
            {
                pointsArray[indexer] = geoPt;
                indexer++;
                if (indexer == 2)
                {
                    break;
                }
            }

            indexer = 0;
            for (; indexer < 2; indexer++)
            {
                System.Drawing.PointF position = new System.Drawing.PointF((float)pointsArray[indexer].Lon, (float)pointsArray[indexer].Lat);

                // The first point gets the primary designation and heading, the second gets the
                // reciprocal ones.
                DrawLabel(runwayInfo, position, indexer == 0);
            }

            _surfaceBackedView.ResetState();

            base.Render(feature);
        }

        private void DrawLabel(EasyCore.DBRunwayFeature runwayInfo, System.Drawing.PointF position, bool primaryEnd)
        {
            System.Drawing.PointF posInDevUnits = MatrixHelper.TransformPoint(_surfaceBackedView.GeoToDeviceTransform, position);

            float xPos = posInDevUnits.X;
            float yPos = posInDevUnits.Y;

            string designation;
            int heading;

            if (primaryEnd)
            {
                designation = runwayInfo.Designation;
                heading = runwayInfo.Heading;
            }
            else
            {
                designation = this.ReciprocalDesignation(runwayInfo.Designation);
                heading = runwayInfo.Heading + 18;
            }

            Rect closePixelBounds = new Rect();
            // d2 pads the heading to two digits, e.g. heading 9 with L gives 09L, and the other
            // end then reads 27R.
            string text = string.Format("{0:d2}{1}", heading, designation);
            _paint.GetTextBounds(text, 0, text.Length, closePixelBounds);
            float textWidth = _paint.MeasureText(text);
            // Height comes from the tight glyph bounds, while the width above is the advance width
            // from MeasureText.
            float textHeight = closePixelBounds.Height();
            int margin = 3;  // pixels
            float width = textWidth + 2 * margin;
            float height = textHeight + 2 * margin;
            float bottomMarginFudge = 2.0f;
            // Widens the box by 2 pixels on the right when the advance width and the glyph width
            // differ by less than 5 pixels.
            float rightMarginFudge = textWidth - closePixelBounds.Width() < 5 ? 2 : 0;
            float textX = xPos - textWidth / 2;
            // Puts the baseline half a glyph height below the point, which roughly centres the
            // text vertically.
            float textY = yPos + textHeight / 2;
            Canvas ctx = _surfaceBackedView.BackingSurfaceGC;
            RectF rect = new RectF(xPos - width / 2, yPos - height / 2, xPos + width / 2 + rightMarginFudge, yPos + height / 2 + bottomMarginFudge);

            _paint.StrokeWidth = 1;
            _paint.SetStyle(Paint.Style.Fill);
            _paint.Color = Android.Graphics.Color.White;
            ctx.DrawRect(rect, _paint);

            _paint.SetStyle(Paint.Style.Stroke);
            _paint.Color = Android.Graphics.Color.Black;
            // Leaves the paint black, so the text drawn next appears black on the white box.
            ctx.DrawRect(rect, _paint);

            _paint.SetStyle(Paint.Style.Fill);

            ctx.DrawText(text, textX, textY, _paint);
        }

        /// <summary>
        /// L and R swap and C stays C; any other designation, including longer strings, yields an
        /// empty suffix.
        /// </summary>
        private string ReciprocalDesignation(string primaryDesignation)
        {
            if (primaryDesignation.Length == 0)
            {
                return "";
            }

            string recip = "";
            switch (primaryDesignation)
            {
                case "L":
                    recip = "R";
                    break;
                case "R":
                    recip = "L";
                    break;
                case "C":
                    recip = "C";
                    break;
            }

            return recip;
        }
    }
}
