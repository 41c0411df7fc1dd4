/*
 * Static helpers convert angles, distances, speeds, fuel, temperature, pressure and time into
 * other units, and the class holds no state of its own. Arc lengths convert through nautical
 * miles, with one nautical mile taken as one minute of arc. BaseUnitsToUserUnits and
 * UserUnitsToBaseUnits read the Settings singleton on every call. For each category they pick the
 * user's chosen unit and call the matching pair function, so the two directions are meant to undo
 * each other.
 */
using System;

namespace EasyCore
{
    public class Convert
    {
        // IMPORTANT NOTE ON CALCULATIONS ON THIS CLASS
        // Best accuracy is by Meters() => NauticalMiles() => then convert this to the destination
        //   e.g. Feet() => Meters() => NauticalMiles() => RadiansDistance()
        // This way we can use the internal radius for short distance calculations - even in the intermediate
        //   steps where 1 degree of latitude equals 1 degree
        // Middle point should always be nautical miles -
        //   although for the case above radians would also be OK (e.g. Meters() => Radians() => RadiansDistance())
        // But e.g. degrees would not given us any advantage

        // User unit override (current approach) considered as cleaner than base unit override.

        public static double RadiansToDegrees(double radians)
        {
            // Multiplies by 180/π; for example, π/2 radians gives 90 degrees.
            return radians * (360 / (2 * Math.PI));
        }

        public static double DegreesToRadians(double degrees)
        {
            return degrees * ((2 * Math.PI) / 360);
        }

        public static double NauticalMilesToMeters(double nauticalmiles) // 1 NM = 1852 Meters
        {
            return nauticalmiles * 1852;
        }

        public static double MetersToNauticalMiles(double meters)
        {
            return meters / 1852;
        }

        public static double MetersToKilometers(double meters) // 1 KM = 1000 Meters
        {
            return meters / 1000;
        }

        public static double KilometersToMeters(double kilometers)
        {
            return kilometers * 1000;
        }

        public static double MetersToStatuteMiles(double meters) // 1 ST Mile = 1609.344 Meters
        {
            return meters / 1609;
        }

        public static double StatuteMilesToMeters(double statutemiles)
        {
            return statutemiles * 1609;
        }

        /// <summary>
        /// One radian is 180/π degrees, or about 3437.75 arc minutes, and each arc minute counts as
        /// one nautical mile; for example, 0.001 rad gives about 3.44 NM.
        /// </summary>
        public static double RadiansDistanceToNauticalMiles(double radiansdistance) // 1 Rad = 360 * 60 / (2 * Pi) Nautical Miles
        {
            return 360.0 * 60 / (2 * Math.PI) * radiansdistance;
        }

        /// <summary>
        /// Chains through nautical miles, so one radian becomes about 3437.75 × 1852 ≈ 6,366,707 m,
        /// which is the sphere radius these conversions imply.
        /// </summary>
        public static double RadiansDistanceToMeters(double radiansdistance)
        {
            return NauticalMilesToMeters(RadiansDistanceToNauticalMiles(radiansdistance));
        }

        /// <summary>
        /// Inverse of RadiansDistanceToNauticalMiles; for example, 60 NM gives π/180 ≈ 0.01745 rad,
        /// which is one degree of arc.
        /// </summary>
        public static double NauticalMilesToRadiansDistance(double nauticalmiles)
        {
            return 2 * Math.PI / (360.0 * 60) * nauticalmiles;
        }

        public static double NauticalMilesToDegreesDistance(double nauticalmiles) // 1 Deg = 60 NM
        {
            return nauticalmiles / 60;
        }

        public static double MetersToFeet(double meters) // 1 Meter = 3.28 Feet
        {
            return meters * 3.281;
        }

        public static double FeetToMeters(double feet)
        {
            return feet / 3.281;
        }

        /// <summary>
        /// For example, 10 m/s × 3600 / 1852 ≈ 19.44 kts.
        /// </summary>
        public static double MetersPerSecondToKnots(double meterspersecond) // 1 KT = 1852 Meters / 3600 Seconds
        {
            return meterspersecond * 3600 / 1852;
        }

        public static double KnotsToMetersPerSecond(double knots)
        {
            return knots * 1852 / 3600;
        }

        public static double MetersPerSecondToKPH(double meterspersecond) // 1 KPH = 1000 Meters / 3600 Seconds
        {
            return meterspersecond * 3600 / 1000;
        }

        public static double KPHToMetersPerSecond(double kph)
        {
            return kph * 1000 / 3600;
        }

        /// <summary>
        /// Uses the same 1609 factor as the statute-mile distance pair, so speeds and distances
        /// shown in miles match each other.
        /// </summary>
        public static double MetersPerSecondToMPH(double meterspersecond) // 1 MPH = 1609 Meters / 3600 Seconds
        {
            return meterspersecond * 3600 / 1609;
        }

        public static double MPHToMetersPerSecond(double mph) 
        {
            return mph * 1609 / 3600;
        }

        /// <summary>
        /// Adds the three parts; for example, 51°, 30', 36" gives 51 + 0.5 + 0.01 = 51.51.
        /// </summary>
        public static double DegreesMinutesSecondsToDegrees(double degrees, double minutes, double seconds)
        {
            return degrees + (minutes / 60) + (seconds / 3600);
        }

        public static void DegreesToDegreesMinutesSeconds(double angledegrees, out int degrees, out int minutes, out double seconds)
        {
            // Works in hundredths of an arc second (360000 per degree) and rounds once. All
            // carries then happen in integer arithmetic, so float error cannot produce 60.00
            // seconds.
            int workdegrees = (int) Math.Round(angledegrees * 360000);
            // For example, 51.51 gives 18543600 units, so degrees = 51 and the remainder is
            // 183600.
            degrees = workdegrees / 360000;
            workdegrees %= 360000;
            // Continuing the example, 183600 / 6000 gives 30 minutes, with 3600 left over.
            minutes = workdegrees / 6000;
            workdegrees %= 6000;
            // Dividing by 100.0 gives seconds as a double with two decimals; in the example, 3600
            // gives 36.00.
            seconds = workdegrees / 100.0;
        }

        public static double LitresToGallons(double litres) // 1 Gallon = 3.78542 Litres
        {
            return litres / 3.78542;
        }

        public static double GallonsToLitres(double gallons)
        {
            return gallons * 3.78542;
        }

        public static double KilogramsToPounds(double kilograms) // 1 KG = 2.205 Pounds
        {
            return kilograms * 2.205;
        }

        public static double PoundsToKilograms(double pounds)
        {
            return pounds / 2.205;
        }

        public static double CelsiusToFahrenheit(double celsius)
        {
            // For example, 100 °C gives 212 °F, and −40 maps to itself.
            return celsius * 9 / 5 + 32;
        }

        public static double FahrenheitToCelsius(double fahrenheit)
        {
            // Exact inverse of CelsiusToFahrenheit; for example, 212 °F gives 100 °C.
            return (fahrenheit - 32) * 5 / 9;
        }

        public static double KelvinToCelsius(double kelvin)
        {
            return kelvin - 273.15;
        }

        public static double CelsiusToKelvin(double celsius)
        {
            return celsius + 273.15;
        }

        public static double PascalsToMillibars(double pascals) // 1 Millibar = 100 Pascals
        {
            // For example, 101325 Pa gives 1013.25 mb.
            return pascals * 0.01;
        }

        public static double MillibarsToPascals(double millibars)
        {
            // Dividing by 0.01 is the same as multiplying by 100.
            return millibars / 0.01;
        }

        public static string DecimalHoursToHoursMinutesString(double hours, string separator)
        {
            // The int cast truncates toward zero, giving the whole hours; for example, 1.75 gives
            // 1, and the fraction 0.75 becomes minutes.
            int wholehours = (int)hours;
            // Adding 0.5 before the int cast rounds a non-negative value to the nearest minute;
            // for example, 0.75 × 60 = 45 gives "01:45", while 2.999 gives 59.94 + 0.5, which
            // becomes 60.
            int minutes = (int)((hours - wholehours) * 60 + 0.5);
            // Rounding can produce 60 minutes, so it carries into the hour; for example, 2.999
            // gives "03:00". The hour then wraps at 24 as on a clock, so 23.999 gives "00:00".
            if (minutes >= 60)
            {
                minutes -= 60;
                wholehours++;
                if (wholehours >= 24)
                    wholehours = 0;
            }
            // "D2" pads each part to two digits, and the separator is inserted as given; an hour
            // count above 99 prints with more digits.
            return wholehours.ToString("D2") + separator + minutes.ToString("D2");
        }

        // Base units: meters per second, meters, litres, degrees celsius
        public static double BaseUnitsToUserUnits(Settings.UnitCategory unitCategory, double baseunit)
        {
            // Starts as the input value, so any category or unit that no case matches passes
            // through unchanged.
            double userunit = baseunit;
            // Settings are read on each call, so a change of user units applies to the next
            // conversion without any cached state.
            Settings settings = Settings.GetInstance();
            switch (unitCategory)
            {
                case Settings.UnitCategory.Speed:
                    switch (settings.UserSpeedUnits)
                    {
                        case Settings.SpeedUnits.kts:
                            userunit = MetersPerSecondToKnots(baseunit);
                            break;
                        case Settings.SpeedUnits.kph:
                            userunit = MetersPerSecondToKPH(baseunit);
                            break;
                        case Settings.SpeedUnits.mph:
                            userunit = MetersPerSecondToMPH(baseunit);
                            break;
                    }
                    break;
                case Settings.UnitCategory.Distance:
                    switch (settings.UserDistanceUnits)
                    {
                        case Settings.DistanceUnits.nm:
                            userunit = MetersToNauticalMiles(baseunit);
                            break;
                        case Settings.DistanceUnits.km:
                            userunit = MetersToKilometers(baseunit);
                            break;
                        case Settings.DistanceUnits.miles:
                            userunit = MetersToStatuteMiles(baseunit);
                            break;
                    }
                    break;
                case Settings.UnitCategory.Altitude:
                    switch (settings.UserAltitudeUnits)
                    {
                        case Settings.AltitudeUnits.ft:
                            userunit = MetersToFeet(baseunit);
                            break;
                        case Settings.AltitudeUnits.m:
                            userunit = baseunit;
                            break;
                    }
                    break;
                case Settings.UnitCategory.Fuel:
                    switch (settings.UserFuelUnits)
                    {
                        case Settings.FuelUnits.gal:
                            userunit = LitresToGallons(baseunit);
                            break;
                        case Settings.FuelUnits.litres:
                            userunit = baseunit;
                            break;
                        case Settings.FuelUnits.kg:
                            // Multiplying litres by FuelDensity gives kilograms, so the density is
                            // used as kg per litre; for example, 100 L at 0.72 gives 72 kg.
                            userunit = baseunit * settings.FuelDensity;
                            break;
                        case Settings.FuelUnits.lbs:
                            // Converts to kilograms first, then to pounds; for example, 100 L at
                            // 0.72 gives 72 kg × 2.205 = 158.76 lbs.
                            userunit = KilogramsToPounds(baseunit * settings.FuelDensity);
                            break;
                    }
                    break;
                case Settings.UnitCategory.Temperature:
                    switch (settings.UserTemperatureUnits)
                    {
                        case Settings.TemperatureUnits.c:
                            userunit = baseunit;
                            break;
                        case Settings.TemperatureUnits.f:
                            userunit = CelsiusToFahrenheit(baseunit);
                            break;
                    }
                    break;
            }
            return userunit;
        }

        public static double UserUnitsToBaseUnits(Settings.UnitCategory unitCategory, double userunit)
        {
            // Each branch here is the inverse of the matching branch in BaseUnitsToUserUnits. With
            // unchanged settings, a round trip returns the input up to floating-point rounding.
            double baseunit = userunit;
            // Settings must be the same as when the value was shown to the user; otherwise the
            // value is read back in a different unit.
            Settings settings = Settings.GetInstance();
            switch (unitCategory)
            {
                case Settings.UnitCategory.Speed:
                    switch (settings.UserSpeedUnits)
                    {
                        case Settings.SpeedUnits.kts:
                            baseunit = KnotsToMetersPerSecond(userunit);
                            break;
                        case Settings.SpeedUnits.kph:
                            baseunit = KPHToMetersPerSecond(userunit);
                            break;
                        case Settings.SpeedUnits.mph:
                            baseunit = MPHToMetersPerSecond(userunit);
                            break;
                    }
                    break;
                case Settings.UnitCategory.Distance:
                    switch (settings.UserDistanceUnits)
                    {
                        case Settings.DistanceUnits.nm:
                            baseunit = NauticalMilesToMeters(userunit);
                            break;
                        case Settings.DistanceUnits.km:
                            baseunit = KilometersToMeters(userunit);
                            break;
                        case Settings.DistanceUnits.miles:
                            baseunit = StatuteMilesToMeters(userunit);
                            break;
                    }
                    break;
                case Settings.UnitCategory.Altitude:
                    switch (settings.UserAltitudeUnits)
                    {
                        case Settings.AltitudeUnits.ft:
                            baseunit = FeetToMeters(userunit);
                            break;
                        case Settings.AltitudeUnits.m:
                            baseunit = userunit;
                            break;
                    }
                    break;
                case Settings.UnitCategory.Fuel:
                    switch (settings.UserFuelUnits)
                    {
                        case Settings.FuelUnits.gal:
                            baseunit = GallonsToLitres(userunit);
                            break;
                        case Settings.FuelUnits.litres:
                            baseunit = userunit;
                            break;
                        case Settings.FuelUnits.kg:
                            // Divides kilograms by the kg-per-litre density to get litres. A
                            // FuelDensity of 0 gives infinity under double arithmetic, or NaN for
                            // an input of 0.
                            baseunit = userunit / settings.FuelDensity;
                            break;
                        case Settings.FuelUnits.lbs:
                            // Converts pounds to kilograms, then divides by the density; for
                            // example, 158.76 lbs gives 72 kg, and 72 / 0.72 = 100 L.
                            baseunit = PoundsToKilograms(userunit) / settings.FuelDensity;
                            break;
                    }
                    break;
                case Settings.UnitCategory.Temperature:
                    switch (settings.UserTemperatureUnits)
                    {
                        case Settings.TemperatureUnits.c:
                            baseunit = userunit;
                            break;
                        case Settings.TemperatureUnits.f:
                            // For example, 98.6 °F gives 37 °C, matching the Celsius-to-Fahrenheit
                            // direction above.
                            baseunit = FahrenheitToCelsius(userunit);
                            break;
                    }
                    break;
            }
            return baseunit;
        }
    }
}
