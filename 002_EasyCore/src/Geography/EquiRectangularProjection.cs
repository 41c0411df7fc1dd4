/*
 * Converts geographic points to flat plane offsets around a centre point and back with an
 * equirectangular formula. It also keeps view parameters from which normalised scale factors are
 * derived. The rotation and view-size setters raise change flags that Dirty reports. The three
 * view-size setters also mark the scale factors stale, and the exported scale-factor getters
 * rebuild them on demand. Setting CentrePoint caches the cosine of its latitude, which Project and
 * InverseProjection use to narrow longitude spacing.
 */
using System;
using System.Diagnostics.Contracts;

namespace EasyCore.Geography
{
    public class EquiRectangularProjection : IProjection
    {
        #region fields
        protected GeoPoint _rotationPoint;
        protected bool _rotationPointChanged;
        protected double _rotation;
        protected bool _rotationChanged;
        protected double _viewHeightInDegrees;
        protected double _forwardRangeFactor;
        protected double _viewWidthHeightRatio;
        protected bool _viewRectChanged;
        /// <summary>
        /// Set by each view-size setter and cleared only by RecomputeScaleFactors, so the factors
        /// are rebuilt at most once per batch of changes.
        /// </summary>
        protected bool _scaleFactorsInvalid;
        protected double _scaleFactorX;
        protected double _scaleFactorY;

        protected GeoPoint _centrePoint;
        /// <summary>
        /// Refreshed only by the CentrePoint setter; writing _centrePoint directly would leave this
        /// cosine stale.
        /// </summary>
        protected double _cosCentrePointLat;

        #endregion fields


        #region publicFunctions
        public virtual void RecomputeMatrix()
        {
        }

        public virtual GeoPoint NormalSpacePointToGeoPoint(Point normalPoint)
        {
            return new GeoPoint(0, 0);
        }

        /// <summary>
        /// The full view height maps to 2 units, a -1..1 span. For example, height 2 and ratio 1.5
        /// give an X factor of 2/3 and a Y factor of 1. A zero height or ratio yields infinity,
        /// since this is double division.
        /// </summary>
        public void RecomputeScaleFactors()
        {
            if (_scaleFactorsInvalid)
            {
                _scaleFactorX = 2.0 / (ViewHeightInDegrees * ViewWidthHeightRatio);
                _scaleFactorY = 2.0 / ViewHeightInDegrees;

                _scaleFactorsInvalid = false;
            }
        }

        public GeoPoint RotationPoint
        {
            get { return _rotationPoint; }
            set
            {
                _rotationPoint = value;
                _rotationPointChanged = true;
            }
        }

        public double Rotation
        {
            get { return _rotation; }
            set
            {
                _rotation = value;
                _rotationChanged = true;
            }
        }


        public double ViewHeightInDegrees
        {
            get { return _viewHeightInDegrees; }
            set
            {
                _viewHeightInDegrees = value;
                _viewRectChanged = true;
                _scaleFactorsInvalid = true;
            }
        }


        
        public double ForwardRangeFactor
        {
            get { return _forwardRangeFactor; }
            set
            {
                _forwardRangeFactor = value;
                _viewRectChanged = true;
                _scaleFactorsInvalid = true;
            }
        }

        public double ViewWidthHeightRatio
        {
            get { return _viewWidthHeightRatio; }
            set
            {
                _viewWidthHeightRatio = value;
                _viewRectChanged = true;
                _scaleFactorsInvalid = true;
            }
        }


        public virtual bool Dirty { get { return _rotationPointChanged | _rotationChanged | _viewRectChanged; } }


        public double ExportedScaleFactorX
        {
            get
            {
                RecomputeScaleFactors();
                return _scaleFactorX;
            }
        }
        public double ExportedScaleFactorY
        {
            get
            {
                RecomputeScaleFactors();
                return _scaleFactorY;
            }
        }

        public GeoPoint CentrePoint
        {
            get => _centrePoint;
            set
            {
                _centrePoint = value;
                // Degrees are converted to radians for Math.Cos. For example, latitude 60 caches
                // 0.5, which halves east-west distances.
                _cosCentrePointLat = Math.Cos(_centrePoint.Lat * Math.PI / 180);
            }
        }

        /// <summary>
        /// Every argument goes through its property setter, so all change flags start true and the
        /// scale factors start stale.
        /// </summary>
        public EquiRectangularProjection(GeoPoint rotationPoint,
                                         double rotation,
                                         double viewHeightInDegrees,
                                         double forwardRangeFactor,
                                         double viewWidthHeightRatio)
        {
            RotationPoint = rotationPoint;
            Rotation = rotation;
            ViewHeightInDegrees = viewHeightInDegrees;
            ForwardRangeFactor = forwardRangeFactor;
            ViewWidthHeightRatio = viewWidthHeightRatio;

            CentrePoint = new GeoPoint(0, 0);
            LonToXFactor = 1.0;
            LatToYFactor = 1.0;

        }

        public EquiRectangularProjection() 
        {
            RotationPoint = new GeoPoint(0, 0);
            Rotation = 0;
            ViewHeightInDegrees = 1;
            ForwardRangeFactor = 1;
            ViewWidthHeightRatio = 1;

            CentrePoint = new GeoPoint(0, 0);
            LonToXFactor = 1.0;
            LatToYFactor = 1.0;
        }

        /// <summary>
        /// Gives offsets from the centre in degrees, with longitude scaled by the cached cosine.
        /// For example, a centre at latitude 60 and longitude 10 and a point at longitude 12 give X
        /// = 2 * 0.5 * LonToXFactor, which is 1 when the factor is 1.
        /// </summary>
        public virtual Point Project(GeoPoint geoPoint)
        {
            return new Point((geoPoint.Lon - CentrePoint.Lon) * _cosCentrePointLat * LonToXFactor,
                             (geoPoint.Lat - CentrePoint.Lat) * LatToYFactor);
        }

        /// <summary>
        /// Reverses Project exactly. The X divisor nears zero as the centre latitude nears a pole,
        /// and a zero LonToXFactor or LatToYFactor gives infinite or NaN coordinates.
        /// </summary>
        public virtual GeoPoint InverseProjection(Point point)
        {
            return new GeoPoint(point.X / (_cosCentrePointLat * LonToXFactor) + CentrePoint.Lon,
                                point.Y / LatToYFactor + CentrePoint.Lat);
        }

        public double LonToXFactor { get; set; }
        public double LatToYFactor { get; set; }


        #endregion publicFunctions

    }
}
