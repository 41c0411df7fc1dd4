/*
 * Checks the moving map by capturing it as a PNG and counting pixels of exact colours in the whole
 * drawing or in small squares, together with its controls: range buttons and sheet, compass rose,
 * drag, pinch, GPS quality, the simulator, navigation slots, airspace rows and auto zoom.
 * NewDevice writes preferences into a fresh device folder before the app starts, and WritePlan
 * adds .efp plans there to load. Screen positions are derived from the view's height and
 * FullRangeFactor: a display range of R nm fills Height / (R × FullRangeFactor) pixels per
 * nautical mile, with the aircraft drawn at the horizontal centre, 80% of the way down.
 */
using System.Text;
using SkiaSharp;
using Xunit;
using static EasyCockpit.Tests.StartTests;

namespace EasyCockpit.Tests
{
    /// <summary>
    /// The moving map, its controls and panels, the simulator and the GPS (J3-J6, J8, J28).
    /// </summary>
    public class MovingMapTests
    {
        // The view's height in nautical miles is the display range times this (Settings).
        const double FullRangeFactor = 1.576470588235294;

        /// <summary>
        /// Colours are compared on red, green and blue, so the drawn shades must be exact.
        /// </summary>
        static readonly SKColor White = new SKColor(0xff, 0xff, 0xff), Black = new SKColor(0, 0, 0), Icon = new SKColor(0x40, 0x40, 0x40),
                                CTR = new SKColor(0x62, 0x62, 0xba);

        /// <summary>
        /// A device folder holding the app's preferences (XML entries of the shared_prefs file).
        /// </summary>
        static string NewDevice(string prefs = "")
        {
            // The prefs text is placed inside the <map> element; the empty default gives an app
            // with no stored settings.
            string device = Directory.CreateTempSubdirectory("easycockpit-device").FullName;
            Directory.CreateDirectory(Path.Combine(device, "data", "shared_prefs"));
            File.WriteAllText(Path.Combine(device, "data", "shared_prefs", "EasyCockpit.xml"), "<map>" + prefs + "</map>");
            return device;
        }

        /// <summary>
        /// A flight plan file as the app reads it (.efp, UTF-16): the waypoints, then a leg between each two.
        /// </summary>
        static void WritePlan(string device, string name, params (string id, double lon, double lat)[] points)
        {
            Directory.CreateDirectory(Path.Combine(device, "data", "files"));
            // Encoding.Unicode makes each char two bytes in UTF-16, which is why every string is
            // preceded by its length times two.
            using var writer = new BinaryWriter(File.Create(Path.Combine(device, "data", "files", name + ".efp")), Encoding.Unicode);
            writer.Write(15663106u);
            writer.Write(points.Length);
            foreach (var (id, lon, lat) in points)
            {
                // Each waypoint's id is written twice, as two length-prefixed strings.
                for (int i = 0; i < 2; i++)
                {
                    writer.Write(id.Length * 2);
                    writer.Write(id.ToCharArray());
                }
                writer.Write(lon);
                writer.Write(lat);
                writer.Write(0.0);
            }
            // A plan of n points has n − 1 legs, each written as four zero doubles and a zero
            // short.
            writer.Write(points.Length - 1);
            for (int i = 0; i < points.Length - 1; i++)
            {
                writer.Write(0.0);
                writer.Write(0.0);
                writer.Write(0.0);
                writer.Write(0.0);
                writer.Write((short)0);
            }
        }

        /// <summary>
        /// The caller owns and disposes the returned bitmap.
        /// </summary>
        static SKBitmap Drawing(HostApp app)
        {
            string png = Path.Combine(app.DeviceFolder, "map.png");
            app.Do("png " + png);
            return SKBitmap.Decode(png);
        }

        /// <summary>
        /// How many pixels match, within half-size of (x, y) or in the whole drawing.
        /// </summary>
        static int Count(SKBitmap bitmap, Func<SKColor, bool> match, int x = -1, int y = -1, int half = int.MaxValue / 2)
        {
            int count = 0;
            // With the defaults x = y = −1 and half = int.MaxValue / 2, the bounds clip to the
            // whole bitmap; the long casts keep y + half + 1 from overflowing. With half = 2 the
            // square is 5 × 5 around (x, y), clipped at the edges.
            for (int row = Math.Max(0, y - half); row < Math.Min(bitmap.Height, (long)y + half + 1); row++)
            {
                for (int col = Math.Max(0, x - half); col < Math.Min(bitmap.Width, (long)x + half + 1); col++)
                {
                    count += match(bitmap.GetPixel(col, row)) ? 1 : 0;
                }
            }
            return count;
        }

        static int Count(SKBitmap bitmap, SKColor colour, int x = -1, int y = -1, int half = int.MaxValue / 2)
        {
            // Alpha is ignored, so a translucent pixel with the right RGB still counts.
            return Count(bitmap, c => c.Red == colour.Red && c.Green == colour.Green && c.Blue == colour.Blue, x, y, half);
        }

        /// <summary>
        /// White pixels in the column straight above (x, y): the plan's line when it runs up the screen.
        /// </summary>
        static int WhiteAbove(SKBitmap bitmap, int x, int y)
        {
            int count = 0;
            // The strip is 5 columns by 200 rows, from 250 to 51 pixels above (x, y), so at most
            // 1000 pixels can count. There is no clipping, so y must be at least 250 and x must
            // lie 2 pixels inside both edges.
            for (int row = y - 250; row < y - 50; row++)
            {
                for (int col = x - 2; col <= x + 2; col++)
                {
                    count += bitmap.GetPixel(col, row) == White ? 1 : 0;
                }
            }
            return count;
        }

        [Fact]
        public void TheMapDrawsItsLayers()
        {
            using var app = new HostApp();
            app.Do("press Demo");
            app.Do("wait 2");
            // The plan stays on the map after Map Options, which has no switch for it.
            app.Do("click LayersButton");
            app.Do("back");
            app.Do("wait 1.2");
            using SKBitmap map = Drawing(app);
            // The aircraft is drawn at the horizontal centre, 80% of the way down the view.
            int x = map.Width / 2, y = (int)(map.Height * 0.8);

            Assert.True(WhiteAbove(map, x, y) > 500, "the plan's leg to CALT, straight ahead");
            Assert.True(Count(map, new SKColor(0x00, 0x85, 0xd2)) > 300, "rivers");
            Assert.True(Count(map, new SKColor(0xfe, 0xfc, 0x2b)) > 5000, "towns");
            Assert.True(Count(map, new SKColor(0x00, 0x4d, 0x99)) > 500, "the restricted area");
            Assert.True(Count(map, new SKColor(0x99, 0x00, 0xcc)) > 1000, "the VFR route");
            Assert.True(Count(map, new SKColor(0xff, 0x00, 0x00)) > 30, "obstacles");
            Assert.True(Count(map, Icon) > 2000, "airfield and navaid icons");
            Assert.True(Count(map, Black) > 20000, "roads, railways, labels and the compass rose");
            // Height / FullRangeFactor is one display range in pixels, so the compass rose's ring
            // is looked for half a range above the aircraft.
            Assert.True(Count(map, Black, x, y - (int)(map.Height / FullRangeFactor / 2), 2) > 5, "the compass rose's ring");
            // Absolute shading, medium contrast: the lowland part of the ramp.
            Assert.True(Count(map, c => c.Red >= 120 && c.Red <= 180 && c.Green >= 180 && c.Green <= 200 && c.Blue >= 94 && c.Blue <= 120) > 200000, "terrain");
        }

        [Fact]
        public void RangeRingsTrackLineGlideRingsAndRelativeShadingWhenSet()
        {
            string device = NewDevice("<boolean name=\"RangeRingsEnabled\" value=\"true\" /><boolean name=\"TrackLineEnabled\" value=\"true\" />" +
                                      "<boolean name=\"DisplayGlideRangeRings\" value=\"true\" /><int name=\"DEMDisplayType\" value=\"1\" />" +
                                      "<float name=\"DisplayRange\" value=\"6\" />");
            using var app = new HostApp(device, "--width", "1600", "--height", "1000", "--density", "2");
            app.Do("press Cancel SIM");
            // Half a mile south of FACT, 1000 m up, heading north.
            app.Do("gps -33.99473 18.60849 1000 50 0 5");
            app.Do("wait 1.5");
            using SKBitmap map = Drawing(app);
            int x = map.Width / 2, y = (int)(map.Height * 0.8);
            // With the view 1000 pixels high at 6 nm: 1000 / (6 × 1.5765) ≈ 105.7 pixels per nm,
            // so FACT, half a mile ahead, is about 53 pixels above the aircraft.
            double pixelsPerMile = map.Height / (6 * FullRangeFactor);

            Assert.True(Count(map, Icon, x, y, 2) > 20, "the aircraft");
            Assert.True(Count(map, new SKColor(180, 180, 180)) > 100, "the track line");
            Assert.True(Count(map, c => c.Red < 60 && c.Green < 70 && c.Blue > 100 && c.Blue < 160) > 300, "glide-range rings");
            // The range ring's label is looked for half a range to the right of the aircraft.
            Assert.True(Count(map, White, x + (int)(map.Height / FullRangeFactor / 2), y - 10, 30) > 100, "the range ring's label");
            Assert.True(Count(map, White, x, y - (int)(0.5 * pixelsPerMile), 100) > 200, "FACT's runways and their headings");
            // Terrain more than the clearance height below the aircraft; none of the absolute ramp.
            Assert.True(Count(map, new SKColor(137, 189, 124)) > 100000, "relative shading");
            // Relative shading must not draw a single pixel of the absolute ramp colour.
            Assert.Equal(0, Count(map, new SKColor(122, 184, 96)));
        }

        [Fact]
        public void RangeButtonsRangeSheetCompassRoseDragAndPinch()
        {
            using var app = new HostApp();
            app.Do("press Demo");
            app.Do("wait 2");
            app.Do("click RangeDown");
            // From the demo's 20 nm, one step down gives 10, and two steps up from there give 20
            // and then 40.
            Assert.Equal("10 nm", app.Text("LabelRange"));
            app.Do("click RangeUp");
            Assert.Equal("20 nm", app.Text("LabelRange"));
            app.Do("click RangeUp");
            Assert.Equal("40 nm", app.Text("LabelRange"));

            // "Flight Plan" shows the whole plan north up, centred on its middle.
            Assert.Contains("item 0: Flight Plan", app.Do("click RangeLabel"));
            app.Do("item 0");
            Assert.Contains("{NorthUpBackground}", app.Screen);
            Assert.DoesNotContain("\"Exit Pan\" (invisible)", app.Screen);
            double range = Number(app.Text("LabelRange"));
            // A range of about 29 nm fits the whole demo plan in view.
            Assert.InRange(range, 28.5, 29.5);
            using (SKBitmap map = Drawing(app))
            {
                // One degree of latitude is 60 nm, so pixels per degree is Height divided by the
                // view's height in degrees.
                double pixelsPerDegree = map.Height / (range * FullRangeFactor / 60);
                // The view is centred midway between the plan's extremes: CALT furthest north,
                // CPNT south, KOMM west, FASH east.
                double lat = (-33.8705 - 34.3533) / 2, lon = (18.323 + 18.8033) / 2;
                foreach (var (name, wpLon, wpLat) in new[] { ("CALT", 18.5215, -33.8705), ("CPNT", 18.49, -34.3533), ("KOMM", 18.323, -34.14), ("FASH", 18.8033, -33.975) })
                {
                    // Longitude degrees shrink by the cosine of the latitude on a north-up map.
                    int x = (int)(map.Width / 2 + (wpLon - lon) * Math.Cos(lat * Math.PI / 180) * pixelsPerDegree);
                    int y = (int)(map.Height / 2 - (wpLat - lat) * pixelsPerDegree);
                    Assert.True(Count(map, White, x, y, 2) > 15, name);
                }
            }

            // Back on the aircraft, north up: the leg to CALT (328°) does not run up the screen.
            Assert.Contains("\"Exit Pan\" (invisible)", app.Do("click ExitPanButton"));
            app.Do("wait 1.2");
            using (SKBitmap map = Drawing(app))
            {
                // North up, a leg on 328° runs up and to the left, so fewer than 100 white pixels
                // fall in the strip straight above the aircraft.
                Assert.True(WhiteAbove(map, map.Width / 2, map.Height / 2) < 100);
            }
            // Track up turns the map so that it does.
            Assert.Contains("{TrackUpBackground}", app.Do("click CompassRose"));
            app.Do("wait 1.2");
            int aircraftY;
            using (SKBitmap map = Drawing(app))
            {
                aircraftY = (int)(map.Height * 0.8);
                Assert.True(WhiteAbove(map, map.Width / 2, aircraftY) > 500);
            }

            // A drag moves the map with the finger; Exit Pan brings it back to the aircraft.
            app.Do($"drag 540 {aircraftY} 540 {aircraftY - 400}");
            Assert.DoesNotContain("\"Exit Pan\" (invisible)", app.Do("wait 1.2"));
            using (SKBitmap map = Drawing(app))
            {
                Assert.True(Count(map, Icon, 540, aircraftY - 400, 3) > 20);
                Assert.Equal(0, Count(map, Icon, 540, aircraftY, 3));
            }
            app.Do("click ExitPanButton");
            app.Do("wait 1.2");
            using (SKBitmap map = Drawing(app))
            {
                Assert.True(Count(map, Icon, 540, aircraftY, 3) > 20);
            }

            // Fingers moving apart zoom in.
            app.Do("pinch 540 800 200 400");
            app.Do("wait 1.2");
            // Pinching zooms in from the plan's 29 nm or so, to at least 5 nm less but no closer
            // than 10.
            Assert.InRange(Number(app.Text("LabelRange")), 10, range - 5);
        }

        [Fact]
        public void GpsFixesMoveTheAircraftAndTheLastPositionIsWhereTheNextStartBegins()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            // Map Options saves the settings, simulation off among them.
            app.Do("click LayersButton");
            app.Do("back");
            app.Do("wait 1.2");
            Assert.Equal("No GPS Data", app.Text("LabelGPSQuality"));
            using (SKBitmap map = Drawing(app))
            {
                // Without a fix the map is not at FASH, so no zone-ring pixels lie within 140
                // pixels of the aircraft's spot.
                Assert.Equal(0, Count(map, CTR, map.Width / 2, (int)(map.Height * 0.8), 140));
            }

            app.Do("gps -33.975 18.8033 100 60 90 50");
            app.Do("wait 1.2");
            // A last field of 50 is not taken as a fix, while 5 is.
            Assert.Equal("No GPS Fix", app.Text("LabelGPSQuality"));
            app.Do("gps -33.975 18.8033 100 60 90 5");
            app.Do("wait 1.2");
            Assert.Contains("#LabelGPSQuality \"No GPS Fix\" (invisible)", app.Screen);
            // 60 m/s is about 116.6 kt, which fits a fourth field of 60 showing as 115 to 118.
            Assert.InRange(Number(app.Text("ItemDataText3")), 115, 118);
            // The aircraft is at FASH, inside its zone's ring.
            using (SKBitmap map = Drawing(app))
            {
                Assert.True(Count(map, CTR, map.Width / 2, (int)(map.Height * 0.8), 140) > 100);
            }
            // With no further fixes for five seconds the label goes back to "No GPS Data".
            app.Do("wait 5");
            Assert.Equal("No GPS Data", app.Text("LabelGPSQuality"));
            app.Dispose();

            using var again = new HostApp(app.DeviceFolder);
            // Simulation off was saved through Map Options, so the restarted app does not ask for
            // a simulation mode.
            Assert.DoesNotContain("Simulation Mode", again.Screen);
            Assert.Contains("<float name=\"LastRecordedLon\" value=\"18.8033\" />", File.ReadAllText(Path.Combine(app.DeviceFolder, "data", "shared_prefs", "EasyCockpit.xml")));
            again.Do("wait 1.2");
            using (SKBitmap map = Drawing(again))
            {
                Assert.True(Count(map, CTR, map.Width / 2, (int)(map.Height * 0.8), 140) > 100);
            }
        }

        [Fact]
        public void UserFliesThePlanLoadedAndCancelSimStopsTheSimulator()
        {
            // The .efp file must be in the device folder before the app starts so that Load Flight
            // Plan lists it.
            string device = NewDevice();
            WritePlan(device, "Coast", ("FAYP", 18.4983, -33.9002), ("CLIF", 18.377, -33.938));
            using var app = new HostApp(device);
            Assert.Contains("Activity: FlightPlanDialog", app.Do("press User"));
            app.Do("click Load Flight Plan");
            app.Do("click Coast");
            app.Do("press Yes");
            Assert.Contains("row 2: \"CLIF\"", app.Screen);
            app.Do("back");
            app.Do("wait 2.2");
            Assert.Equal("CLIF", app.Text("ItemDataText1"));
            Assert.Equal("200 kts", app.Text("ItemDataText3"));
            double distance = Number(app.Text("ItemDataText2"));
            app.Do("wait 3");
            // At 200 kt, three seconds cover about 0.17 nm, so the distance to CLIF must drop by
            // between 0.05 and 0.35.
            Assert.InRange(Number(app.Text("ItemDataText2")), distance - 0.35, distance - 0.05);
            app.Dispose();

            using var again = new HostApp(device);
            // Cancelling the simulator on the next start leaves no fix and no speed.
            again.Do("press Cancel SIM");
            again.Do("wait 1.2");
            Assert.Equal("No GPS Data", again.Text("LabelGPSQuality"));
            Assert.Equal("0 kts", again.Text("ItemDataText3"));
        }

        [Fact]
        public void NavStatSlotsAndAirspaceRows()
        {
            // 800 dp wide: the two extra slots are shown.
            using (var app = new HostApp(null, "--width", "1600", "--height", "1200", "--density", "2"))
            {
                app.Do("press Demo");
                app.Do("wait 2.2");
                string[] labels = Enumerable.Range(1, 6).Select(n => app.Text("LblNavItem" + n)).ToArray();
                Assert.Equal(new[] { "WP", "DST WP", "GND SPD", "ETA WP", "F REM", "AGL" }, labels);
                Assert.Equal("CALT", app.Text("ItemDataText1"));
                string agl = app.Text("ItemDataText6");
                app.Do("wait 1.2");
                // AGL changes between two reads while the demo flies.
                Assert.NotEqual(agl, app.Text("ItemDataText6"));

                // Inside the CTR.
                Assert.Equal("Cape Town CTR", app.Text("Row1_Name"));
                Assert.Equal("GND--2500FT", app.Text("Row1_Alt"));
                Assert.Equal("118.1", app.Text("Row1_Freq"));
                Assert.Equal("0.0 nm", app.Text("Row1_Dist"));
                // Only one airspace row is shown, the zone the aircraft is inside.
                Assert.DoesNotContain("#Row2_Name", app.Screen);
            }

            // A phone shows four; heading for the restricted area, 1.5 nm from its edge.
            using (var app = new HostApp())
            {
                app.Do("press Cancel SIM");
                app.Do("gps -33.806 18.427 300 100 270 5");
                app.Do("wait 1.2");
                // At the phone's default size slot 5 is missing entirely from the dump.
                Assert.DoesNotContain("#ItemDataText5", app.Screen);
                Assert.Equal("Robben Island Restricted Area", app.Text("Row1_Name"));
                Assert.Equal("GND--2000FT", app.Text("Row1_Alt"));
                Assert.InRange(Number(app.Text("Row1_Dist")), 1.3, 1.7);
            }
        }

        [Fact]
        public void AutoZoomStepsTheRangeDownOnTheFinalLeg()
        {
            // 6.2 nm south of FASH, flying to it.
            var plan = new[] { ("+APPR", 18.8033, -34.07833), ("FASH", 18.8033, -33.975) };
            string device = NewDevice();
            WritePlan(device, "Final", plan);
            using (var app = new HostApp(device))
            {
                FlyPlan(app, "Final");
                Assert.Equal("10 nm", app.Text("LabelRange"));
                // The range is given up to 15 seconds to step down to 6 nm as the aircraft closes
                // on FASH.
                for (int i = 0; i < 15 && app.Text("LabelRange") != "6 nm"; i++)
                {
                    app.Do("wait 1");
                }
                Assert.Equal("6 nm", app.Text("LabelRange"));
            }

            device = NewDevice("<boolean name=\"AutoZoomOnApproach\" value=\"false\" />");
            WritePlan(device, "Final", plan);
            using (var app = new HostApp(device))
            {
                FlyPlan(app, "Final");
                // With AutoZoomOnApproach off, the range stays at its 20 nm default.
                Assert.Equal("20 nm", app.Text("LabelRange"));
            }
        }

        /// <summary>
        /// Callers must pass a plan whose leg the simulator flies to FASH, because the helper
        /// checks that FASH is the next waypoint.
        /// </summary>
        static void FlyPlan(HostApp app, string name)
        {
            app.Do("press User");
            app.Do("click Load Flight Plan");
            app.Do("click " + name);
            app.Do("press Yes");
            app.Do("back");
            app.Do("wait 1.2");
            Assert.Equal("FASH", app.Text("ItemDataText1"));
        }
    }
}
