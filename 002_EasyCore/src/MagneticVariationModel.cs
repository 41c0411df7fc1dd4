/*
 * Computes magnetic declination by evaluating the main-field spherical-harmonic model at the
 * current time. The public method turns the clock into a decimal year and calls Field. Field
 * converts the geodetic position to geocentric coordinates, builds the Legendre functions degree
 * by degree while summing each term with its time-adjusted coefficients, and rotates the result
 * back to geodetic north, east and down. Declination is then the angle of the horizontal field
 * from north.
 */
using System;

namespace EasyCore
{
    /// <summary>
    /// Magnetic declination from the World Magnetic Model WMM2025 (NOAA NCEI / BGS, epoch 2025.0,
    /// valid 2025.0 to 2030.0): the spherical-harmonic sum of the main field to degree and order
    /// 12, moved on from the epoch by the secular variation.
    /// </summary>
    public static class MagneticVariationModel
    {
        private const double Epoch = 2025.0;
        private const int MaxDegree = 12;
        /// <summary>
        /// Radius of the expansion's reference sphere, which is distinct from the ellipsoid's
        /// semi-major axis below.
        /// </summary>
        private const double ReferenceRadiusKm = 6371.2;
        private const double Wgs84SemiMajorAxisKm = 6378.137;
        private const double Wgs84Flattening = 1 / 298.257223563;

        // WMM2025 Gauss coefficients in nT, for n = 1..12 and m = 0..n in turn:
        // g, h, g per year, h per year.
        private static readonly double[] Coefficients =
        {
            -29351.8, 0, 12, 0,   -1410.8, 4545.4, 9.7, -21.5,
            -2556.6, 0, -11.6, 0,   2951.1, -3133.6, -5.2, -27.7,   1649.3, -815.1, -8, -12.1,
            1361, 0, -1.3, 0,   -2404.1, -56.6, -4.2, 4,   1243.8, 237.5, 0.4, -0.3,   453.6, -549.5, -15.6, -4.1,
            895, 0, -1.6, 0,   799.5, 278.6, -2.4, -1.1,   55.7, -133.9, -6, 4.1,   -281.1, 212, 5.6, 1.6,
            12.1, -375.6, -7, -4.4,
            -233.2, 0, 0.6, 0,   368.9, 45.4, 1.4, -0.5,   187.2, 220.2, 0, 2.2,   -138.7, -122.9, 0.6, 0.4,
            -142, 43, 2.2, 1.7,   20.9, 106.1, 0.9, 1.9,
            64.4, 0, -0.2, 0,   63.8, -18.4, -0.4, 0.3,   76.9, 16.8, 0.9, -1.6,   -115.7, 48.8, 1.2, -0.4,
            -40.9, -59.8, -0.9, 0.9,   14.9, 10.9, 0.3, 0.7,   -60.7, 72.7, 0.9, 0.9,
            79.5, 0, 0, 0,   -77, -48.9, -0.1, 0.6,   -8.8, -14.4, -0.1, 0.5,   59.3, -1, 0.5, -0.8,
            15.8, 23.4, -0.1, 0,   2.5, -7.4, -0.8, -1,   -11.1, -25.1, -0.8, 0.6,   14.2, -2.3, 0.8, -0.2,
            23.2, 0, -0.1, 0,   10.8, 7.1, 0.2, -0.2,   -17.5, -12.6, 0, 0.5,   2, 11.4, 0.5, -0.4,
            -21.7, -9.7, -0.1, 0.4,   16.9, 12.7, 0.3, -0.5,   15, 0.7, 0.2, -0.6,   -16.8, -5.2, 0, 0.3,
            0.9, 3.9, 0.2, 0.2,
            4.6, 0, 0, 0,   7.8, -24.8, -0.1, -0.3,   3, 12.2, 0.1, 0.3,   -0.2, 8.3, 0.3, -0.3,
            -2.5, -3.3, -0.3, 0.3,   -13.1, -5.2, 0, 0.2,   2.4, 7.2, 0.3, -0.1,   8.6, -0.6, -0.1, -0.2,
            -8.7, 0.8, 0.1, 0.4,   -12.9, 10, -0.1, 0.1,
            -1.3, 0, 0.1, 0,   -6.4, 3.3, 0, 0,   0.2, 0, 0.1, 0,   2, 2.4, 0.1, -0.2,
            -1, 5.3, 0, 0.1,   -0.6, -9.1, -0.3, -0.1,   -0.9, 0.4, 0, 0.1,   1.5, -4.2, -0.1, 0,
            0.9, -3.8, -0.1, -0.1,   -2.7, 0.9, 0, 0.2,   -3.9, -9.1, 0, 0,
            2.9, 0, 0, 0,   -1.5, 0, 0, 0,   -2.5, 2.9, 0, 0.1,   2.4, -0.6, 0, 0,
            -0.6, 0.2, 0, 0.1,   -0.1, 0.5, -0.1, 0,   -0.6, -0.3, 0, 0,   -0.1, -1.2, 0, 0.1,
            1.1, -1.7, -0.1, 0,   -1, -2.9, -0.1, 0,   -0.2, -1.8, -0.1, 0,   2.6, -2.3, -0.1, 0,
            -2, 0, 0, 0,   -0.2, -1.3, 0, 0,   0.3, 0.7, 0, 0,   1.2, 1, 0, -0.1,
            -1.3, -1.4, 0, 0.1,   0.6, 0, 0, 0,   0.6, 0.6, 0.1, 0,   0.5, -0.1, 0, 0,
            -0.1, 0.8, 0, 0,   -0.4, 0.1, 0, 0,   -0.2, -1, -0.1, 0,   -1.3, 0.1, 0, 0,
            -0.7, 0.2, -0.1, -0.1
        };

        /// <summary>
        /// Declination in degrees at the current date, east positive and west negative; height
        /// is in metres.
        /// </summary>
        public static double CalculateMagneticVariation(float lat, float lon, float height)
        {
            DateTime now = DateTime.UtcNow;
            // Gives a decimal year: day 183 at noon in a 365-day year adds (182 + 0.5) / 365 = 0.5
            // to the year.
            double year = now.Year + (now.DayOfYear - 1 + now.TimeOfDay.TotalDays) / (DateTime.IsLeapYear(now.Year) ? 366.0 : 365.0);

            double north, east, down;
            // Height goes to Field in kilometres, and only the declination is used from the three
            // components.
            Field(lat, lon, height / 1000.0, year, out north, out east, out down);
            // Atan2 keeps the quadrant: equal east and north components give 45, and a westward
            // east component gives a negative angle.
            return Convert.RadiansToDegrees(Math.Atan2(east, north));
        }

        /// <summary>
        /// The field's north, east and down components (nT) at a geodetic point on WGS84.
        /// </summary>
        private static void Field(double lat, double lon, double heightKm, double year, out double north, out double east, out double down)
        {
            double phi = Convert.DegreesToRadians(lat);
            double lambda = Convert.DegreesToRadians(lon);

            // Geodetic to geocentric spherical coordinates
            double e2 = Wgs84Flattening * (2 - Wgs84Flattening);
            // e2 is the squared eccentricity from the flattening. rc is the prime-vertical radius
            // of curvature at this latitude, which gives the point's distance p from the axis and
            // z from the equator plane.
            double sinPhi = Math.Sin(phi);
            double rc = Wgs84SemiMajorAxisKm / Math.Sqrt(1 - e2 * sinPhi * sinPhi);
            double p = (rc + heightKm) * Math.Cos(phi);
            double z = (rc * (1 - e2) + heightKm) * sinPhi;
            double r = Math.Sqrt(p * p + z * z);
            // This is the geocentric latitude. On the equator z is 0, so phi' = phi = 0 and the
            // final rotation is by zero.
            double phiPrime = Math.Asin(z / r);
            double t = Math.Sin(phiPrime);
            double u = Math.Cos(phiPrime);

            // Schmidt semi-normalised associated Legendre functions P[n, m] of sin(phi') and their
            // derivatives with respect to the colatitude.
            var P = new double[MaxDegree + 1, MaxDegree + 1];
            var dP = new double[MaxDegree + 1, MaxDegree + 1];
            P[0, 0] = 1;

            double dt = year - Epoch;
            double xPrime = 0, yPrime = 0, zPrime = 0;
            // k advances four per n, m pair, so the loops consume 2 + 3 + ... + 13 = 90 pairs, or
            // 360 values, and the table must hold at least that many.
            int k = 0;
            for (int n = 1; n <= MaxDegree; n++)
            {
                // (a / r)^(n + 2) scales every term of degree n, so at r = a it is 1.
                double radiusFactor = Math.Pow(ReferenceRadiusKm / r, n + 2);
                for (int m = 0; m <= n; m++)
                {
                    if (m == n)
                    {
                        // Diagonal terms build on the previous diagonal. For n = 1 the factor is
                        // 1, giving P[1, 1] = u and dP[1, 1] = t.
                        double c = (n == 1) ? 1 : Math.Sqrt((2.0 * n - 1) / (2.0 * n));
                        P[n, n] = c * u * P[n - 1, n - 1];
                        dP[n, n] = c * (t * P[n - 1, n - 1] + u * dP[n - 1, n - 1]);
                    }
                    else
                    {
                        double a = Math.Sqrt((double)(n - 1) * (n - 1) - m * m);
                        double b = Math.Sqrt((double)n * n - m * m);
                        // P[n - 2, m] does not exist for n = 1, and a is 0 there anyway; with n =
                        // 1 and m = 0 the recursion gives P[1, 0] = t and dP[1, 0] = -u.
                        double pn2 = (n >= 2) ? P[n - 2, m] : 0;
                        double dpn2 = (n >= 2) ? dP[n - 2, m] : 0;
                        P[n, m] = ((2 * n - 1) * t * P[n - 1, m] - a * pn2) / b;
                        dP[n, m] = ((2 * n - 1) * (t * dP[n - 1, m] - u * P[n - 1, m]) - a * dpn2) / b;
                    }

                    // Each coefficient moves linearly from the epoch: a g of 100 with a rate of 10
                    // per year becomes 105 half a year later.
                    double g = Coefficients[k] + dt * Coefficients[k + 2];
                    double h = Coefficients[k + 1] + dt * Coefficients[k + 3];
                    k += 4;

                    double cosMLambda = Math.Cos(m * lambda);
                    double sinMLambda = Math.Sin(m * lambda);
                    double gh = g * cosMLambda + h * sinMLambda;
                    xPrime += radiusFactor * gh * dP[n, m];
                    yPrime += radiusFactor * m * (g * sinMLambda - h * cosMLambda) * P[n, m];
                    zPrime -= radiusFactor * (n + 1) * gh * P[n, m];
                }
            }
            // The east sum is divided by cos(phi') once after the loop rather than in every term.
            yPrime /= u;

            // Rotate from geocentric to geodetic north and down
            double psi = phiPrime - phi;
            // psi is the small gap between geocentric and geodetic latitude; only the X and Z sums
            // turn through it, while east is unchanged.
            north = xPrime * Math.Cos(psi) - zPrime * Math.Sin(psi);
            east = yPrime;
            down = xPrime * Math.Sin(psi) + zPrime * Math.Cos(psi);
        }
    }
}
