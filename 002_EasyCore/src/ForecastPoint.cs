namespace EasyCore
{
    /// <summary>
    /// One grid point of a forecast level: wind (kt, degrees), temperature and dew point (°C),
    /// cloud cover and relative humidity (%).
    /// </summary>
    public class ForecastPoint
    {
        public int WindSpeed { get; set; }
        public int WindDirection { get; set; }
        public sbyte Temperature { get; set; }
        public int CloudCover { get; set; }
        public byte RelativeHumidity { get; set; }
        public sbyte DewPoint { get; set; }
    }

    /// <summary>
    /// A forecast grid point found on the map, with the flight level (hundreds of feet) it is for.
    /// </summary>
    public class ForecastDataFeature : BasicFeature
    {
        public ForecastDataFeature(double lon, double lat, int flightLevel, ForecastPoint forecastPoint)
            : base("Forecast", lon, lat, null)
        {
            FlightLevel = flightLevel;
            ForecastDataPoint = forecastPoint;
        }

        public int FlightLevel { get; private set; }
        public ForecastPoint ForecastDataPoint { get; private set; }
    }
}
