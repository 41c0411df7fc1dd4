/*
 * Checks the Map Options (layers) screen: every switch visibly changes the drawn map and is kept
 * across a restart, the saved-track chooser lists recorded tracks and draws the chosen one, and
 * the screen's links open their screens. Png waits for the app's log to report a finished render
 * before it captures, so each capture reflects the switch just made, and Changed counts the pixels
 * that differ between two captures. WriteTrack creates binary track files in the device folder
 * before the app starts, and Switch toggles one row of the layers list and returns to the map.
 */
using System.Text.RegularExpressions;
using SkiaSharp;
using Xunit;

namespace EasyCockpit.Tests
{
    public class MapOptionsTests
    {
        /// <summary>
        /// The list row that shows this caption.
        /// </summary>
        public static int Row(string screen, string caption)
        {
            // Rows are counted in the screen dump, so the number returned is the one that "click
            // value_text N" and "click spinner N" expect.
            Match row = Regex.Match(screen, "row (\\d+): \"" + Regex.Escape(caption) + "\"");
            Assert.True(row.Success, "no row " + caption);
            return int.Parse(row.Groups[1].Value);
        }

        /// <summary>
        /// How many pixels differ between two drawings.
        /// </summary>
        public static int Changed(string png, string otherPng)
        {
            using var one = SKBitmap.Decode(png);
            using var other = SKBitmap.Decode(otherPng);
            SKColor[] a = one.Pixels, b = other.Pixels;
            // Both captures come from the same app screen size, so the two pixel arrays line up
            // index by index.
            return Enumerable.Range(0, a.Length).Count(i => a[i] != b[i]);
        }

        /// <summary>
        /// The map as the app draws it next (at its timer tick, seen in its log).
        /// </summary>
        public static string Png(HostApp app, string name)
        {
            string png = Path.Combine(app.DeviceFolder, name + ".png");
            // The app keeps writing the log while it runs, so it is opened with
            // FileShare.ReadWrite, and the seek to the end means only lines written after this
            // call are counted.
            using var log = new FileStream(Path.Combine(app.DeviceFolder, "log.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            log.Seek(0, SeekOrigin.End);
            var reader = new StreamReader(log);
            string read = "";
            // Text read in earlier passes is kept, so a "Finish rendering" line that arrives split
            // across two reads is still found.
            while (!read.Contains("Finish rendering"))
            {
                app.Do("wait 0.05");
                read += reader.ReadToEnd();
            }
            app.Do("png " + png);
            return png;
        }

        // A recorded track (data.md 2.3): the 84-byte header, then a 24-byte record a fix.
        private static void WriteTrack(string file, double lat1, double lon1, double lat2, double lon2)
        {
            // The header is 4 bytes for the leading 1, 68 zero bytes and three 4-byte ints (10,
            // 10, 0), which makes 84 bytes; each fix that follows is 4 + 4 + 16 = 24 bytes.
            using var writer = new BinaryWriter(File.Create(file));
            writer.Write(1);
            writer.Write(new byte[68]);
            writer.Write(new[] { 10, 10, 0 }.SelectMany(BitConverter.GetBytes).ToArray());
            // Ten fixes evenly spaced with i / 9, so the first lies exactly at (lat1, lon1) and
            // the tenth at (lat2, lon2).
            for (int i = 0; i < 10; i++)
            {
                // The latitude is written negated, so -33.70 is stored as 33.70.
                writer.Write((float)-(lat1 + (lat2 - lat1) * i / 9));
                writer.Write((float)(lon1 + (lon2 - lon1) * i / 9));
                writer.Write(new byte[16]);
            }
        }

        private static void Switch(HostApp app, string caption)
        {
            app.Do("click LayersButton");
            // The row is looked up again on every call, because rows are numbered by their
            // position in the list.
            app.Do("click value_text " + Row(app.Screen, caption));
            app.Do("back");
        }

        // A small screen (the same view of the map) keeps the many drawings quick.
        public static readonly string[] Small = { "--width", "540", "--height", "960", "--density", "1.3125" };

        [Fact]
        public void EachSwitchChangesTheMapAndIsKeptAfterARestart()
        {
            // The tracks are written into a fresh device folder before the first HostApp starts,
            // and the same folder is reused for the restart.
            string device = Directory.CreateTempSubdirectory("easycockpit-device").FullName;
            string tracks = Path.Combine(device, "data", "files", "FlightTracks");
            Directory.CreateDirectory(tracks);
            WriteTrack(Path.Combine(tracks, "2026-11-02--09-15.trk"), -33.70, 18.45, -33.78, 18.55);
            WriteTrack(Path.Combine(tracks, "2026-11-20--14-40.trk"), -34.45, 19.20, -34.50, 19.25);
            string options;
            string final;
            using (var app = new HostApp(device, Small))
            {
                app.Do("press Cancel SIM");
                app.Do("click SettingsButton");
                // Track recording is turned on in Settings before any fix, so the later GPS fixes
                // are recorded.
                app.Do("click value_text " + Row(app.Screen, "Record Track"));
                app.Do("back");
                // Flying east to Robben Island with the track being recorded (from the third fix on).
                foreach (string lon in new[] { "18.16", "18.21", "18.26", "18.31", "18.36" })
                {
                    app.Do("gps -33.84 " + lon + " 600 100 90");
                    app.Do("wait 1");
                }

                // Each switch in turn, every one with its features in view at 20 nm.
                string previous = Png(app, "start");
                foreach (string caption in new[] { "Current Track", "Range Rings", "HSI", "Track Line", "Display Frequencies", "Gliding Range", "Compass Rose",
                                                   "Roads", "Railways", "Rivers", "Urban", "Obstacles", "Terrain", "NDB", "VOR", "Reporting Points",
                                                   "Reporting Points (VFR)", "Airfields (licensed)", "Airfields (registered/other)", "Airfields (microlight)",
                                                   "Helipads", "Webcams", "Para/Hang", "CTR, ATZ", "FAR", "Other areas" })
                {
                    Switch(app, caption);
                    string png = Png(app, caption.Replace('/', '-'));
                    // More than 20 pixels must differ from the previous capture, so each switch is
                    // checked on its own and not in total.
                    Assert.True(Changed(previous, png) > 20, caption);
                    previous = png;
                }

                // The saved tracks, newest first, without the one being recorded; the chosen one is drawn.
                app.Do("click LayersButton");
                app.Do("click spinner " + Row(app.Screen, "Saved Track"));
                // The later of the two track files is listed first, after None, and the track
                // recorded during this run does not appear.
                Assert.Contains("  item 0: None\n  item 1: 2026-11-20--14-40\n  item 2: 2026-11-02--09-15\nListView", app.Screen);
                app.Do("item 2026-11-02--09-15");
                app.Do("back");
                // More than 100 pixels of the track colour appear once the chosen track is drawn.
                Assert.True(StartTests.Pixels(Png(app, "track"), 0xff, 0xb3, 0x00) > 100);
                app.Do("click LayersButton");
                app.Do("click spinner " + Row(app.Screen, "Saved Track"));
                app.Do("item None");
                app.Do("back");
                // Choosing None must restore exactly the capture taken after the last switch.
                Assert.Equal(0, Changed(previous, Png(app, "no-track")));

                // The TMA's edge and the firing range come into view at 40 nm.
                app.Do("click RangeUp");
                previous = Png(app, "40nm");
                foreach (string caption in new[] { "TMA", "FAD" })
                {
                    Switch(app, caption);
                    string png = Png(app, caption);
                    Assert.True(Changed(previous, png) > 20, caption);
                    previous = png;
                }
                // The last capture at 40 nm becomes the reference for the restarted app.
                final = previous;

                // The sample has no features for these; they are only kept.
                app.Do("click LayersButton");
                foreach (string caption in new[] { "Political", "FIR", "FAP", "CTA, UTA", "National Parks" })
                {
                    app.Do("click value_text " + Row(app.Screen, caption));
                }
                // The layers screen is kept with every switch set, to be compared after the
                // restart.
                options = app.Screen;
                app.Do("back");
            }

            using var again = new HostApp(device, Small);
            // A fix at the last position puts the restarted map where the first run's view was, so
            // a pixel-for-pixel match is possible.
            again.Do("gps -33.84 18.36 600 100 90");
            Assert.Equal(0, Changed(final, Png(again, "again")));
            // The reopened layers screen must match the saved dump exactly, so every switch and
            // the range were restored from preferences.
            Assert.Equal(options, again.Do("click LayersButton"));
        }

        [Fact]
        public void TheLinksOpenTheScreensTheyName()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            app.Do("click LayersButton");
            foreach (var (link, screen) in new[] { ("User Waypoints", "UserWaypointsDialog"), ("Waypoint Favorites", "WptFavorites"),
                                                   ("EasyWeather Downloads", "EasyWeatherDownloadDialog"), ("Events", "EventsDialog"),
                                                   ("Destinations", "DestinationsDialog") })
            {
                // Each link must open its screen, and back must return to ViewSettings before the
                // next link is clicked.
                Assert.StartsWith("Activity: " + screen + " ", app.Do("click " + link));
                Assert.StartsWith("Activity: ViewSettings ", app.Do("back"));
            }

            // Without reports the download screen is offered; with one the viewer opens.
            app.Do("click TAFs/METARs");
            Assert.Contains("Dialog: \"METARs and TAFs Unavailable\"", app.Screen);
            Assert.StartsWith("Activity: EasyWeatherDownloadDialog ", app.Do("press Yes"));
            app.Do("back");
            // Writing a reports file into the app's EasyWeather folder is enough for the
            // TAFs/METARs link to open the viewer instead of offering the download screen.
            File.WriteAllText(Path.Combine(app.DeviceFolder, "data", "files", "EasyWeather", "METARs.aspx"), "<!FACT!>METAR FACT 141800Z 16015KT CAVOK 22/12 Q1015\r\n<!END!>");
            Assert.StartsWith("Activity: TafsMetarsDialog ", app.Do("click TAFs/METARs"));
        }
    }
}
