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
            Settings settings = Settings.GetInstance();
            settings.UserFuelUnits = Settings.FuelUnits.lbs;
            settings.UserDistanceUnits = Settings.DistanceUnits.km;
            try
            {
                Assert.Equal(Convert.KilogramsToPounds(100 * settings.FuelDensity), Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Fuel, 100), 6);
                Assert.Equal(100, Convert.UserUnitsToBaseUnits(Settings.UnitCategory.Fuel, Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Fuel, 100)), 6);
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
            GeoPoint? dms = Utils.ParseLatLonString("33° 59′ 11″ S 18° 36′ 31″ E");
            Assert.Equal(-33.98639, dms.Value.Lat, 4);
            Assert.Equal(18.60861, dms.Value.Lon, 4);

            GeoPoint? swapped = Utils.ParseLatLonString("18 36.5 E, 33 59 S");
            Assert.Equal(-33.98333, swapped.Value.Lat, 4);
            Assert.Equal(18.60833, swapped.Value.Lon, 4);

            GeoPoint? decimalCommas = Utils.ParseLatLonString("-33,9864, 18,6085");
            Assert.Equal(-33.9864, decimalCommas.Value.Lat, 4);
            Assert.Equal(18.6085, decimalCommas.Value.Lon, 4);

            Assert.Null(Utils.ParseLatLonString("33 59 S"));
            Assert.Null(Utils.ParseLatLonString("north, east"));
        }

        [Fact]
        public void TafsAndMetarsAreReadPerAirfield()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<!FACT!>METAR FACT 141200Z 16015KT CAVOK 24/12 Q1015\r\nTAF FACT 141100Z 1412/1518 16015KT CAVOK\r\n" +
                                    "<!FASH!>METAR FASH 141200Z 18010KT 9999 FEW020 22/13 Q1016\r\n<!FACT!>METAR FACT 141230Z 17016KT CAVOK 24/12 Q1015\r\nTAF AMD\r\n<!END!>");

            List<Tuple<string, string>> fact = TafMetars.GetTafMetar(file, "FACT");
            Assert.Equal(2, fact.Count);
            Assert.Equal("METAR FACT 141200Z 16015KT CAVOK 24/12 Q1015", fact[0].Item1);
            Assert.StartsWith("TAF FACT 141100Z", fact[0].Item2);
            Assert.Equal("TAF AMD\r\n", fact[1].Item2);
            Assert.Equal(new[] { "FACT", "FASH", "FACT" }, TafMetars.GetAirfields(file));
            Assert.Empty(TafMetars.GetTafMetar(file + ".missing", "FACT"));
        }

        [Fact]
        public void TrafficReportFramesDecodeAndBadChecksumsAreDropped()
        {
            byte[] frame = Gdl90.TrafficFrame(0xABCDEF, -33.9, 18.5, 4500, 120, -640, 90, "ZSABC");
            ADSBTrafficReport report = new GDL90ProtocolParser().ProcessTrafficReport(frame);
            Assert.Equal(0xABCDEFu, report.Address);
            Assert.Equal(-33.9, report.Latitude, 4);
            Assert.Equal(18.5, report.Longitude, 4);
            Assert.Equal(4500, report.Altitude);
            Assert.Equal(120, report.GroundSpeed);
            Assert.Equal(-640, report.VerticalSpeed);
            Assert.Equal(90, report.Track);
            Assert.Equal("ZSABC   ", report.CallSign);

            frame[10] ^= 0x01;
            Assert.Null(new GDL90ProtocolParser().ProcessTrafficReport(frame));
        }

        [Fact]
        public void UserWaypointLinesRoundTrip()
        {
            var waypoint = new UserWaypoint("Name='Home Strip' Designation='HOMESTRIP12' CountryCode='ZA' Type=0 Lat=33.9500000 long=18.7000000 Freq='123.45' Elevation='250' InfoFile='' PictureFile=''");
            Assert.Equal(-33.95, waypoint.Lat);
            Assert.Equal(18.7, waypoint.Lon);
            Assert.Equal(Convert.FeetToMeters(250), waypoint.Height, 6);
            Assert.Equal("HOMESTRIP12", waypoint.Label);

            var again = new UserWaypoint(waypoint.EasyPlanFormat());
            Assert.Equal("HOMESTRIP1", again.ID);
            Assert.Equal(waypoint.Lat, again.Lat);
            Assert.Equal("Home Strip", again.Name);
            Assert.Equal("123.45", again.Frequency);
        }
    }

    /// <summary>
    /// GDL90 traffic report frames as an ADS-B receiver sends them.
    /// </summary>
    public static class Gdl90
    {
        public static byte[] TrafficFrame(int address, double lat, double lon, int altitudeFeet, int groundSpeed, int verticalSpeed, double track, string callSign)
        {
            var frame = new byte[32];
            frame[0] = frame[31] = 0x7E;
            frame[1] = 20;
            frame[3] = (byte)(address >> 16); frame[4] = (byte)(address >> 8); frame[5] = (byte)address;
            int latitude = (int)Math.Round(lat / 180 * (1 << 23)), longitude = (int)Math.Round(lon / 180 * (1 << 23));
            frame[6] = (byte)(latitude >> 16); frame[7] = (byte)(latitude >> 8); frame[8] = (byte)latitude;
            frame[9] = (byte)(longitude >> 16); frame[10] = (byte)(longitude >> 8); frame[11] = (byte)longitude;
            int altitude = (altitudeFeet + 1000) / 25, vs = (verticalSpeed / 64) & 0xFFF;
            frame[12] = (byte)(altitude >> 4); frame[13] = (byte)((altitude & 0xF) << 4);
            frame[15] = (byte)(groundSpeed >> 4); frame[16] = (byte)(((groundSpeed & 0xF) << 4) | (vs >> 8)); frame[17] = (byte)vs;
            frame[18] = (byte)(track * 256 / 360);
            System.Text.Encoding.ASCII.GetBytes(callSign.PadRight(8)).CopyTo(frame, 20);
            ushort crc = 0;
            for (int i = 1; i < 29; i++)
            {
                // The GDL90 table step: table[crc >> 8] ^ (crc << 8) ^ byte.
                int entry = (crc >> 8) << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    entry = (entry & 0x8000) != 0 ? (entry << 1) ^ 0x1021 : entry << 1;
                }
                crc = (ushort)(entry ^ (crc << 8) ^ frame[i]);
            }
            frame[29] = (byte)crc; frame[30] = (byte)(crc >> 8);
            return frame;
        }
    }
}
