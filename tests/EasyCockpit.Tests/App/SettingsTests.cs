/*
 * Drives the host app through its settings screen and its start-up. The tests check that choices
 * take effect at once and survive restarts, that aircraft profiles feed the flight plan and the
 * fuel counter, that legacy files are moved in while old weather and track exports are removed,
 * and that a stored subscription packet leaves the free map in place. The helpers find list rows
 * by their caption in the screen dump, so tests name settings instead of fixed positions. Each
 * restart disposes the app first and then reuses its DeviceFolder.
 */
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Data.Sqlite;
using Xunit;

namespace EasyCockpit.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The number of the last list row whose caption is this text (a setting comes after the
        /// category of the same name).
        /// </summary>
        public static int RowOf(HostApp app, string caption)
        {
            // Matches lines like '  row N: "caption"', with or without further values after two
            // spaces. Last picks the setting over an earlier category heading of the same name,
            // and it throws if no row matches.
            string line = app.Screen.Split('\n').Last(l => l.StartsWith("  row ") && (l.EndsWith(": \"" + caption + "\"") || l.Contains(": \"" + caption + "\"  ")));
            // Example: for '  row 12: "Theme"  <Dark>', the number starts after the six characters
            // '  row ' and runs to the colon, giving 12.
            return int.Parse(line.Substring(6, line.IndexOf(':') - 6));
        }

        public static string Row(HostApp app, string caption)
        {
            // Returns the whole line for that row, so tests can check the value at its end.
            return app.Screen.Split('\n').First(l => l.StartsWith("  row " + RowOf(app, caption) + ": "));
        }

        private static void Choose(HostApp app, string caption, string item)
        {
            app.Do("click spinner " + RowOf(app, caption));
            app.Do("item " + item);
        }

        private static void Enter(HostApp app, string caption, string text)
        {
            // Opens the row's edit dialog, types the text and confirms it with Ok.
            app.Do("row ListView " + RowOf(app, caption));
            app.Do("type " + text);
            app.Do("press Ok");
        }

        [Fact]
        public void SettingsAreUsedAtOnceAndKeptAfterARestart()
        {
            using var app = new HostApp();
            app.Do("press Demo");
            app.Do("click SettingsButton");
            // Each choice is checked once on the main screen right away and again after a restart.
            Choose(app, "Speed", "kilometers per hour");
            Choose(app, "Slot 1", "Ground speed");
            Choose(app, "Theme", "Dark");
            // Clicking Range Buttons turns them off, which hides the + button.
            app.Do("click value_text " + RowOf(app, "Range Buttons"));
            Enter(app, "Obstacle/Airspace Look-ahead Time (s)", "90");
            app.Do("back");
            Assert.Equal("GND SPD", app.Text("LblNavItem1"));
            Assert.EndsWith(" kph", app.Text("ItemDataText1"));
            Assert.Contains("Button #RangeUp \"+\" (invisible)", app.Screen);
            app.Dispose();

            using var again = new HostApp(app.DeviceFolder);
            // Cancel SIM turns simulation off; the third start shows the prompt again only because
            // Simulation Mode is ticked further down.
            again.Do("press Cancel SIM");
            Assert.EndsWith(" kph", again.Text("ItemDataText1"));
            Assert.Contains("Button #RangeUp \"+\" (invisible)", again.Screen);
            again.Do("click SettingsButton");
            Assert.EndsWith("<Dark>", Row(again, "Theme"));
            Assert.EndsWith("\"90\"", Row(again, "Obstacle/Airspace Look-ahead Time (s)"));
            Choose(again, "Theme", "Light");
            // Simulation back on: the next start offers Demo or User again.
            again.Do("click value_text " + RowOf(again, "Simulation Mode"));
            again.Do("back");
            again.Dispose();

            using var third = new HostApp(app.DeviceFolder);
            Assert.Contains("Dialog: \"Running in Simulation Mode\"", third.Screen);
            third.Do("press Demo");
            third.Do("click SettingsButton");
            Assert.EndsWith("<Light>", Row(third, "Theme"));
        }

        [Fact]
        public void AircraftAreAddedChosenAndDeletedAndTheChosenOneDrivesTheLegsAndTheFuel()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            app.Do("click SettingsButton");
            // No Delete Aircraft button while a single aircraft exists; after one of two is
            // deleted below, it disappears again.
            Assert.DoesNotContain("\"Delete Aircraft\"", app.Screen);
            app.Do("click Add Aircraft");
            Enter(app, "Registration", "ZS-TWO");
            Enter(app, "Cruise Speed (kts)", "120");
            Enter(app, "Climb Consumption (ltr/h)", "3600");
            // Slot 1 shows fuel used, so the counter can be read from ItemDataText1.
            Choose(app, "Slot 1", "Fuel used");
            app.Do("back");

            app.Do("gps -33.98 18.60 100 50 0 5");
            app.Do("click FlightPlanButton");
            foreach (string id in new[] { "FACT", "FASH" })
            {
                app.Do("click Add Waypoint");
                app.Do("type search " + id);
                app.Do("row waypointList 0");
                app.Do("click select");
            }
            // The FASH leg shows 9.7 nm at the new aircraft's 120 kt cruise speed.
            Assert.Contains("\"FASH\"  \"9.7\"  \"120\"", app.Screen);
            app.Do("back");

            // The fuel counter runs every 15 s; climbing at 3600 l/h burns a litre a second.
            app.Do("wait 15");
            app.Do("gps -33.97 18.60 400 50 0 5");
            app.Do("wait 1.5");
            // Expects at least 10, the climb consumption over most of one counter period.
            Assert.True(StartTests.Number(app.Text("ItemDataText1")) >= 10, app.Text("ItemDataText1"));

            app.Do("click SettingsButton");
            Choose(app, "Aircraft", "Zx-xxx");
            app.Do("back");
            app.Do("click FlightPlanButton");
            app.Do("press Yes");
            // Switching to Zx-xxx recomputes the leg at that aircraft's 95 kt.
            Assert.Contains("\"FASH\"  \"9.7\"  \"95\"", app.Screen);
            app.Do("back");
            app.Do("click SettingsButton");
            // Deletes the chosen aircraft, Zx-xxx, so ZS-TWO is the only aircraft and is chosen
            // after the restart.
            app.Do("click Delete Aircraft");
            app.Do("press Yes");
            app.Do("back");
            app.Dispose();

            using var again = new HostApp(app.DeviceFolder);
            again.Do("click SettingsButton");
            Assert.EndsWith("<ZS-TWO  -  C-172>", Row(again, "Aircraft"));
            Assert.DoesNotContain("\"Delete Aircraft\"", again.Screen);
            Assert.EndsWith("\"120\"", Row(again, "Cruise Speed (kts)"));
        }

        [Fact]
        public void StartUpMovesTheLegacyFilesInAndCleansOldWeatherAndTrackExports()
        {
            // A fresh device folder laid out by hand: legacy files under external/EasyCockpit and
            // current files under data/files.
            string device = Directory.CreateTempSubdirectory("easycockpit-device").FullName;
            string legacy = Path.Combine(device, "external", "EasyCockpit");
            string files = Path.Combine(device, "data", "files");
            // Age in hours of each weather file: each kind is kept up to its limit.
            var ages = new Dictionary<string, double>
            {
                ["old.fore"] = 6.2, ["new.fore"] = 5.8, ["old.gsat"] = 1.6, ["new.gsat"] = 1.4,
                ["old.grad"] = 1.6, ["new.grad"] = 1.4, ["old.aspx"] = 10.2, ["new.aspx"] = 9.8,
            };
            // The ages bracket each kind's limit: for example, a .fore file at 6.2 h is removed
            // and one at 5.8 h is kept, while .gsat and .grad files fall between 1.4 and 1.6 h and
            // .aspx files between 9.8 and 10.2 h.
            foreach (var (name, hours) in ages)
            {
                string file = Path.Combine(files, "EasyWeather", name);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, name);
                // The age is set through the creation time, not the write time.
                File.SetCreationTime(file, DateTime.Now.AddHours(-hours));
            }
            foreach (string name in new[] { "Coastal.efp", "FlightTracks/trip.efl", "FlightTracks/export.kml", "EasyWeather/cape.fore" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(legacy, name)));
                File.WriteAllText(Path.Combine(legacy, name), name);
            }
            // An earlier .kml export in FlightTracks is expected to be removed, like the legacy
            // export.kml.
            Directory.CreateDirectory(Path.Combine(files, "FlightTracks"));
            File.WriteAllText(Path.Combine(files, "FlightTracks", "earlier.kml"), "kml");

            using var app = new HostApp(device);
            // The legacy folder is gone once everything has moved; trip.efl is the only track
            // left, and the legacy cape.fore joins the weather files that were kept.
            Assert.False(Directory.Exists(legacy));
            Assert.Equal("Coastal.efp", File.ReadAllText(Path.Combine(files, "Coastal.efp")));
            Assert.Equal(new[] { "trip.efl" }, Directory.GetFiles(Path.Combine(files, "FlightTracks")).Select(Path.GetFileName));
            Assert.Equal(new[] { "cape.fore", "new.aspx", "new.fore", "new.grad", "new.gsat" },
                         Directory.GetFiles(Path.Combine(files, "EasyWeather")).Select(Path.GetFileName).Order());
            app.Dispose();

            // A file that can't be moved in, as one of its name is there, stays with its folder.
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "Coastal.efp"), "newer");
            using var again = new HostApp(device);
            // The newer legacy copy stays in its folder, and the copy moved in earlier is not
            // overwritten.
            Assert.Equal("newer", File.ReadAllText(Path.Combine(legacy, "Coastal.efp")));
            Assert.Equal("Coastal.efp", File.ReadAllText(Path.Combine(files, "Coastal.efp")));
        }

        [Fact]
        public void ASubscriptionPacketIsKeptButNeverPassesSoTheFreeMapStays()
        {
            const string packet = "SUBSCRIPTION-PACKET-0123456789";
            // The device report goes to a port where nothing answers.
            using var app = new HostApp(null, "--server", "127.0.0.1:9");
            app.Do("press Cancel SIM");
            app.Do("click SettingsButton");
            Enter(app, "Subscription Packet", packet);
            app.Do("back");
            app.Dispose();

            // Cape Town International has another ident in the full map only.
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(app.DeviceFolder, "data", "NavData.db")))
            using (var command = new SqliteCommand("UPDATE Feature SET Ident = $full WHERE Ident = $free", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("$full", "FULL");
                command.Parameters.AddWithValue("$free", "FACT");
                // Renames FACT to FULL in the map database; exactly one feature must change.
                Assert.Equal(1, command.ExecuteNonQuery());
            }
            // Clears pooled connections so the database file is released before the app opens it
            // again.
            SqliteConnection.ClearAllPools();

            using var again = new HostApp(app.DeviceFolder, "--server", "127.0.0.1:9");
            again.Do("wait 1.5");
            Assert.DoesNotContain("Dialog:", again.Screen);
            // Reads HostApp's private _session to find the load context the app runs in, then
            // Main's static downloader field within it.
            object session = typeof(HostApp).GetField("_session", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(again);
            Type main = AssemblyLoadContext.GetLoadContext(session.GetType().Assembly).Assemblies
                .First(a => a.GetName().Name == "EasyCockpitAndroid").GetType("EasyCockpitAndroid.Main");
            // No background downloader is created, because the packet does not pass.
            Assert.Null(main.GetField("_radarSatelliteBackgroundDownloader", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            again.Do("click MoveToButton");
            again.Do("type search FACT");
            // FACT is still found under its free-map ident, so the free map stays in use.
            Assert.Contains("row 0: \"FACT\"  \"Cape Town International\"", again.Screen);
            again.Do("back");
            again.Do("click SettingsButton");
            Assert.EndsWith("\"" + packet + "\"", Row(again, "Subscription Packet"));
            // LicenseExpiryDate gives DateTime.MinValue for this packet whatever the device name.
            Assert.Equal(DateTime.MinValue, EasyCockpitAndroid.Licensing.LicenseExpiryDate(packet, "any device"));
        }
    }
}
