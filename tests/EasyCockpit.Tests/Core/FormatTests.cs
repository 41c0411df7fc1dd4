/*
 * Checks the unit conversions, the free-form coordinate parser, the per-airfield weather file
 * reader, runway naming, the GDL90 traffic decoder and the user-waypoint line format. Each test
 * builds its own input and checks the result against values worked out by hand. The unit test
 * changes the shared Settings singleton, so it puts the values back in a finally block.
 */
using EasyCore;
using EasyCore.Geography;
using Xunit;
using Convert = EasyCore.Convert;

namespace EasyCockpit.Tests
{
    public class FormatTests
    {
        [Fact]
        public void UserUnitsFollowTheSettingsBothWays()
        {
            // Settings is a process-wide singleton, so these changes would leak into other tests.
            // The try/finally sets fuel back to litres and distance back to nautical miles even
            // when an assertion throws.
            Settings settings = Settings.GetInstance();
            settings.UserFuelUnits = Settings.FuelUnits.lbs;
            settings.UserDistanceUnits = Settings.DistanceUnits.km;
            try
            {
                // The expected value treats the base fuel amount times FuelDensity as kilograms
                // and then converts that to pounds. Converting back on the next line must give 100
                // again to six places.
                Assert.Equal(Convert.KilogramsToPounds(100 * settings.FuelDensity), Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Fuel, 100), 6);
                Assert.Equal(100, Convert.UserUnitsToBaseUnits(Settings.UnitCategory.Fuel, Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Fuel, 100)), 6);
                // 1852 base units come out as 1.852 km, so the base unit for distance is the
                // metre.
                Assert.Equal(1.852, Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Distance, 1852), 6);
            }
            finally
            {
                settings.UserFuelUnits = Settings.FuelUnits.litres;
                settings.UserDistanceUnits = Settings.DistanceUnits.nm;
            }
        }

        [Fact]
        public void FreeFormCoordinatesParse()
        {
            // Degrees, prime minutes and double-prime seconds with an S give a negative latitude:
            // 33 + 59/60 + 11/3600 = 33.98639, and 18 + 36/60 + 31/3600 = 18.60861 east.
            GeoPoint? dms = Utils.ParseLatLonString("33° 59′ 11″ S 18° 36′ 31″ E");
            Assert.Equal(-33.98639, dms.Value.Lat, 4);
            Assert.Equal(18.60861, dms.Value.Lon, 4);

            // Longitude comes first here, with decimal minutes. The hemisphere letters still put
            // each value in the right field: 36.5/60 gives 18.60833, and 59/60 gives -33.98333.
            GeoPoint? swapped = Utils.ParseLatLonString("18 36.5 E, 33 59 S");
            Assert.Equal(-33.98333, swapped.Value.Lat, 4);
            Assert.Equal(18.60833, swapped.Value.Lon, 4);

            // Commas act both as decimal marks and as the separator between the two values. The
            // signs come from the minus, not from letters.
            GeoPoint? decimalCommas = Utils.ParseLatLonString("-33,9864, 18,6085");
            Assert.Equal(-33.9864, decimalCommas.Value.Lat, 4);
            Assert.Equal(18.6085, decimalCommas.Value.Lon, 4);

            // A single coordinate, or text without numbers, gives null rather than a partial
            // point.
            Assert.Null(Utils.ParseLatLonString("33 59 S"));
            Assert.Null(Utils.ParseLatLonString("north, east"));
        }

        [Fact]
        public void TafsAndMetarsAreReadPerAirfield()
        {
            // Each block starts with a <!ICAO!> marker. FACT appears twice around a FASH block,
            // and <!END!> closes the last one. Item1 is the METAR line without its line end, and
            // Item2 is the rest of the block with line ends kept.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<!FACT!>METAR FACT 141200Z 16015KT CAVOK 24/12 Q1015\r\nTAF FACT 141100Z 1412/1518 16015KT CAVOK\r\n" +
                                    "<!FASH!>METAR FASH 141200Z 18010KT 9999 FEW020 22/13 Q1016\r\n<!FACT!>METAR FACT 141230Z 17016KT CAVOK 24/12 Q1015\r\nTAF AMD\r\n<!END!>");

            List<Tuple<string, string>> fact = TafMetars.GetTafMetar(file, "FACT");
            Assert.Equal(2, fact.Count);
            Assert.Equal("METAR FACT 141200Z 16015KT CAVOK 24/12 Q1015", fact[0].Item1);
            Assert.StartsWith("TAF FACT 141100Z", fact[0].Item2);
            Assert.Equal("TAF AMD\r\n", fact[1].Item2);
            // Airfields come back in file order, duplicates included.
            Assert.Equal(new[] { "FACT", "FASH", "FACT" }, TafMetars.GetAirfields(file));
            // A missing file yields an empty list, not an exception.
            Assert.Empty(TafMetars.GetTafMetar(file + ".missing", "FACT"));

            // The last block runs to the end of the file.
            File.WriteAllText(file, "<!FASH!>METAR FASH 141200Z 18010KT 9999 FEW020 22/13 Q1016\r\nTAF FASH 141100Z 1412/1512 18010KT 9999\r\n");
            Assert.Equal("TAF FASH 141100Z 1412/1512 18010KT 9999\r\n", Assert.Single(TafMetars.GetTafMetar(file, "FASH")).Item2);
        }

        [Fact]
        public void RunwayEndsAreEighteenApartWrappingPast36()
        {
            // The reciprocal end is 18 more or less. For 18 it is written as 36, not 0, and 27 -
            // 18 = 9 is zero-padded to 09.
            Assert.Equal("18/36", Utils.RunwayDirectionInfo(18));
            Assert.Equal("27/09", Utils.RunwayDirectionInfo(27));
        }

        [Fact]
        public void TrafficReportFramesDecodeAndBadChecksumsAreDropped()
        {
            // The arguments give ground speed 120, track 90 and vertical speed -640, as the
            // assertions below show.
            byte[] frame = EasyCockpit.Host.Gdl90.TrafficFrame(0xABCDEF, -33.9, 18.5, 4500, 120, 90, -640, "ZSABC");
            ADSBTrafficReport report = new GDL90ProtocolParser().ProcessTrafficReport(frame);
            Assert.Equal(0xABCDEFu, report.Address);
            Assert.Equal(-33.9, report.Latitude, 4);
            Assert.Equal(18.5, report.Longitude, 4);
            Assert.Equal(4500, report.Altitude);
            Assert.Equal(120, report.GroundSpeed);
            Assert.Equal(-640, report.VerticalSpeed);
            Assert.Equal(90, report.Track);
            // The call sign comes back space-padded to the eight characters of the GDL90 field.
            Assert.Equal("ZSABC   ", report.CallSign);

            // Flipping one bit in the body breaks the CRC, so the whole report is dropped and null
            // is returned.
            frame[10] ^= 0x01;
            Assert.Null(new GDL90ProtocolParser().ProcessTrafficReport(frame));

            // Bytes equal to the flag or the escape byte travel escaped, two bytes each.
            byte[] escaped = EasyCockpit.Host.Gdl90.TrafficFrame(0x7D7E01, -33.9, 18.5, 4500, 120, 90, -640, "ZSABC");
            // An unescaped traffic frame is 32 bytes: flag, message id, 27 payload bytes, two CRC
            // bytes and flag. The address bytes 0x7D and 0x7E each gain an escape byte, so 32 + 2
            // = 34.
            Assert.Equal(34, escaped.Length);
            ADSBTrafficReport unescaped = new GDL90ProtocolParser().ProcessTrafficReport(escaped);
            Assert.Equal(0x7D7E01u, unescaped.Address);
            Assert.Equal(18.5, unescaped.Longitude, 4);
            Assert.Equal("ZSABC   ", unescaped.CallSign);
        }

        [Fact]
        public void UserWaypointLinesRoundTrip()
        {
            // The stored latitude is the negated Lat field, so 33.95 becomes -33.95. The elevation
            // of 250 ft is held as metres in Height, and Label takes the Designation.
            var waypoint = new UserWaypoint("Name='Home Strip' Designation='HOMESTRIP12' CountryCode='ZA' Type=0 Lat=33.9500000 long=18.7000000 Freq='123.45' Elevation='250' InfoFile='' PictureFile=''");
            Assert.Equal(-33.95, waypoint.Lat);
            Assert.Equal(18.7, waypoint.Lon);
            Assert.Equal(Convert.FeetToMeters(250), waypoint.Height, 6);
            Assert.Equal("HOMESTRIP12", waypoint.Label);

            // After writing and reading back, the 11-character designation comes back as a
            // 10-character ID. The latitude, name and frequency survive unchanged.
            var again = new UserWaypoint(waypoint.EasyPlanFormat());
            Assert.Equal("HOMESTRIP1", again.ID);
            Assert.Equal(waypoint.Lat, again.Lat);
            Assert.Equal("Home Strip", again.Name);
            Assert.Equal("123.45", again.Frequency);
        }
    }
}
