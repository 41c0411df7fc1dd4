/*
 * Drives a HostApp through text commands to check the cockpit tools: RMI needles and a radial
 * drawn on the map, the scratch pad, the E6B calculator and weight and balance. The helpers wrap
 * recurring command sequences: picking a waypoint for a list row, typing a value into a row and
 * confirming it, and reading a row's displayed text back from the Screen dump. Each test starts
 * its own HostApp and presses Cancel SIM first. The weight-and-balance test then opens a second
 * HostApp on the same device folder to check what was stored.
 */
using System.Globalization;
using EasyCore;
using SkiaSharp;
using Xunit;

namespace EasyCockpit.Tests
{
    public class CockpitToolsTests
    {
        /// <summary>
        /// Opens the list row, filters the waypoint search by the id and takes whatever result sits
        /// at index 0 of waypointList, so the id must bring the intended waypoint to the top of the
        /// results.
        /// </summary>
        private static void Pick(HostApp app, int row, string id)
        {
            app.Do("row ListView " + row);
            app.Do("type search " + id);
            app.Do("row waypointList 0");
            app.Do("click select");
        }

        /// <summary>
        /// Selects a row, types the text and confirms with Ok. The E6B test also uses this to enter
        /// "x", which checks how an unparsable value is handled.
        /// </summary>
        private static void Enter(HostApp app, int row, string text)
        {
            app.Do("row ListView " + row);
            app.Do("type " + text);
            app.Do("press Ok");
        }

        /// <summary>
        /// Returns the text after the Screen line's "  row n: " prefix, or null when no such row is
        /// shown. Because the prefix ends with the colon, row 1 never matches the line for row 10.
        /// </summary>
        private static string Row(HostApp app, int n)
        {
            string prefix = "  row " + n + ": ";
            return app.Screen.Split('\n').FirstOrDefault(l => l.StartsWith(prefix))?.Substring(prefix.Length);
        }

        /// <summary>
        /// The map drawn a second after a fix at Caltex Refinery's longitude and the VOR's latitude,
        /// so that the refinery lies due north and the VOR due east.
        /// </summary>
        private static SKBitmap Map(HostApp app)
        {
            // The same fix is sent before and after a 1.5 second wait, so the aircraft is at that
            // position when the PNG is written into the device folder and decoded for pixel
            // comparison.
            string png = Path.Combine(app.DeviceFolder, "map.png");
            app.Do("gps -33.9658 18.5215 300 1 225 5");
            app.Do("wait 1.5");
            app.Do("gps -33.9658 18.5215 300 1 225 5");
            app.Do("png " + png);
            return SKBitmap.Decode(png);
        }

        [Fact]
        public void RMINeedlesAndTheRadialAreDrawnOnTheMapPointingAtTheirWaypoints()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            app.Do("click CompassRose");
            using SKBitmap before = Map(app);
            // Both maps are drawn at the same fix, so pixels that differ between them come only
            // from the RMI setup: black for needles, white for labels and cyan for the radial.
            app.Do("click RMINeedlesButton");
            Pick(app, 1, "CALT");
            Pick(app, 4, "CTV");
            // Radial from the refinery, due south in true terms: through the aircraft.
            Pick(app, 7, "CALT");
            // The radial is entered in magnetic degrees: 180 true minus the variation, rounded.
            // For example, a variation of -25 would give 180 - (-25) = 205.
            int radial = (int)Math.Round(180 - MagneticVariationModel.CalculateMagneticVariation(-33.8705f, 18.5215f, 0));
            Enter(app, 8, radial.ToString(CultureInfo.InvariantCulture));
            // Rows 1, 4 and 7 must each show the waypoint picked for them before the map is
            // redrawn.
            Assert.Equal(new[] { "\"Waypoint\"  \"CALT\"", "\"Waypoint\"  \"CTV\"", "\"Waypoint\"  \"CALT\"" }, new[] { Row(app, 1), Row(app, 4), Row(app, 7) });
            app.Do("back");
            using SKBitmap after = Map(app);

            // What the needles and the radial added to the drawing.
            var black = new List<(int x, int y)>();
            var white = new List<(int x, int y)>();
            var cyan = new List<(int x, int y)>();
            for (int y = 0; y < after.Height; y++)
            {
                for (int x = 0; x < after.Width; x++)
                {
                    // Only changed pixels are sorted. A pixel that is not exactly black or white
                    // and falls outside the cyan band (green above 200, red below 100, blue
                    // between 140 and 230) is ignored.
                    SKColor a = after.GetPixel(x, y), b = before.GetPixel(x, y);
                    if (a == b)
                        continue;
                    if (a == SKColors.Black)
                        black.Add((x, y));
                    else if (a == SKColors.White)
                        white.Add((x, y));
                    else if (a.Green > 200 && a.Red < 100 && a.Blue > 140 && a.Blue < 230)
                        cyan.Add((x, y));
                }
            }
            // The needles cross at the aircraft: one upright, one across.
            int cx = black.GroupBy(p => p.x).OrderByDescending(g => g.Count()).First().Key;
            int cy = black.GroupBy(p => p.y).OrderByDescending(g => g.Count()).First().Key;
            // At least 80% of the black pixels must lie within 3 px of that column or row, and
            // each line must have more than 500 pixels, so both needles are long straight lines
            // through the centre.
            Assert.True(black.Count(p => Math.Abs(p.x - cx) <= 3 || Math.Abs(p.y - cy) <= 3) > 0.8 * black.Count, "needle lines");
            Assert.True(black.Count(p => Math.Abs(p.x - cx) <= 3) > 500 && black.Count(p => Math.Abs(p.y - cy) <= 3) > 500, "needle lengths");
            // Each needle's bearing label sits on the side of its waypoint: north and east.
            int north = white.Count(p => Math.Abs(p.x - cx) < 40 && p.y < cy - 20), south = white.Count(p => Math.Abs(p.x - cx) < 40 && p.y > cy + 20);
            int east = white.Count(p => Math.Abs(p.y - cy) < 40 && p.x > cx + 20), west = white.Count(p => Math.Abs(p.y - cy) < 40 && p.x < cx - 20);
            Assert.True(north > south + 500, "north " + north + ", south " + south);
            Assert.True(east > west + 500, "east " + east + ", west " + west);
            // The radial runs from the refinery south through the aircraft to the bottom edge.
            Assert.True(cyan.Count > 1000 && cyan.Count(p => Math.Abs(p.x - cx) <= 20) > 0.9 * cyan.Count, "radial " + cyan.Count);
            Assert.InRange(cyan.Min(p => p.y), 100, cy - 100);
            Assert.True(cyan.Max(p => p.y) > after.Height - 20);
        }

        [Fact]
        public void TheScratchPadKeepsItsNote()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            app.Do("click ScratchPadButton");
            // The note is entered in row 0, then the pad is left and reopened within the same
            // HostApp, and the text must come back unchanged.
            Enter(app, 0, "ATIS K, QNH 1013");
            app.Do("back");
            app.Do("click ScratchPadButton");
            Assert.Equal("\"Note\"  \"ATIS K, QNH 1013\"", Row(app, 0));
        }

        [Fact]
        public void TheE6BWorksOutDensityAltitudeTrueAirspeedAndTheWind()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            // 100 kts over the ground, tracking due east.
            app.Do("gps -33.90 18.55 1500 51.4444 90 5");
            app.Do("wait 1.2");
            app.Do("start E6BCalculator");
            // Rows 0, 1 and 3 are inputs, and rows 2 and 4 are derived from them. The expected
            // strings are exact, so a change in rounding or units breaks them.
            Enter(app, 0, "25");
            Enter(app, 1, "5000");
            Enter(app, 3, "90");
            Assert.Equal("\"Density Altitude\"  \"7262ft\"", Row(app, 2));
            Assert.Equal("\"TAS\"  \"100kts\"", Row(app, 4));
            // A magnetic heading 20° right of the track (true 110°) at the same speed: 35 kts from 190°.
            double variation = MagneticVariationModel.CalculateMagneticVariation(-33.90f, 18.55f, 1500);
            // The heading is entered in magnetic degrees, true 110 minus the local variation,
            // rounded. Rounding is why the wind direction below is allowed one degree either way.
            Enter(app, 5, Math.Round(110 - variation).ToString(CultureInfo.InvariantCulture));
            // The value reads as direction, "° - ", then speed. Splitting on quotes takes the
            // fourth field (the value), and splitting that on "° - " separates the direction from
            // "35kts".
            string[] wind = Row(app, 6).Split('"')[3].Split("° - ");
            Assert.InRange(int.Parse(wind[0]), 189, 191);
            Assert.Equal("35kts", wind[1]);
            // An unparsable airspeed must blank density altitude, TAS and wind with dashes rather
            // than leave the earlier results in place.
            Enter(app, 3, "x");
            Assert.Equal(new[] { "\"Density Altitude\"  \"-----\"", "\"TAS\"  \"---\"", "\"Winds Aloft\"  \"--- ---\"" }, new[] { Row(app, 2), Row(app, 4), Row(app, 6) });
        }

        [Fact]
        public void WeightAndBalanceTotalsTheLoadAndKeepsTheAircraftsArmEntries()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            app.Do("start WeightAndBalanceDialog");
            // The defaults give an arm of moment over weight: 99009.1 / 2300 = 43.047, shown as
            // 43.05.
            Assert.Equal(new[] { "\"Total Weight\"  \"2300\"", "\"Moment\"  \"99009.1\"", "\"CoG Arm\"  \"43.05\"" }, new[] { Row(app, 7), Row(app, 8), Row(app, 9) });

            app.Do("click Edit Arm Entries");
            // Row 3's arm becomes 75.5. The entry in row 5 is then deleted, and a Cargo entry at
            // arm 140 is added in its place.
            app.Do("row ListView 3");
            Enter(app, 1, "75.5");
            app.Do("back");
            app.Do("row ListView 5");
            app.Do("click Delete Entry");
            app.Do("click Add Entry");
            Enter(app, 0, "Cargo");
            Enter(app, 1, "140");
            app.Do("back");
            app.Do("back");
            // Weights entered: 200 in rear seats and 50 in cargo.
            Enter(app, 3, "200");
            Enter(app, 5, "50");
            string[] rows = { "\"Empty Weight (39.1)\"  \"1491\"", "\"Front Seats (37.0)\"  \"360\"", "\"Fuel (47.9)\"  \"240\"", "\"Rear Seats (75.5)\"  \"200\"",
                              "\"Baggage Area 1 (95.0)\"  \"29\"", "\"Cargo (140.0)\"  \"50\"" };
            Assert.Equal(rows, Enumerable.Range(0, 6).Select(n => Row(app, n)));
            // Total 1491+360+240+200+29+50 = 2370. Moment 58298.1+13320+11496+15100+2755+7000 =
            // 107969.1. Arm 107969.1 / 2370 = 45.556, shown as 45.56.
            Assert.Equal(new[] { "\"Total Weight\"  \"2370\"", "\"Moment\"  \"107969.1\"", "\"CoG Arm\"  \"45.56\"" }, new[] { Row(app, 7), Row(app, 8), Row(app, 9) });
            app.Do("back");
            // The app is closed after leaving the dialog and waiting 1.5 s. The second HostApp on
            // the same device folder must list the same six rows, so the edits were stored there.
            app.Do("wait 1.5");
            app.Dispose();

            using var again = new HostApp(app.DeviceFolder);
            again.Do("start WeightAndBalanceDialog");
            Assert.Equal(rows, Enumerable.Range(0, 6).Select(n => Row(again, n)));

            // An arm of two decimals, shown to one, is kept when its entry is opened and left unchanged.
            again.Do("click Edit Arm Entries");
            again.Do("row ListView 3");
            Enter(again, 1, "75.55");
            again.Do("back");
            again.Do("row ListView 3");
            again.Do("back");
            again.Do("back");
            // The moment rises by 200 × 0.05 = 10, to 107979.1. This shows the arm kept 75.55 even
            // though the row shows 75.5 and was reopened and left unchanged.
            Assert.Equal("\"Moment\"  \"107979.1\"", Row(again, 8));
        }
    }
}
