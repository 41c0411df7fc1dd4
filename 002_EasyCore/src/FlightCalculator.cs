using System;

namespace EasyCore
{
    /// <summary>
    /// Wind triangle and E6B formulas. Angles are degrees true, wind directions are where the wind
    /// blows from; speeds share one unit (m/s in the program), altitudes are metres and
    /// temperatures degrees Celsius. The atmosphere is the ISA troposphere.
    /// </summary>
    public static class FlightCalculator
    {
        private const double SeaLevelTemperatureC = 15.0;
        private const double LapseRate = 0.0065; // degrees per metre
        private const double DensityExponent = 4.25588; // g / (R * lapse rate) - 1

        /// <summary>
        /// The heading that holds the course in the given wind, and the ground speed it gives.
        /// </summary>
        public static double HeadingRequired(double course, double trueAirspeed, double windDirection, double windSpeed, out double groundSpeed)
        {
            double windAngle = Convert.DegreesToRadians(windDirection - course);
            double windCorrection = Math.Asin(windSpeed * Math.Sin(windAngle) / trueAirspeed);
            groundSpeed = trueAirspeed * Math.Cos(windCorrection) - windSpeed * Math.Cos(windAngle);
            return GeomUtils.AngularAddition(course, Convert.RadiansToDegrees(windCorrection));
        }

        public static double ISATemp(double altitude)
        {
            return SeaLevelTemperatureC - LapseRate * altitude;
        }

        /// <summary>
        /// The indicated airspeed that gives this true airspeed at an ISA altitude.
        /// </summary>
        public static double IndicatedAirspeed(double trueAirspeed, double altitude)
        {
            return trueAirspeed * Math.Sqrt(DensityRatio(altitude));
        }

        /// <summary>
        /// The ISA altitude with the air density found at this pressure altitude and temperature.
        /// </summary>
        public static double DensityAltitude(double pressureAltitude, double outsideAirTemperature)
        {
            double seaLevelK = Convert.CelsiusToKelvin(SeaLevelTemperatureC);
            double pressureRatio = Math.Pow(1 - LapseRate * pressureAltitude / seaLevelK, DensityExponent + 1);
            double densityRatio = pressureRatio * seaLevelK / Convert.CelsiusToKelvin(outsideAirTemperature);
            return seaLevelK / LapseRate * (1 - Math.Pow(densityRatio, 1 / DensityExponent));
        }

        public static double TrueAirspeed(double indicatedAirspeed, double densityAltitude)
        {
            return indicatedAirspeed / Math.Sqrt(DensityRatio(densityAltitude));
        }

        /// <summary>
        /// Wind speed from the ground vector (speed, track) less the air vector (speed, heading).
        /// </summary>
        public static double WindSpeed(double groundSpeed, double trueAirspeed, double track, double heading)
        {
            double north, east;
            WindVector(groundSpeed, trueAirspeed, track, heading, out north, out east);
            return Math.Sqrt(north * north + east * east);
        }

        /// <summary>
        /// The direction the wind blows from, in [0, 360).
        /// </summary>
        public static double WindDirection(double groundSpeed, double trueAirspeed, double track, double heading)
        {
            double north, east;
            WindVector(groundSpeed, trueAirspeed, track, heading, out north, out east);
            return GeomUtils.AngularAddition(Convert.RadiansToDegrees(Math.Atan2(-east, -north)), 0.0);
        }

        private static void WindVector(double groundSpeed, double trueAirspeed, double track, double heading, out double north, out double east)
        {
            double trackRadians = Convert.DegreesToRadians(track);
            double headingRadians = Convert.DegreesToRadians(heading);
            north = groundSpeed * Math.Cos(trackRadians) - trueAirspeed * Math.Cos(headingRadians);
            east = groundSpeed * Math.Sin(trackRadians) - trueAirspeed * Math.Sin(headingRadians);
        }

        private static double DensityRatio(double altitude)
        {
            return Math.Pow(1 - LapseRate * altitude / Convert.CelsiusToKelvin(SeaLevelTemperatureC), DensityExponent);
        }
    }
}
