/*
 * Maps plane points through an optional rotation about RotationPoint, a shift by Origin and a
 * scale, with Y negated. It undoes the same steps in reverse order. The RotationAngle setter
 * caches sine and cosine, so the per-point methods do no trigonometry. Angles that are whole
 * multiples of 360 skip the rotation step.
 */
using System;
using System.Diagnostics.Contracts;

namespace EasyCore.Geography
{
     public class LinearTransform : ITransform
    {
        #region fields
        private double _RotationAngle;
        private double _SinAngleVal;
        private double _CosAngleVal;
        #endregion fields

        #region constructors
        public LinearTransform()
        {
            ScaleFactor = 1.0;
            RotationAngle = 0.0;
            RotationPoint = new Point(0.0, 0.0);
            Origin = new Point(0.0, 0.0);
        }
        #endregion constructors

        #region public methods
        public virtual Point Transform(Point point)
        {
            // Performs ScaleFactor*(rotation(RotationPoint, RotationAngle)*point-Origin), with Y inverted

            var (x, y) = (point.X, point.Y);

            // This is the standard counter-clockwise rotation for a Y-up axis; for example, angle
            // 90 turns (1,0) about (0,0) into (0,1). C# % keeps the sign, and -360 % 360 is -0.0,
            // which equals 0.0, so negative whole turns also skip.
            if ((RotationAngle % 360.0) != 0.0)
                (x, y) = (((x - RotationPoint.X) * _CosAngleVal - (y - RotationPoint.Y) * _SinAngleVal) + RotationPoint.X, ((x - RotationPoint.X) * _SinAngleVal + (y - RotationPoint.Y) * _CosAngleVal) + RotationPoint.Y);
            x -= Origin.X;
            y -= Origin.Y;
            x *= ScaleFactor;
            // Negating Y flips the vertical axis; for example, scale 2 maps y 3 (after the Origin
            // shift) to -6.
            y *= -ScaleFactor;
            return new Point(x, y);
        }

        public virtual Point InverseTransformation(Point point)
        {
            var (x, y) = (point.X, point.Y);

            // Runs the steps in the reverse order of Transform: unscale, unshift, then rotate with
            // the sine sign swapped, which rotates by the negative angle. A zero ScaleFactor gives
            // infinite or NaN values.
            x /= ScaleFactor;
            y /= -ScaleFactor;
            x += Origin.X;
            y += Origin.Y;

            if ((RotationAngle % 360.0) != 0.0)
                (x, y) = (((x - RotationPoint.X) * _CosAngleVal + (y - RotationPoint.Y) * _SinAngleVal) + RotationPoint.X, ((y - RotationPoint.Y) * _CosAngleVal - (x - RotationPoint.X) * _SinAngleVal) + RotationPoint.Y);
            return new Point(x, y);
        }

        #endregion public methods

        #region public properties
        public double ScaleFactor
        {
            get;
            set;
        }

        public double RotationAngle
        {
            get => _RotationAngle;
            set
            {
                _RotationAngle = value;
                double RotationAngleInRadians = _RotationAngle * Math.PI / 180.0;

                _SinAngleVal = Math.Sin(RotationAngleInRadians);
                _CosAngleVal = Math.Cos(RotationAngleInRadians);
            }
        }

        public Point RotationPoint
        {
            get;
            set;
        }

        public Point Origin
        {
            get;
            set;
        }
        #endregion public properties

    }


}
