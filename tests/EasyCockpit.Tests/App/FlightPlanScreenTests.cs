/*
 * Drives the running app through HostApp's text commands (clicks, typing, list rows, long presses,
 * drags, GPS fixes) and reads its screen dump back to check the flight plan screen, plan files,
 * KML/KMZ import, shared files, rubber-band route editing and the flight log. Row and Rows pick "
 * row N: " lines out of the dump. CoreLegRows computes the expected leg rows straight from the
 * core FlightPlan singleton, so the screen can be compared with the core's own arithmetic.
 * PlanOnTheGround is the usual start: simulation cancelled, flight plan screen open, waypoints
 * added through the finder. Each test owns and disposes its own HostApp.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using EasyCore;
using Xunit;
using Convert = EasyCore.Convert;

namespace EasyCockpit.Tests
{
    public class FlightPlanScreenTests
    {
        /// <summary>
        /// One placemark whose LineString holds three coordinate triples, in KML's longitude,
        /// latitude, altitude order, so an import should yield the three waypoints +WP1 to +WP3.
        /// </summary>
        private const string Kml =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document><Placemark><name>Route</name><LineString>\n" +
            "  <coordinates>18.6017,-33.9715,46 18.4167,-33.9333,300 18.3667,-34.3500,300</coordinates>\n" +
            "</LineString></Placemark></Document></kml>\n";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty temporary
        /// folder for the files it hands to the app with "open".
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("easycockpit-shared").FullName;

        /// <summary>
        /// The text of row N of the first list on the screen, as the host shows it.
        /// </summary>
        private static string Row(HostApp app, int n)
        {
            // The trailing ": " keeps "row 1" from also matching "row 10" and later rows; a row
            // that is missing gives null.
            string prefix = "  row " + n + ": ";
            return app.Screen.Split('\n').FirstOrDefault(l => l.StartsWith(prefix))?.Substring(prefix.Length);
        }

        private static string[] Rows(HostApp app, int first, int last)
        {
            // Both ends are included: Rows(app, 2, 4) takes Range(2, 3), which is rows 2, 3 and 4.
            return Enumerable.Range(first, last - first + 1).Select(n => Row(app, n)).ToArray();
        }

        /// <summary>
        /// The steps must run in this order: the finder opens, the search text filters its list,
        /// and the first hit (row 0) is taken, so the id must be the top search result.
        /// </summary>
        private static void Add(HostApp app, string id)
        {
            app.Do("click Add Waypoint");
            app.Do("type search " + id);
            app.Do("row waypointList 0");
            app.Do("click select");
        }

        /// <summary>
        /// The app on the ground without the simulator, its flight plan screen open on a plan made
        /// through the finder.
        /// </summary>
        internal static HostApp PlanOnTheGround(params string[] ids)
        {
            var app = new HostApp();
            // Dismisses the start prompt without the simulator, so no simulated flight moves the
            // plan's state during a test.
            app.Do("press Cancel SIM");
            app.Do("click FlightPlanButton");
            foreach (string id in ids)
            {
                Add(app, id);
            }
            return app;
        }

        /// <summary>
        /// The leg rows and the totals row of a plan at 95 kt, from the core's leg computation.
        /// </summary>
        private static string[] CoreLegRows(params string[] ids)
        {
            // Called before the map lookups below are made through Controller.Instance().Map.
            TestMap.Instance();
            FlightPlan plan = FlightPlan.Instance();
            // FlightPlan.Instance() is a shared singleton, so without Clear the ids would be
            // appended to whatever plan an earlier call left behind.
            plan.Clear();
            foreach (string id in ids)
            {
                plan.AddWayPoint(new FlightPlanWayPoint(Controller.Instance().Map.FindFeature(id)));
            }
            var rows = new List<string>();
            double range = 0;
            uint ete = 0;
            // Legs join consecutive waypoints, so three ids give legs 0 and 1; with fewer than two
            // waypoints only the totals row is produced.
            for (int i = 0; i + 1 < plan.NoofWayPoints; i++)
            {
                // The speed has to be set on the leg before GetCalculateLegInfo, because ground
                // speed and ETE are derived from it.
                plan.GetLegInfo(i).Speed = Convert.KnotsToMetersPerSecond(95);
                CalculateLegInfo leg = plan.GetCalculateLegInfo(i);
                // Each leg row is labelled with its destination, waypoint i + 1, followed by range
                // in nm to one decimal, ground speed in whole knots, magnetic course padded to
                // three digits with a degree sign, and ETE as hours:minutes. The quoted fields are
                // separated by two spaces, as in the screen dump.
                rows.Add(string.Format("\"{0}\"  \"{1:F1}\"  \"{2:F0}\"  \"{3:D3}°\"  \"{4}\"", plan.WayPointForIndex(i + 1).Label, Convert.MetersToNauticalMiles(leg.Range),
                                       Convert.MetersPerSecondToKnots(leg.GroundSpeed), leg.MagneticCourse, Utils.FormatTimeInterval(leg.ETE, Utils.TimeResolution.HoursMinutes, true)));
                range += leg.Range;
                ete += leg.ETE;
            }
            // The totals row sums the legs' metres and seconds first and converts once at the end,
            // the same way the screen's totals are expected to.
            rows.Add(string.Format("\"Totals\"  \"{0:F1}\"  \"{1}\"", Convert.MetersToNauticalMiles(range), Utils.FormatTimeInterval(ete, Utils.TimeResolution.HoursMinutes, true)));
            return rows.ToArray();
        }

        [Fact]
        public void TheFlightPlanScreenBuildsAndEditsThePlan()
        {
            using var app = PlanOnTheGround("FACT", "CLIF", "FASH");
            // Row 1 holds the departure point alone, because it has no leg leading to it.
            Assert.Equal("\"FACT\"", Row(app, 1));
            // Three waypoints give two legs plus totals, so CoreLegRows returns exactly the three
            // rows 2 to 4.
            Assert.Equal(CoreLegRows("FACT", "CLIF", "FASH"), Rows(app, 2, 4));

            // A point abeam Ysterplaat on the first leg, then the CTR's boundary on the leg after it.
            app.Do("click Add Abeam Waypoint");
            // The leg is picked by its "from - to" caption.
            app.Do("click FACT - CLIF");
            app.Do("type search FAYP");
            app.Do("row waypointList 0");
            app.Do("click select");
            // The abeam point goes in as the new row 2, its label prefixed with "+".
            Assert.StartsWith("\"+FAYP\"", Row(app, 2));
            app.Do("click Add Airspace Intersection");
            app.Do("click +FAYP - CLIF");
            // At this moment the first list on the screen is the choice of intersections, so Row
            // reads that list and not the plan.
            Assert.StartsWith("\"FACT CTR\"", Row(app, 1));
            app.Do("row ListView 1");
            // Only the first column, the label, is compared, since the inserted points change
            // every leg figure.
            Assert.Equal(new[] { "\"FACT\"", "\"+FAYP\"", "\"FACT CTR\"", "\"CLIF\"" }, Rows(app, 1, 4).Select(r => r.Split("  ")[0]));

            // The long-press index matches the shown row number. Starting from FACT, +FAYP, FACT
            // CTR, CLIF, FASH: moving row 2 down gives FACT, FACT CTR, +FAYP, CLIF, FASH; deleting
            // rows 3 and then 2 leaves FACT, CLIF, FASH; moving row 3 up gives FACT, FASH, CLIF.
            app.Do("longrow ListView 2");
            app.Do("item Move Down");
            Assert.StartsWith("\"+FAYP\"", Row(app, 3));
            app.Do("longrow ListView 3");
            app.Do("item Delete");
            app.Do("longrow ListView 2");
            app.Do("item Delete");
            app.Do("longrow ListView 3");
            app.Do("item Move Up");
            Assert.Equal(CoreLegRows("FACT", "FASH", "CLIF"), Rows(app, 2, 4));
            app.Do("click Invert Flight Plan");
            Assert.Equal(CoreLegRows("CLIF", "FASH", "FACT"), Rows(app, 2, 4));

            // Centre: back on the map, panned and zoomed to the plan's extent.
            double lat = 0, lon = 0, range = 0;
            // The last CoreLegRows call left the core singleton holding CLIF, FASH and FACT, the
            // same points as the app's plan, so its extremes give the range the centred map should
            // show, to within 0.06.
            FlightPlan.Instance().GetFlightPlanExtremes(ref lat, ref lon, ref range);
            app.Do("click Centre Flight Plan");
            Assert.Contains("Activity: Main", app.Screen);
            Assert.Equal(range, StartTests.Number(app.Text("LabelRange")), 0.06);
            // The Exit Pan button carries no "(invisible)" mark here, which shows the map was
            // panned away from the aircraft.
            Assert.Contains("#ExitPanButton \"Exit Pan\"\n", app.Screen);

            app.Do("click FlightPlanButton");
            app.Do("click Clear Flight Plan");
            // Once the plan is cleared, the totals row moves up to row 1 with zero distance and
            // time.
            Assert.Equal("\"Totals\"  \"0.0\"  \"00:00\"", Row(app, 1));
        }

        [Fact]
        public void EditsThatCannotApplySayWhyAndACruiseSpeedChangeAsksFirst()
        {
            using var app = PlanOnTheGround();
            app.Do("click Add Abeam Waypoint");
            // With no legs there is nothing to be abeam of, so the screen refuses before the
            // finder opens.
            Assert.Contains("Need a flightplan with at least 2 waypoints", app.Screen);
            app.Do("press OK");
            Add(app, "FACT");
            // FACT to CTV gives a single leg.
            Add(app, "CTV");
            app.Do("click Add Airspace Intersection");
            Assert.Contains("No airspace intersections detected", app.Screen);
            app.Do("press OK");
            // With one leg the finder comes straight up; Kommetjie lies beyond the leg's start.
            app.Do("click Add Abeam Waypoint");
            app.Do("type search KOMM");
            app.Do("row waypointList 0");
            app.Do("click select");
            Assert.Contains("Selected point is not abeam the selected flight leg.", app.Screen);
            app.Do("press OK");
            // The refused point left the plan alone: FACT in row 1, its one leg in row 2, totals
            // in row 3.
            Assert.Equal("\"Totals\"", Row(app, 3).Split("  ")[0]);

            app.Do("back");
            app.Do("click SettingsButton");
            // Setting a cruise speed of 120 leaves the existing legs at 95, which is why the
            // dialog appears on the next visit to the plan.
            app.Do("click Cruise Speed");
            app.Do("type 120");
            app.Do("press Ok");
            app.Do("back");
            app.Do("click FlightPlanButton");
            Assert.Contains("Dialog: \"Cruise Speed Difference\"", app.Screen);
            app.Do("press No");
            // "No" keeps the legs' own speed.
            Assert.Contains("\"95\"", Row(app, 2));
            app.Do("back");
            // The difference is still there, so reopening the screen asks again, and "Yes" applies
            // 120 to the leg.
            app.Do("click FlightPlanButton");
            app.Do("press Yes");
            Assert.Contains("\"120\"", Row(app, 2));
            app.Do("back");
            app.Do("click FlightPlanButton");
            // Once the legs agree with the cruise speed, no question is asked.
            Assert.DoesNotContain("Dialog:", app.Screen);
        }

        [Fact]
        public void PlansAreSavedLoadedDeletedAndMailed()
        {
            using var app = new HostApp();
            string files = Path.Combine(app.DeviceFolder, "data", "files");
            app.Do("press Demo");
            app.Do("click FlightPlanButton");
            // One waypoint is deleted so that the saved plan differs from the demo plan; this
            // snapshot is what Coastal is expected to bring back.
            app.Do("longrow ListView 2");
            app.Do("item Delete");
            string[] plan = Rows(app, 1, 8);

            // Names of three characters or fewer are refused.
            app.Do("click Save Flight Plan");
            // An empty name and "Abc" are both rejected without any message, and nothing is
            // written.
            app.Do("type ");
            app.Do("press Ok");
            app.Do("click Save Flight Plan");
            app.Do("type Abc");
            app.Do("press Ok");
            Assert.DoesNotContain("Dialog:", app.Screen);
            Assert.Empty(Directory.GetFiles(files, "*.efp"));

            foreach (string name in new[] { "Coastal", "Spare", "Other" })
            {
                app.Do("click Save Flight Plan");
                app.Do("type " + name);
                app.Do("press Ok");
            }
            // Spare is overwritten with the inverted plan after the overwrite question is answered
            // Yes, so its bytes must no longer match Coastal's.
            app.Do("click Invert Flight Plan");
            app.Do("click Save Flight Plan As");
            app.Do("click Spare");
            app.Do("press Yes");
            Assert.NotEqual(File.ReadAllBytes(Path.Combine(files, "Coastal.efp")), File.ReadAllBytes(Path.Combine(files, "Spare.efp")));

            app.Do("click Clear Flight Plan");
            app.Do("click Load Flight Plan");
            app.Do("click Coastal");
            // Loading the file after Clear must give back every row of the snapshot, totals
            // included.
            Assert.Equal(plan, Rows(app, 1, 8));
            // The demo entry replaces the plan, it does not add to it.
            app.Do("click Load Flight Plan");
            app.Do("click Demo FlightPlan");
            // The demo plan fills rows 1 to 8 with its own waypoints and puts totals at row 9,
            // with nothing left over from Coastal.
            Assert.StartsWith("\"FASH\"", Row(app, 8));
            Assert.StartsWith("\"Totals\"", Row(app, 9));

            app.Do("click Delete Flight Plans");
            // The two checked entries are deleted together by one Delete, which leaves Coastal as
            // the only .efp.
            app.Do("click value_text 3");
            app.Do("click value_text 4");
            app.Do("click Delete");
            Assert.Equal(new[] { "Coastal.efp" }, Directory.GetFiles(files, "*.efp").Select(Path.GetFileName));

            app.Do("click Email Flight Plans");
            app.Do("click value_text 3");
            app.Do("click Send");
            // "sent" returns the last intent the app sent, which is expected to carry the checked
            // file as a stream through the app's file provider.
            string sent = app.Do("sent");
            Assert.Contains("act=android.intent.action.SEND_MULTIPLE typ=message/rfc822", sent);
            Assert.Contains("android.intent.extra.STREAM=content://com.ZenlaLin.EasyCockpit.fileprovider/files/Coastal.efp\n", sent);
        }

        [Fact]
        public void KmlAndKmzLineStringsOpenedWithTheAppBecomePlans()
        {
            File.WriteAllText(Path.Combine(_folder, "Route.kml"), Kml);
            // The using blocks close the writer and the archive before the app opens the .kmz;
            // without them its central directory would not yet be written.
            using (ZipArchive archive = ZipFile.Open(Path.Combine(_folder, "Coast.kmz"), ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("doc.kml").Open()))
            {
                writer.Write(Kml);
            }
            // This file has only a Point placemark and no LineString, so the import has no path to
            // turn into a plan.
            File.WriteAllText(Path.Combine(_folder, "Points.kml"), "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Placemark><Point><coordinates>18.6,-33.9</coordinates></Point></Placemark></kml>");

            using var app = new HostApp();
            string files = Path.Combine(app.DeviceFolder, "data", "files");
            app.Do("press Cancel SIM");
            app.Do("open " + Path.Combine(_folder, "Route.kml"));
            // Opening a file with the app copies it into the app first, and the import list then
            // offers it.
            Assert.Contains("File Route.kml has been copied.", app.Screen);
            app.Do("press OK");
            app.Do("click Import from Kml/Kmz File");
            app.Do("click Route.kml");
            Assert.Contains("A flight plan of 3 waypoints has been imported from Route.kml.", app.Screen);
            // Declining the follow-up question keeps the imported plan unsaved.
            app.Do("press No");
            Assert.Equal(new[] { "\"+WP1\"", "\"+WP2\"", "\"+WP3\"", "\"Totals\"" }, Rows(app, 1, 4).Select(r => r.Split("  ")[0]));
            // After the import, no copy of Route.kml is expected in the app's files folder.
            Assert.False(File.Exists(Path.Combine(files, "Route.kml")));

            app.Do("back");
            app.Do("open " + Path.Combine(_folder, "Coast.kmz"));
            app.Do("press OK");
            app.Do("click Clear Flight Plan");
            app.Do("click Import from Kml/Kmz File");
            app.Do("click Coast.kmz");
            // "Yes" and then Ok save the imported plan, named after the source file, as Coast.efp.
            app.Do("press Yes");
            app.Do("press Ok");
            // The plan was cleared beforehand, so the three imported points fill rows 1 to 3 on
            // their own.
            Assert.StartsWith("\"+WP3\"", Row(app, 3));
            Assert.True(File.Exists(Path.Combine(files, "Coast.efp")));

            app.Do("back");
            app.Do("open " + Path.Combine(_folder, "Points.kml"));
            app.Do("press OK");
            app.Do("click Import from Kml/Kmz File");
            app.Do("click Points.kml");
            Assert.Contains("Dialog: \"Kml/Kmz Import Info\"\n  No line string (path) found in Points.kml.\n", app.Screen);
        }

        [Fact]
        public void SharedPlansAndUserPointsAreTakenIn()
        {
            using var app = new HostApp();
            app.Do("press Demo");
            app.Do("click FlightPlanButton");
            string[] plan = Rows(app, 1, 9);
            app.Do("click Save Flight Plan");
            app.Do("type Shared");
            app.Do("press Ok");
            // The saved file is moved out of the app, so the only way it can come back is through
            // "open".
            File.Move(Path.Combine(app.DeviceFolder, "data", "files", "Shared.efp"), Path.Combine(_folder, "Shared.efp"));
            app.Do("click Clear Flight Plan");
            app.Do("back");

            app.Do("open " + Path.Combine(_folder, "Shared.efp"));
            Assert.Contains("Flightplan Shared.efp has been copied.", app.Screen);
            app.Do("press OK");
            app.Do("click FlightPlanButton");
            app.Do("click Load Flight Plan");
            app.Do("click Shared");
            Assert.Equal(plan, Rows(app, 1, 9));
            app.Do("back");

            // Two well-formed point lines and one line of noise, so the import should count two
            // points added and one line discarded.
            File.WriteAllLines(Path.Combine(_folder, "user_points.dat"), new[] {
                "Name='Home Strip' Designation='HS1' CountryCode='ZA' Type=0 Lat=33.9500000 long=18.7000000 Freq='123.45' Elevation='250' InfoFile='' PictureFile=''",
                "Name='Farm' Designation='FRM' CountryCode='ZA' Type=0 Lat=33.8000000 long=18.9000000 Freq='' Elevation='400' InfoFile='' PictureFile=''",
                "no waypoint here" });
            app.Do("open " + Path.Combine(_folder, "user_points.dat"));
            Assert.Contains("2 points added to User Waypoints. Lines discarded as invalid : 1", app.Screen);
            app.Do("press OK");
            app.Do("back");
            app.Do("click MoveToButton");
            app.Do("type search HS1");
            // The new point is found by its designation in the Move To finder.
            Assert.Contains("\"HS1\"  \"Home Strip\"  [>]", app.Screen);
        }

        [Fact]
        public void DraggingTheRouteMovesOrInsertsWaypointsUntilUndone()
        {
            // On the ground at FACT, north up at 20 nm: FACT is drawn at (539, 1357) and Caltex
            // Refinery at (306, 983); Ysterplaat lies left of the leg, the Cape Town NDB to the right of CALT.
            using var app = PlanOnTheGround("FACT", "CALT");
            app.Do("back");
            app.Do("wait 1.2");
            // (422, 1170) is the midpoint of FACT at (539, 1357) and CALT at (306, 983), so the
            // long press grabs the leg itself and not either end.
            app.Do("longpress 422 1170");
            // Dragging the leg to the left, where Ysterplaat is drawn, offers the nearby features
            // and a new user point as the point to insert.
            app.Do("drag 422 1170 244 1077");
            app.Do("wait 1.2");
            app.Do("click AcceptRubberBandEditButton");
            Assert.Contains("\"FAYP - Ysterplaat\"", app.Screen);
            Assert.Contains("\"USR1\"  \"RubberBanding User Point\"", app.Screen);
            // Choosing FAYP inserts it between FACT and CALT.
            app.Do("click FAYP - Ysterplaat");

            // Long-pressing CALT's drawn position picks that waypoint up, so the drag moves it
            // rather than inserting a new one.
            app.Do("longpress 306 983");
            app.Do("drag 306 983 444 1003");
            app.Do("wait 1.2");
            app.Do("click AcceptRubberBandEditButton");
            Assert.Contains("\"CB\"  \"NDB 375\"", app.Screen);
            // USR1 is chosen instead of the offered NDB, so it replaces CALT at the end of the
            // plan.
            app.Do("click USR1");
            app.Do("click FlightPlanButton");
            Assert.Equal(new[] { "\"FACT\"", "\"FAYP\"", "\"USR1\"", "\"Totals\"" }, Rows(app, 1, 4).Select(r => r.Split("  ")[0]));
            string[] plan = Rows(app, 1, 4);
            app.Do("back");
            app.Do("wait 1.2");
            string png = Path.Combine(app.DeviceFolder, "map.png");
            app.Do("png " + png);
            // The fuchsia count before any drag is the baseline that both the elastic line and
            // Undo are measured against.
            int fuchsia = StartTests.Pixels(png, 0xff, 0x00, 0xff);

            // The elastic line shows while FACT is dragged, and Undo leaves the plan as it was.
            app.Do("longpress 539 1357");
            app.Do("drag 539 1357 700 1200");
            app.Do("wait 1.2");
            app.Do("png " + png);
            // The elastic line must add more than 500 fuchsia pixels above the baseline.
            Assert.True(StartTests.Pixels(png, 0xff, 0x00, 0xff) > fuchsia + 500, "the elastic line");
            app.Do("click UndoRubberBandEditButton");
            app.Do("wait 1.2");
            Assert.Contains("#AcceptRubberBandEditButton \"Accept\" (invisible)", app.Screen);
            app.Do("png " + png);
            // Undo removes every elastic pixel, leaving exactly the baseline count.
            Assert.Equal(fuchsia, StartTests.Pixels(png, 0xff, 0x00, 0xff));
            app.Do("click FlightPlanButton");
            Assert.Equal(plan, Rows(app, 1, 4));
        }

        [Fact]
        public void TheFlightLogFollowsTheDemoFlight()
        {
            using var app = new HostApp();
            app.Do("press Demo");
            // Three seconds of the demo flight give the log figures that have moved on from their
            // start values.
            app.Do("wait 3");
            app.Do("click FlightLogButton");
            Assert.Matches("^\"FACT\"  \"\\d\\d:\\d\\d\"  \"118.1\"$", Row(app, 1));
            // The distance to CALT may be anywhere from 7.0 to 8.9, and the ETE either 2 or 3
            // minutes, depending on how far the demo has flown.
            Assert.Matches("^\"CALT\"  \"[78]\\.\\d\"  \"200\"  \"355°\"  \"00:0[23]\"  \"\\d\\d:\\d\\d\"$", Row(app, 2));
            Assert.Matches("^\"FASH\"  \"6.6\"  \"200\"  \"061°\"  \"00:02\"  \"\\d\\d:\\d\\d\"  \"124.45\"$", Row(app, 8));
            double toFly = Rows(app, 2, 8).Sum(r => StartTests.Number(r.Split("  ")[1]));
            // Seven one-decimal distances can each be rounded by up to 0.05, so their sum may
            // differ from the rounded total by as much as 0.35, inside the 0.4 allowed.
            Assert.Equal(toFly, StartTests.Number(Row(app, 9).Split("  ")[1]), 0.4);
            Assert.Equal("\"Cape Town CTR\"  \"GND--2500FT\"  \"118.1\"  \"Inside\"", Row(app, 11));
            Assert.Matches("^\"VFR\"  <\\d+\\.\\dnm [NESW]+ [^>]+>$", Row(app, 15));

            // A long press on a waypoint row opens its details screen.
            app.Do("longrow ListView 3");
            Assert.Contains("Activity: WaypointDetails \"Clifton\"", app.Screen);
        }

        [Fact]
        public void PassedWaypointsShowTheirPassingTime()
        {
            using var app = PlanOnTheGround("FACT", "CALT", "CLIF");
            app.Do("back");
            // Two fixes on the way from FACT to CLIF, the second of them past CALT.
            app.Do("gps -33.95 18.58 300 100 330 5");
            app.Do("wait 1.5");
            app.Do("gps -33.86 18.515 300 100 330 5");
            // The update that passes a waypoint still measures to it; the next one measures on.
            app.Do("wait 2.5");
            app.Do("click FlightLogButton");
            DateTime now = DateTime.UtcNow;
            // A passed waypoint shows "---" in all four leg columns and its passing time in the
            // last one.
            Match passed = Regex.Match(Row(app, 2), "^\"CALT\"  \"---\"  \"---\"  \"---\"  \"---\"  \"(\\d\\d:\\d\\d)\"$");
            Assert.True(passed.Success, Row(app, 2));
            // Either the current minute or the one before is accepted, in case the minute turned
            // over between passing and reading.
            Assert.Contains(passed.Groups[1].Value, new[] { now.AddMinutes(-1).ToString("HH:mm"), now.ToString("HH:mm") });
            Assert.StartsWith("\"CLIF\"  \"8.3\"  \"194\"  \"267°\"", Row(app, 3));
            // Only the leg to CLIF is left, so the totals equal its 8.3 nm.
            Assert.Equal("\"Totals\"  \"8.3\"", string.Join("  ", Row(app, 4).Split("  ").Take(2)));
        }
    }
}
