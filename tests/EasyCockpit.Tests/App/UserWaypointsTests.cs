/*
 * Covers the user-waypoint screens through HostApp commands: adding a waypoint, setting its
 * position three ways, saving it to user_points.dat, mailing it, drawing it, deleting it, and
 * making WPT1 from a double tap on the map. The helpers read that file straight from the device
 * folder and pull numeric fields out of its single line. A second test seeds a file with one
 * unreadable line. The last test checks the messages the editors give for refused input.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace EasyCockpit.Tests
{
    public class UserWaypointsTests
    {
        // A row's value typed into the dialog that the row opens.
        private static string Enter(HostApp app, string caption, string text)
        {
            // Clicking the row opens its text dialog; the screen returned after Ok lets a caller
            // assert on any error dialog the entry raised.
            app.Do("click " + caption);
            app.Do("type " + text);
            return app.Do("press Ok");
        }

        private static string File(HostApp app)
        {
            string file = Path.Combine(app.DeviceFolder, "data", "files", "user_points.dat");
            // Null when the file is absent, which is how the tests see that deleting the last
            // waypoint removes the whole file.
            return System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file) : null;
        }

        private static double Field(string line, string name)
        {
            // Takes the non-space text after "name="; the file's Lat has no sign, so callers
            // negate it for a southern point.
            return double.Parse(Regex.Match(line, name + "=(\\S+)").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void UserWaypointsAreAddedMailedDrawnAndDeleted()
        {
            using var app = new HostApp(null, MapOptionsTests.Small);
            app.Do("press Cancel SIM");
            // The fix is at -33.8431, 18.3617, 600 m, 100 m/s, track 90; these numbers come back
            // below in the distance, bearing and ETA checks.
            app.Do("gps -33.8431 18.3617 600 100 90");
            app.Do("wait 1");
            app.Do("click LayersButton");
            app.Do("click User Waypoints");
            Assert.StartsWith("Activity: UserWaypointDetailsView \"New Waypoint\"", app.Do("click Add Waypoint"));
            Enter(app, "ID", "TYG");
            Enter(app, "Name", "Tygerberg");
            Enter(app, "Frequency", "123.45");

            // The position three ways: the current one, typed, and the latitude in the coordinate editor.
            app.Do("click Use Current Position");
            // -33.8431 gives 0.8431 × 60 = 50.586', and 0.586 × 60 = 35.2", so the latitude shows
            // S 33° 50' 35".
            Assert.Contains("\"Latitude\"  \"S 33° 50' 35\"\"", app.Screen);
            Assert.Contains("\"Longitude\"  \"E 018° 21' 42\"\"", app.Screen);
            // The typed pair replaces the current position, so 18.5 shows as E 018° 30' 00".
            Enter(app, "Lat, Lon", "-33.9, 18.5");
            Assert.Contains("\"Longitude\"  \"E 018° 30' 00\"\"", app.Screen);
            Assert.StartsWith("Activity: LatLonEditorView \"Edit Latitude\"", app.Do("click Latitude"));
            Assert.Contains("\"Degrees\"  \"33\"", app.Screen);
            // Degrees stay 33, and with 52' and 24" the latitude becomes 33 + 52/60 + 24/3600 =
            // 33.8733333, the Lat later found in the file.
            Enter(app, "Minutes", "52");
            Enter(app, "Seconds", "24");
            Assert.Contains("\"Latitude\"  \"S 33° 52' 24\"\"", app.Do("back"));

            // Back saves it.
            Assert.Contains("row 4: \"TYG - Tygerberg\"", app.Do("back"));
            // The exact stored line: single-quoted text fields, a bare Type, latitude and
            // longitude to seven decimals, ending in a newline.
            Assert.Equal("Name='Tygerberg' Designation='TYG' CountryCode='' Type=0 Lat=33.8733333 long=18.5000000 Freq='123.45' Elevation='' InfoFile='' PictureFile=''\n", File(app));

            app.Do("click Email User Waypoints");
            string sent = app.Do("sent");
            Assert.Contains("android.intent.action.SEND", sent);
            Assert.Contains("message/rfc822", sent);
            // The mail intent carries the file as a content URI, not as a file path.
            Assert.Contains("content://com.ZenlaLin.EasyCockpit.fileprovider/files/user_points.dat", sent);

            app.Do("back");
            app.Do("back");
            // The map with the waypoint drawn, kept to compare with the map drawn after the
            // deletion.
            string drawn = MapOptionsTests.Png(app, "drawn");
            app.Do("click LayersButton");
            app.Do("click User Waypoints");
            // A long press on row 4 opens the menu that holds Delete.
            app.Do("longrow ListView 4");
            app.Do("item Delete");
            Assert.DoesNotContain("row 4", app.Screen);
            Assert.Null(File(app));
            app.Do("back");
            app.Do("back");
            Assert.True(MapOptionsTests.Changed(drawn, MapOptionsTests.Png(app, "deleted")) > 20);

            // A double tap measures to the tapped point and offers it as WPT1.
            app.Do("doubletap 270 200");
            // Captures the distance, a three-digit bearing and an HH:mm ETA from the sheet the
            // double tap opens; on failure the whole screen is the assertion message.
            Match sheet = Regex.Match(app.Screen, "item 0: Add User Waypoint\n  item 1: Distance: ([\\d.]+) nm\n  item 2: Bearing: (\\d{3})°\n  item 3: ETA: (\\d\\d:\\d\\d)\n");
            Assert.True(sheet.Success, app.Screen);
            DateTime tapped = DateTime.UtcNow;
            Assert.StartsWith("Activity: UserWaypointDetailsView \"WPT1\"", app.Do("item Add User Waypoint"));
            Assert.Contains("row 1: \"Name\"  \"WPT1\"", app.Screen);
            app.Do("back");
            string line = File(app);
            Assert.StartsWith("Name='WPT1' ", line);

            double lat1 = -33.8431 * Math.PI / 180, lon1 = 18.3617 * Math.PI / 180;
            // Lat is negated back to the southern hemisphere, since the file stores it unsigned.
            double lat2 = -Field(line, "Lat") * Math.PI / 180, lon2 = Field(line, "long") * Math.PI / 180;
            // Haversine with a 6371000 m earth radius; dividing by 1852 gives nautical miles, and
            // the shown distance may differ by 0.15 nm.
            double metres = 6371000 * 2 * Math.Asin(Math.Sqrt(Math.Pow(Math.Sin((lat2 - lat1) / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin((lon2 - lon1) / 2), 2)));
            Assert.InRange(double.Parse(sheet.Groups[1].Value, CultureInfo.InvariantCulture), metres / 1852 - 0.15, metres / 1852 + 0.15);
            // Initial great-circle true course in degrees, from -180 to 180.
            double trueCourse = Math.Atan2(Math.Sin(lon2 - lon1) * Math.Cos(lat2), Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(lon2 - lon1)) * 180 / Math.PI;
            // The bearing is magnetic: the variation at Cape Town is about 25° west.
            Assert.InRange((int.Parse(sheet.Groups[2].Value) - trueCourse + 720) % 360, 15, 35);
            // 100 m/s, to the nearest minute (UTC).
            DateTime eta = tapped.AddSeconds(metres / 100 + 30);
            // Adding 30 s before the truncating HH:mm rounds to the nearest minute; the minutes
            // either side allow for time passing between the tap and the reading.
            Assert.Contains(sheet.Groups[3].Value, new[] { eta.AddMinutes(-1), eta, eta.AddMinutes(1) }.Select(t => t.ToString("HH:mm")));

            // The next one is WPT2; Cancel keeps it out.
            app.Do("doubletap 270 300");
            Assert.StartsWith("Activity: UserWaypointDetailsView \"WPT2\"", app.Do("item Add User Waypoint"));
            app.Do("click Cancel");
            // Cancel leaves the file exactly as it was after WPT1 was saved.
            Assert.Equal(line, File(app));
        }

        [Fact]
        public void ALineOfTheWaypointFileThatDoesNotReadLeavesTheOthers()
        {
            // A fresh device folder, so the app reads only the three seeded lines.
            string device = Directory.CreateTempSubdirectory("easycockpit-device").FullName;
            string file = Path.Combine(device, "data", "files", "user_points.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The second line, BRAVO, has Type=x, which is not a number; the latitudes are
            // 33.9000000, 33.9100000 and 33.9200000.
            System.IO.File.WriteAllLines(file, new[] { "ALPHA", "BRAVO", "CHARL" }.Select((id, i) =>
                $"Name='{id}' Designation='{id}' CountryCode='' Type={(i == 1 ? "x" : "0")} Lat=33.9{i}00000 long=18.5000000 Freq='' Elevation='' InfoFile='' PictureFile=''"));

            using var app = new HostApp(device);
            app.Do("press Cancel SIM");
            app.Do("click LayersButton");
            app.Do("click User Waypoints");
            // The lines before and after the unreadable one are both listed.
            Assert.Contains("\"ALPHA - ALPHA\"", app.Screen);
            Assert.Contains("\"CHARL - CHARL\"", app.Screen);
        }

        [Fact]
        public void TheEditorsRefuseWhatTheCodeChecks()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            app.Do("click LayersButton");
            app.Do("click User Waypoints");
            // With no waypoints saved, the email button shows a message instead of sending.
            Assert.Contains("No user waypoints available to email.", app.Do("click Email User Waypoints"));
            app.Do("press OK");

            app.Do("click Add Waypoint");
            // Leaving a new waypoint without a name is refused with a message.
            Assert.Contains("User waypoint requires a name.", app.Do("back"));
            app.Do("press OK");
            Assert.Contains("Unable to parse lat, lon string.", Enter(app, "Lat, Lon", "33 S 18 E 5"));
            app.Do("press OK");

            // Minutes must be under 60, and a latitude at most 90°; a longitude may reach 180°.
            app.Do("click Latitude");
            Enter(app, "Minutes", "60");
            Assert.Contains("Invalid coordinate data entered.", app.Do("back"));
            app.Do("press OK");
            Enter(app, "Minutes", "0");
            Enter(app, "Degrees", "91");
            Assert.Contains("Invalid coordinate data entered.", app.Do("back"));
            app.Do("press OK");
            Assert.Contains("\"Latitude\"  \"S 00° 00' 00\"\"", app.Do("click Cancel"));
            app.Do("click Longitude");
            // The spinner picks the hemisphere, here W.
            app.Do("click spinner");
            app.Do("item W");
            // 180 is accepted for a longitude, where 91 was refused for a latitude.
            Enter(app, "Degrees", "180");
            Assert.Contains("\"Longitude\"  \"W 180° 00' 00\"\"", app.Do("back"));

            app.Do("click Cancel");
            // Cancel on the new waypoint adds no row and writes no file.
            Assert.DoesNotContain("row 4", app.Screen);
            Assert.Null(File(app));
        }
    }
}
