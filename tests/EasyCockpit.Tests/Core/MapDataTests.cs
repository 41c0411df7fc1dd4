/*
 * Reads features, weather files and terrain through the shared TestMap, which is built from the
 * sample SQL databases. The tests check the IDs, coordinates and values that those databases hold.
 * Features load in two steps: constructing one or finding it gives the basic fields, and
 * LoadAllDBFields fills in the rest.
 */
using EasyCore;
using EasyCore.Geography;
using Xunit;
using Convert = EasyCore.Convert;

namespace EasyCockpit.Tests
{
    public class MapDataTests
    {
        /// <summary>
        /// All tests share the one Map that TestMap builds on first use.
        /// </summary>
        private readonly Map _map = TestMap.Instance();

        [Fact]
        public void AirspaceLoadsItsBoundaryAndDetailsById()
        {
            // Building a DBFeature from a row id loads its layer type and boundary right away.
            var ctr = new DBFeature(_map.DBConnectionNav, 40);
            Assert.Equal(LayerType.AirspaceCTR, ctr.LayerType);
            Assert.Null(ctr.Notes);
            List<GeoPoint> boundary = (List<GeoPoint>)ctr.Points;
            Assert.True(boundary.Count > 8);
            // GeoPoint takes longitude first. The FACT position must lie inside the CTR polygon.
            Assert.True(GeomUtils.PointInPolygon(new GeoPoint(18.60849, -33.98640), boundary));

            // The altitude limits are read only after LoadAllDBFields has filled the remaining
            // fields.
            ctr.LoadAllDBFields();
            Assert.Equal(0, ctr.AltMin);
            Assert.Equal(2500, ctr.AltMax);

            // From FACT eastwards to FASH the route leaves the CTR once, part of the way along.
            double fraction = 0;
            var hits = new List<Point>();
            // The call returns true, adds each crossing point to hits and sets fraction. fraction
            // is not reset before the second call below.
            Assert.True(ctr.BoundaryIntersectsVector(new GeoPoint(18.60849, -33.98640), new GeoPoint(18.80330, -33.97500), true, ref fraction, hits));
            Assert.Single(hits);
            Assert.InRange(fraction, 0.3, 0.9);
            // A short hop that stays inside the CTR crosses no boundary.
            Assert.False(ctr.BoundaryIntersectsVector(new GeoPoint(18.60849, -33.98640), new GeoPoint(18.61, -33.99), true, ref fraction));
        }

        [Fact]
        public void AirfieldAndRunwayDetailsLoad()
        {
            var fact = (DBFeature)_map.FindFeature("FACT");
            // A feature found by ident starts with LayerType Unknown, and its layer type is set
            // once all its fields load.
            Assert.Equal(LayerType.Unknown, fact.LayerType);
            fact.LoadAllDBFields();
            Assert.Equal(LayerType.AirfieldRegistered, fact.LayerType);
            Assert.Equal(1, fact.RunwayDirection);
            Assert.Equal(3201, fact.RunwayLength);
            Assert.Null(fact.IndemnityLink);
            // Height holds the 151 ft elevation as metres.
            Assert.Equal(Convert.FeetToMeters(151), fact.Height, 3);

            // The same row, 26, read as a runway has heading 16 and an empty designation. Read as
            // a plain feature, it has two points.
            var runway = new DBRunwayFeature(_map.DBConnectionNav, 26);
            Assert.Equal(16, runway.Heading);
            Assert.Equal("", runway.Designation);
            Assert.Equal(2, new DBFeature(_map.DBConnectionNav, 26).Points.Count());
        }

        [Fact]
        public void AWeatherFileLoadedAfterAnotherIsReadAfreshAndACutOneIsRefused()
        {
            // Both forecast files differ only in the first byte of each level record, and that
            // byte is what WindSpeed reports.
            LocalFileStore.Instance().Init(Directory.CreateTempSubdirectory("easycockpit-files").FullName);
            foreach (var (name, windSpeed) in new[] { ("a.fore", (byte)10), ("b.fore", (byte)20) })
            {
                using var writer = new BinaryWriter(File.Create(LocalFileStore.Instance().FilePath("EasyWeather/" + name)));
                writer.Write(0xF0C2F0CAu);
                foreach (double value in new[] { 18.0, -34.0, 1000.0, 1000.0 })
                {
                    writer.Write(value);
                }
                writer.Write(1);
                writer.Write(1);
                for (int level = 0; level < 5; level++)
                {
                    writer.Write(new byte[] { windSpeed, 0, 0, 0, 0, 0, 0, 0 });
                }
            }
            var forecast = new ForecastData();
            Assert.True(forecast.Load("a.fore"));
            Assert.Equal(10, forecast.GetForecastPoint(0, 0, 30).WindSpeed);
            // The second Load must replace the first file's data, so the wind speed changes from
            // 10 to 20.
            Assert.True(forecast.Load("b.fore"));
            Assert.Equal(20, forecast.GetForecastPoint(0, 0, 30).WindSpeed);

            // A radar image cut short within its header.
            File.WriteAllBytes(LocalFileStore.Instance().FilePath("EasyWeather/cut.grad"), new byte[] { 0xE0, 0xCD, 0xC0, 0xEA, 0, 0, 0, 0 });
            // A radar file that ends inside its header makes OpenInputFile return false instead of
            // throwing.
            Assert.False(new TestMap.NoImage(_map).OpenInputFile("cut.grad"));
        }

        [Fact]
        public void TerrainHeightComesFromTheGrid()
        {
            Assert.Equal(1112, _map.MapDEMLayer.DEMIntervalInMetres);
            // Two other points come out as 0, while this one gives a height from the grid.
            Assert.InRange(_map.AltitudeFromDEM(new GeoPoint(18.403, -33.963)), 1000, 1100);
            Assert.Equal(0, _map.AltitudeFromDEM(new GeoPoint(18.25, -34.0)));
            Assert.Equal(0, _map.AltitudeFromDEM(new GeoPoint(20.0, -34.0)));
        }
    }
}
