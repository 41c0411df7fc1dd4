using System.IO;

namespace EasyCore
{
    /// <summary>
    /// The planning figures of one leg: cruise altitude (m), true airspeed (m/s), fuel rate and
    /// the wind (direction in degrees, speed in m/s).
    /// </summary>
    public class LegInfo
    {
        public LegInfo(double cruiseAltitude, double fuelConsumptionRate, double speed, double windDirection, int windSpeed)
        {
            CruiseAltitude = cruiseAltitude;
            FuelConsumptionRate = fuelConsumptionRate;
            Speed = speed;
            WindDirection = windDirection;
            WindSpeed = windSpeed;
        }

        public double CruiseAltitude { get; set; }
        public double FuelConsumptionRate { get; set; }
        public double Speed { get; set; }
        public double WindDirection { get; set; }
        public int WindSpeed { get; set; }

        /// <summary>
        /// Writes the record FlightPlan.Load reads: altitude, speed, fuel rate, then a double and
        /// a short that the reader skips.
        /// </summary>
        public void Save(BinaryWriter writer)
        {
            writer.Write(CruiseAltitude);
            writer.Write(Speed);
            writer.Write(FuelConsumptionRate);
            writer.Write(WindDirection);
            writer.Write((short)WindSpeed);
        }
    }

    /// <summary>
    /// The figures worked out for one leg: range (m), courses and heading (degrees), ground speed
    /// (m/s), time en route (s) and fuel used.
    /// </summary>
    public class CalculateLegInfo
    {
        public double Range { get; set; }
        public uint Course { get; set; }
        public uint Heading { get; set; }
        public uint MagneticCourse { get; set; }
        public double GroundSpeed { get; set; }
        public uint ETE { get; set; }
        public double FuelUsed { get; set; }
    }
}
