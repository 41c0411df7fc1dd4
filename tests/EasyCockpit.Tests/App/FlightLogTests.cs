/*
 * Tests flight logging through HostApp from start to finish. A simulated flight produces a log
 * that is listed, emailed and deleted. GPS fixes become a .trk file that is drawn, exported to KML
 * and, after a restart, reloaded as the saved track. At start-up, old logs are removed and a track
 * without a log gets one. The helpers switch on track recording, add flight-plan waypoints, locate
 * the FlightTracks folder under the device folder, and read or write the binary .trk layout
 * directly, so the tests can inspect and seed files.
 */
using System.Globalization;
using Xunit;

namespace EasyCockpit.Tests
{
    public class FlightLogTests
    {
        /// <summary>
        /// Toggles Record Track and asserts it now shows [x], so this must only be called while
        /// recording is off.
        /// </summary>
        static void RecordTracks(HostApp app)
        {
            app.Do("click SettingsButton");
            Assert.Contains("[x]", app.Do("click value_text " + HostApp.Row(app.Screen, "\"Record Track\"")).Split('\n').First(l => l.Contains("\"Record Track\"")));
            app.Do("back");
        }

        static void AddWaypoint(HostApp app, string id)
        {
            app.Do("click Add Waypoint");
            app.Do("click " + id);
            app.Do("click select");
        }

        static string Tracks(HostApp app) => Path.Combine(app.DeviceFolder, "data", "files", "FlightTracks");

        /// <summary>
        /// The (lon, lat) of each fix in a .trk file.
        /// </summary>
        static List<(float lon, float lat)> TrackPoints(string file)
        {
            // Reads the fix count stored at offset 76 and skips the int after it, so fixes start
            // at byte 84. Each 24-byte fix holds the negated latitude and the longitude as floats,
            // followed by 16 bytes that are skipped.
            using var reader = new BinaryReader(File.OpenRead(file));
            reader.BaseStream.Seek(76, SeekOrigin.Begin);
            int count = reader.ReadInt32();
            reader.ReadInt32();
            var points = new List<(float, float)>();
            for (int i = 0; i < count; i++)
            {
                float lat = -reader.ReadSingle();
                points.Add((reader.ReadSingle(), lat));
                reader.ReadBytes(16);
            }
            return points;
        }

        [Fact]
        public void ASimulatedFlightIsLoggedAndItsLogIsShownMailedAndDeleted()
        {
            using var app = new HostApp();
            app.Do("press User");
            app.Do("back");
            RecordTracks(app);
            app.Do("click FlightPlanButton");
            AddWaypoint(app, "FACT");
            AddWaypoint(app, "CTV");
            app.Do("back");

            // In flight the log being written is not listed.
            app.Do("wait 6");
            // The simulator reports 200 kts six seconds in, yet the dialog must not list a (SIM)
            // log.
            Assert.Equal("200 kts", app.Text("ItemDataText3"));
            Assert.DoesNotContain("(SIM)", app.Do("start ManageFlightLogsDialog"));
            app.Do("back");

            // The simulator stops at CTV; the flight ends once the filtered ground speed is below taxi speed.
            for (int i = 0; i < 30 && app.Text("ItemDataText3") != "0 kts"; i++)
                app.Do("wait 1");
            app.Do("wait 12");

            app.Do("start ManageFlightLogsDialog");
            int row = HostApp.Row(app.Screen, "(SIM)");
            Assert.Contains("\"Tracks : 1\"", app.Screen.Split('\n').First(l => l.Contains("(SIM)")));
            app.Do("click detailsDisclosure " + row);
            Assert.Contains("\"Departure Airfield\"  \"FACT\"", app.Screen);
            Assert.Contains("\"Arrival Airfield\"  \"CTV\"", app.Screen);
            // Flight Time is the fourth quote-delimited field. It is parsed with the invariant
            // culture and must fall between 15 and 40 seconds.
            TimeSpan flightTime = TimeSpan.Parse(app.Screen.Split('\n').First(l => l.Contains("\"Flight Time\"")).Split('"')[3], CultureInfo.InvariantCulture);
            Assert.InRange(flightTime.TotalSeconds, 15, 40);
            app.Do("back");

            app.Do("click checkBox " + row);
            app.Do("click Email Selected Flight Logs");
            // The sent message must be message/rfc822 and must carry the .txt, .trk and .kml files
            // named after the single .efl log.
            string sent = app.Do("sent");
            string name = Directory.GetFiles(Tracks(app), "*.efl").Select(Path.GetFileNameWithoutExtension).Single();
            Assert.Contains("message/rfc822", sent);
            foreach (string extension in new[] { ".txt", ".trk", ".kml" })
                Assert.Contains("FlightTracks/" + name + extension, sent);
            Assert.Contains("Flight Log : " + name + " (SIM)", File.ReadAllText(Path.Combine(Tracks(app), name + ".txt")));

            app.Do("click checkBox " + row);
            app.Do("click Delete Selected Flight Logs");
            // Confirming with Yes must remove the entry from the list, and must remove every .efl
            // and .trk file.
            Assert.DoesNotContain("(SIM)", app.Do("press Yes"));
            Assert.Empty(Directory.GetFiles(Tracks(app), "*.efl").Concat(Directory.GetFiles(Tracks(app), "*.trk")));
        }

        [Fact]
        public void TheFlownTrackIsRecordedDrawnAndExportedAndAfterARestartDrawnAsTheSavedTrack()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            RecordTracks(app);

            // From FACT towards Ysterplaat at 100 m/s, then stopped.
            double[] from = { -33.98640, 18.60849 }, to = { -33.9002, 18.4983 };
            // Six fixes one second apart step evenly from FACT; at i = 6 the fix lands exactly on
            // the Ysterplaat point. Twelve fixes at speed 0 follow at that point.
            for (int i = 1; i <= 6; i++)
            {
                app.Do(string.Format(CultureInfo.InvariantCulture, "gps {0:F5} {1:F5} 300 100 315", from[0] + (to[0] - from[0]) * i / 6, from[1] + (to[1] - from[1]) * i / 6));
                app.Do("wait 1");
            }
            for (int i = 0; i < 12; i++)
            {
                app.Do(string.Format(CultureInfo.InvariantCulture, "gps {0} {1} 10 0 315", to[0], to[1]));
                app.Do("wait 1");
            }
            string trk = Directory.GetFiles(Tracks(app), "*.trk").Single();
            var points = TrackPoints(trk);
            // Any count from 5 to 17 of the 18 fixes sent is accepted, but the last recorded
            // longitude must match the stopping point to 3 decimals.
            Assert.InRange(points.Count, 5, 17);
            Assert.Equal(18.4983, points.Last().lon, 3);

            string png = Path.Combine(app.DeviceFolder, "map.png");
            app.Do("png " + png);
            // StartTests.Pixels is called with ffff00 for the live track here, and with ffb300 for
            // the saved track after the restart; both must exceed 300.
            Assert.True(StartTests.Pixels(png, 0xff, 0xff, 0x00) > 300, "the current track");
            app.Dispose();

            using var again = new HostApp(app.DeviceFolder);
            again.Do("click LayersButton");
            // After the restart, the track is chosen in the Saved Track spinner by its file name
            // without the extension.
            again.Do("click spinner " + HostApp.Row(again.Screen, "\"Saved Track\""));
            again.Do("item " + Path.GetFileNameWithoutExtension(trk));
            again.Do("back");
            again.Do("click RangeUp");
            again.Do("wait 2");
            again.Do("png " + png);
            Assert.True(StartTests.Pixels(png, 0xff, 0xb3, 0x00) > 300, "the saved track");

            again.Do("start ManageFlightLogsDialog");
            again.Do("click checkBox " + HostApp.Row(again.Screen, "Tracks : 1"));
            again.Do("click Email Selected Flight Logs");
            // The .kml sits beside the .trk once the log is emailed. Each coordinate line, minus
            // its last comma-separated field, must equal the matching track point with 12
            // decimals.
            string[] kml = File.ReadAllLines(Path.ChangeExtension(trk, ".kml"));
            string[] coordinates = kml.SkipWhile(l => !l.Contains("<coordinates>")).Skip(1).TakeWhile(l => !l.Contains("</coordinates>")).ToArray();
            Assert.Equal(points.Select(p => string.Format(CultureInfo.InvariantCulture, "{0:F12},{1:F12}", (double)p.lon, (double)p.lat)),
                         coordinates.Select(l => l.Substring(0, l.LastIndexOf(','))));
        }

        /// <summary>
        /// Writes the layout TrackPoints reads: an int 1, 68 zero bytes, the fix count at 72 and
        /// again at 76, a 0 at 80, then 24-byte fixes from 84. Each fix holds -lat and lon as
        /// floats, knots, 0, the OLE date, 1000 and 0.
        /// </summary>
        static void WriteTrack(string file, params (double lon, double lat, short knots, DateTime time)[] fixes)
        {
            using var writer = new BinaryWriter(File.Create(file));
            writer.Write(1);
            writer.Write(new byte[68]);
            writer.Write(fixes.Length);
            writer.Write(fixes.Length);
            writer.Write(0);
            foreach (var fix in fixes)
            {
                writer.Write((float)-fix.lat);
                writer.Write((float)fix.lon);
                writer.Write(fix.knots);
                writer.Write((short)0);
                writer.Write(fix.time.ToOADate());
                writer.Write((short)1000);
                writer.Write((short)0);
            }
        }

        [Fact]
        public void AtTheStartOldLogsGoAndTracksWithoutALogGetOneWithTheAirfieldsTheyStartAndEndAt()
        {
            // Seeds a device folder before any HostApp starts: a newer track with no log, and an
            // older track with a matching .efl.
            string device = Directory.CreateTempSubdirectory("easycockpit-device").FullName;
            string tracks = Path.Combine(device, "data", "files", "FlightTracks");
            Directory.CreateDirectory(tracks);
            // Ends taxiing at 35 kt at Stellenbosch: under 1.5 times the taxi speed of 30 kt.
            WriteTrack(Path.Combine(tracks, "2024-05-01--10-00.trk"), (18.6085, -33.9864, 0, new DateTime(2024, 5, 1, 10, 0, 0)), (18.8033, -33.975, 35, new DateTime(2024, 5, 1, 10, 30, 0)));
            WriteTrack(Path.Combine(tracks, "2022-06-01--09-00.trk"), (18.6085, -33.9864, 0, new DateTime(2022, 6, 1, 9, 0, 0)));
            // Written with BinaryWriter's length-prefixed strings and DateTime.ToBinary values.
            using (var writer = new BinaryWriter(File.Create(Path.Combine(tracks, "2022-06-01--09-00.efl"))))
            {
                writer.Write("2022-06-01--09-00");
                writer.Write(0);
                writer.Write(new DateTime(2022, 6, 1, 9, 0, 0).ToBinary());
                writer.Write("FACT");
                writer.Write(new DateTime(2022, 6, 1, 9, 0, 0).ToBinary());
                writer.Write("FACT");
                writer.Write(0);
                writer.Write(1);
                writer.Write("2022-06-01--09-00");
            }

            using var app = new HostApp(device);
            // Start-up must delete both older files and write an .efl for the newer track, leaving
            // exactly these two names.
            Assert.Equal(new[] { "2024-05-01--10-00.efl", "2024-05-01--10-00.trk" }, Directory.GetFiles(tracks).Select(Path.GetFileName).Order());
            app.Do("start ManageFlightLogsDialog");
            // The generated log is marked (SYS), and its time equals the 30 minutes between its
            // two fixes. The airfields are those at the first and last fixes.
            Assert.Contains("\"2024-05-01--10-00 (SYS)\"  \"00:30:00\"  \"Tracks : 1\"", app.Screen);
            app.Do("click detailsDisclosure");
            Assert.Contains("\"Departure Airfield\"  \"FACT\"", app.Screen);
            Assert.Contains("\"Arrival Airfield\"  \"FASH\"", app.Screen);
        }
    }
}
