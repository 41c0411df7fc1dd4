/*
 * Checks the navigation math library against hand-worked or published numbers: wind triangle
 * solutions, magnetic variation, great-circle distance, a FIR filter, angle wrapping,
 * point-in-polygon and leg geometry. Each test builds plain inputs, calls one library method and
 * compares the result at a stated precision. The two variation tests compute expected values that
 * move with the current date through YearNow, so they stay valid as the model's secular change
 * accumulates.
 */
using System.Collections.Generic;
using EasyCore;
using EasyCore.Geography;
using Xunit;

namespace EasyCockpit.Tests
{
    public class NavigationMathTests
    {
        /// <summary>
        /// Returns the current UTC date as a fractional year, e.g. day 183 of a non-leap year gives
        /// the year plus 182/365, about 0.499.
        /// </summary>
        private static double YearNow()
        {
            DateTime now = DateTime.UtcNow;
            // Subtracting one from DayOfYear makes 1 January exactly .0, matching the 2025.0 model
            // epoch used in the expected values.
            return now.Year + (now.DayOfYear - 1) / (DateTime.IsLeapYear(now.Year) ? 366.0 : 365.0);
        }

        [Fact]
        public void CrosswindFromTheLeftTurnsTheHeadingLeftAcrossNorth()
        {
            // Course 005, TAS 100, wind from 275 at 20 (90 degrees from the left):
            // WCA = -asin(20/100) = -11.537, so heading 353.463; GS = sqrt(100² - 20²) = 97.980.
            double heading = FlightCalculator.HeadingRequired(5, 100, 275, 20, out double groundSpeed);

            // Course 5 minus 11.537 is -6.537, so this also checks that the heading comes back
            // wrapped into 0..360.
            Assert.Equal(353.463, heading, 3);
            Assert.Equal(97.980, groundSpeed, 3);
        }

        [Fact]
        public void HeadwindNeedsNoCorrectionAndSlowsTheGroundSpeed()
        {
            // Wind straight down the course has no cross component, so the correction angle is 0
            // and ground speed is 50 - 10 = 40.
            double heading = FlightCalculator.HeadingRequired(270, 50, 270, 10, out double groundSpeed);

            Assert.Equal(270, heading, 6);
            Assert.Equal(40, groundSpeed, 6);
        }

        [Fact]
        public void WindFoundFromTrackAndHeadingIsTheWindItCameFrom()
        {
            // Heading 000 at TAS 100 but tracking 000 at 80: a 20 headwind from the north.
            Assert.Equal(20, FlightCalculator.WindSpeed(80, 100, 0, 0), 6);
            // The direction is where the wind blows from: ground speed below TAS on the same
            // heading and track puts it dead ahead, at 000.
            Assert.Equal(0, FlightCalculator.WindDirection(80, 100, 0, 0), 6);
            // Heading 011.537 at 100 making good 000 at 97.980: wind from 090 at 20.
            Assert.Equal(90, FlightCalculator.WindDirection(97.980, 100, 0, 11.537), 1);
        }

        [Fact]
        public void CapeTownVariationIsAbout26AndAHalfDegreesWest()
        {
            // WMM2025: 26.5 W at 2025.0, growing about 0.24 degrees a year.
            double expected = -26.53 - 0.235 * (YearNow() - 2025.0);

            // West variation comes back negative, matching the sign of the expected value.
            double variation = MagneticVariationModel.CalculateMagneticVariation(-33.98f, 18.60f, 0f);

            Assert.InRange(variation, expected - 0.5, expected + 0.5);
        }

        [Fact]
        public void VariationMatchesTheOfficialWmm2025TestValuesAt80North()
        {
            // NOAA WMM2025 test values at 80N 0E, height 0: D = 1.28 (2025.0) and 2.59 (2027.5).
            double expected = 1.28 + (2.59 - 1.28) * (YearNow() - 2025.0) / 2.5;

            // The expected value interpolates linearly between the two published values, which are
            // 2.5 years apart; the tolerance is 0.03 degrees.
            double variation = MagneticVariationModel.CalculateMagneticVariation(80f, 0f, 0f);

            Assert.InRange(variation, expected - 0.03, expected + 0.03);
        }

        [Fact]
        public void APointIsNoDistanceFromItself()
        {
            var point = new GeoPoint(18.5, -34.971);
            // Exact equality: a zero separation must give exactly zero, with no rounding residue.
            Assert.Equal(0, AviationForumla.GreatCircleDistance(point, point));
        }

        [Fact]
        public void AFiltersSecondCoefficientWeighsTheSampleBeforeTheNewest()
        {
            // Only the middle weight is nonzero, so once 5, 7, 9 fill the window the output is 7,
            // whichever end the weights start from.
            var filter = new FIRFilter(3, new[] { 0.0, 1.0, 0.0 });
            filter.Sample(5);
            filter.Sample(7);
            Assert.Equal(7, filter.Sample(9));
        }

        [Fact]
        public void AnglesWrapAtNorth()
        {
            Assert.Equal(10, GeomUtils.AngularAddition(350, 20), 9);
            Assert.Equal(355, GeomUtils.AngularAddition(5, -10), 9);
            // Adding 360 to a tiny negative rounds to 360, which must still come back as 0, never
            // 360.
            Assert.Equal(0, GeomUtils.AngularAddition(-1e-15, 0));
            Assert.Equal(20, GeomUtils.AngularDistance(350, 10), 9);
            Assert.Equal(20, GeomUtils.ClockwiseCourse(350, 10), 9);
            Assert.Equal(340, GeomUtils.AntiClockwiseCourse(350, 10), 9);
            // From the origin to (-1, 0) is due west, so X runs east and Y north.
            Assert.Equal(270, GeomUtils.CalculateCourse(new Point(0, 0), new Point(-1, 0)), 9);
            // Cartesian angle is 90 minus the bearing: 90 - 180 = -90, wrapped to 270.
            Assert.Equal(270, GeomUtils.CompassBearingToCartesianAngleDegrees(180), 9);
        }

        [Fact]
        public void PointInPolygonCountsCrossingsInLonLat()
        {
            // A U shape open to the north: the notch lies inside the bounding box but outside.
            var polygon = new List<GeoPoint>
            {
                new GeoPoint(18.0, -34.5), new GeoPoint(19.0, -34.5), new GeoPoint(19.0, -33.5),
                new GeoPoint(18.7, -33.5), new GeoPoint(18.7, -34.2), new GeoPoint(18.3, -34.2),
                new GeoPoint(18.3, -33.5), new GeoPoint(18.0, -33.5),
            };

            Assert.True(GeomUtils.PointInPolygon(new GeoPoint(18.15, -33.9), polygon));
            // This point sits in the notch between longitudes 18.3 and 18.7 north of -34.2, inside
            // the bounding box but outside the shape.
            Assert.False(GeomUtils.PointInPolygon(new GeoPoint(18.5, -33.9), polygon));
            Assert.False(GeomUtils.PointInPolygon(new GeoPoint(19.5, -33.9), polygon));
        }

        [Fact]
        public void ProjectionPastTheLegEndIsNotAbeam()
        {
            var a = new Point(0, 0);
            var b = new Point(0, 10);

            // The result is a fraction of the leg: (1, 12) onto a 10-long northbound leg gives 12
            // / 10 = 1.2, beyond b.
            Assert.Equal(1.2, GeomUtils.CalculatePointProjectionOntoLine(new Point(1, 12), a, b), 9);
            Assert.False(GeomUtils.PointOnLineAbeamPoint(a, b, new Point(1, 12), out _));
            // (1, 5) projects to 0.5 of the leg, so the abeam point is (0, 5).
            Assert.True(GeomUtils.PointOnLineAbeamPoint(a, b, new Point(1, 5), out Point abeam));
            Assert.Equal(5, abeam.Y, 9);
            // Beyond the end the nearest point of the leg is its end.
            Assert.Equal(Math.Sqrt(5), GeomUtils.DistanceOfPointFromLine(new Point(1, 12), a, b, out Point closest), 9);
            // The nearest point is b at (0, 10), and the distance from (1, 12) is sqrt(1 + 4) =
            // sqrt(5).
            Assert.Equal(10, closest.Y, 9);
        }

        [Fact]
        public void OffTrackIsPositiveWhenTheTrackLiesToTheRight()
        {
            var a = new Point(0, 0);
            var b = new Point(0, 10);

            // Left of a northbound leg, flying it: the track is 1 to the right.
            Assert.Equal(1, GeomUtils.DistanceOfMovingPointFromLine(new Point(-1, 5), a, b, 10, out _), 9);
            // Right of the leg heading 350 the track lies to the left, so the sign follows the
            // heading as well as the side of the leg.
            Assert.Equal(-1, GeomUtils.DistanceOfMovingPointFromLine(new Point(1, 5), a, b, 350, out _), 9);
            // The same place flying south: the track is now to the left.
            Assert.Equal(-1, GeomUtils.DistanceOfMovingPointFromLine(new Point(-1, 5), a, b, 180, out _), 9);
        }
    }
}
