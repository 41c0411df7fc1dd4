/*
 * Computes the day's sunrise and sunset as universal-time hours for a position, using the date
 * from the local system clock. CalculateSunriseSunset passes that date and a fixed zenith to
 * sundata. sundata finds the day of the year and an approximate time for each event, and calc_time
 * turns each time into the sun's anomaly, longitude, right ascension and declination, then solves
 * for the hour angle. A result of -1 means the sun does not reach that zenith on that day.
 */
using EasyCore.Geography;

namespace EasyCore
{
    public static class SunriseSunsetModel
    {
        // source https://de.wikipedia.org/wiki/Sonnenaufgang_und_Sonnenuntergang
        // positive longitude for east of Greenwich, negative longitude for west of Greenwich
        // positive latitude for north of the equator, negative latitude for south
        private static void sundata(int day, int month, int year, double longitude, double latitude, double zenith, out double sunrise, out double sunset)
        {
            // The divisions are integer divisions before the cast, which the formula relies on:
            // for March n1 = 825 / 9 = 91, n2 = 12 / 12 = 1, and n3 is 1 when the year divides by
            // 4 and 2 otherwise, so March 1 gives 91 - 2 + 1 - 30 = 60 in a common year.
            var n1 = Math.Floor((double)(275 * month / 9));
            var n2 = Math.Floor((double)((month + 9) / 12));
            var n3 = 1 + Math.Floor((year - 4.0 * Math.Floor((double)(year / 4)) + 2.0) / 3.0);
            var dayOfYear = n1 - (n2 * n3) + day - 30.0; // day of the year

            // 15 degrees of longitude per hour, so 15 degrees east gives 1 and 30 degrees west
            // gives -2.
            var lngHour = longitude / 15;
            // Approximate event time as a fractional day: 6 h local for sunrise, and 18 h for
            // sunset below.
            var t = dayOfYear + (6 - lngHour) / 24;
            // Only the returned value is used; the UT out values are discarded.
            sunrise = calc_time(0, t, latitude, longitude, lngHour, out double UT, zenith);

            t = dayOfYear + (18 - lngHour) / 24;
            sunset = calc_time(1, t, latitude, longitude, lngHour, out double UT2, zenith);
        }

        // flag = 0 for sunrise
        // flag = 1 for sunset
        private static double calc_time(int flag, double t, double latitude, double longitude, double lngHour, out double UT, double zenith)
        {
            double M = 0.9856 * t - 3.289;
            double L = M + 1.916 * Math.Sin(Convert.DegreesToRadians(M)) + 0.020 * Math.Sin(Convert.DegreesToRadians(2.0 * M)) + 282.634;
            // A single correction brings the true longitude back into 0 to 360 for the inputs this
            // formula produces.
            if (L < 0)
                L += 360;
            if (L > 360)
                L -= 360;
            double RA = Math.Atan(0.91764 * Math.Tan(Convert.DegreesToRadians(L)));
            RA = Convert.RadiansToDegrees(RA);
            // Atan only yields -90 to 90 degrees, so RA is shifted into L's quadrant: L = 200
            // gives RA of about 18.5, and adding 180 - 0 makes it 198.5.
            double Lquadrant = Math.Floor(L / 90.0) * 90.0;
            double RAquadrant = Math.Floor(RA / 90.0) * 90.0;
            RA = RA + (Lquadrant - RAquadrant);
            RA = RA / 15;

            double H; // hour angle [hours]

            double sinDec = 0.39782 * Math.Sin(Convert.DegreesToRadians(L));
            double cosDec = Math.Cos(Math.Asin(sinDec)); // declination

            double cosH = (Math.Cos(Convert.DegreesToRadians(zenith)) - (sinDec * Math.Sin(Convert.DegreesToRadians(latitude))))
                    / (cosDec * Math.Cos(Convert.DegreesToRadians(latitude)));

            // Outside -1 to 1 there is no hour angle, meaning polar day or polar night, so both
            // outputs are -1.
            if (cosH > 1 || cosH < -1)
            {
                UT = -1;
                return -1;
            }

            // Sunrise uses 360 minus the angle so that it falls before local noon, and sunset uses
            // the angle itself.
            if (flag == 0)
            {
                H = 360 - Convert.RadiansToDegrees(Math.Acos(cosH));
            }
            else
            {
                H = Convert.RadiansToDegrees(Math.Acos(cosH));
            }

            H = H / 15.0;

            double T = H + RA - (0.06571 * t) - 6.622;

            UT = T - lngHour;
            // Wraps the result into 0 to 24 hours after subtracting the longitude offset.
            if (UT < 0)
                UT = UT + 24.0;
            if (UT > 24)
                UT = UT - 24.0;

            return UT;
        }

        public static void CalculateSunriseSunset(double lon, double lat, out double pSunrise, out double pSunset)
        {
            DateTime date = System.DateTime.Now;

            // The usual sunrise zenith of 90 degrees 50 minutes, which allows for refraction and
            // the sun's radius.
            const double kZenith = 90.8333333;

            sundata(date.Day, date.Month, date.Year, lon, lat, kZenith, out pSunrise, out pSunset);
        }
    }
}
