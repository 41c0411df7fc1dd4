/*
 * Exercises the in-flight warnings through HostApp: terrain, obstacle, airspace, start of descent
 * and the fuel-tank reminder. Fly feeds one GPS fix per second so the monitors always have a fresh
 * fix. Shows reads the warning button's caption from the screen dump, and Sounds reads the first
 * line of the sound list. Settings rows are found by their caption on the Settings screen. Fuel
 * totals are checked against the rates set and must survive a restart.
 */
using System.Globalization;
using Xunit;

namespace EasyCockpit.Tests
{
    public class WarningTests
    {
        /// <summary>
        /// A GPS fix each second for this many seconds (a fix older than 5 s stops the monitors).
        /// </summary>
        private static void Fly(HostApp app, double lat, double lon, double altitudeMetres, double track, int seconds, double speed = 50)
        {
            for (int i = 0; i < seconds; i++)
            {
                // InvariantCulture keeps a decimal point in the numbers whatever the machine's
                // culture; the fix goes out as latitude, longitude, altitude, speed and track.
                app.Do(string.Format(CultureInfo.InvariantCulture, "gps {0} {1} {2} {3} {4} 5", lat, lon, altitudeMetres, speed, track));
                app.Do("wait 1");
            }
        }

        private static bool Shows(HostApp app, string warning)
        {
            // A warning counts as shown when some line is a BtWarning button whose text ends with
            // the quoted caption.
            return app.Screen.Split('\n').Any(l => l.StartsWith("Button #BtWarning") && l.EndsWith("\"" + warning + "\""));
        }

        private static string Sounds(HostApp app)
        {
            // Only the first line of the "sounds" reply is returned; callers look for file names
            // in it.
            return app.Do("sounds").Split('\n')[0];
        }

        /// <summary>
        /// On the Settings screen: picks the row with this caption, or taps the view with this id in it.
        /// </summary>
        private static void OnRow(HostApp app, string caption, string view = "")
        {
            // The first screen line holding ': "caption"', so the caption must be unique on the
            // screen or the earliest match wins.
            string row = app.Screen.Split('\n').First(l => l.Contains(": \"" + caption + "\"")).Trim();
            // Rows read "row N: ...", so the text from index 4 up to the colon is N; "row 12:
            // \"Slot 6\"" gives "12".
            string index = row.Substring(4, row.IndexOf(':') - 4);
            // With a view id the click goes to that view inside row N, such as a switch or
            // spinner; otherwise the row itself is selected.
            app.Do(view.Length > 0 ? "click " + view + " " + index : "row ListView " + index);
        }

        private static void Enter(HostApp app, string caption, string value)
        {
            OnRow(app, caption);
            app.Do("type " + value);
            app.Do("press Ok");
        }

        [Fact]
        public void AWarningSoundsOnItsButtonAndATapDismissesIt()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            // 1640 ft, Table Mountain (1085 m) 3 km ahead.
            Fly(app, -33.94, 18.403, 500, 180, 2);
            // Two fixes at 500 m heading 180 bring the terrain ahead within range of the monitor.
            Assert.True(Shows(app, "Terrain"));
            Assert.Contains("Terrain.mp3", Sounds(app));

            app.Do("click Terrain");
            Fly(app, -33.942, 18.403, 500, 180, 3);
            Assert.False(Shows(app, "Terrain"));
            // After the tap the sound list holds Terrain.mp3 once, so a dismissed warning is not
            // sounded again while the terrain is still near.
            Assert.Single(Sounds(app).Split(' '), s => s == "Terrain.mp3");

            app.Do("click SettingsButton");
            // Flipping Audio Alerts leaves warnings on screen but silent, as the Obstacle check
            // below shows.
            OnRow(app, "Audio Alerts", "value_text");
            app.Do("back");
            // The Constantiaberg mast (3200 ft) ahead.
            Fly(app, -34.03, 18.3933, 1150, 180, 2);
            Assert.True(Shows(app, "Obstacle"));
            Assert.DoesNotContain("Obstacle.mp3", Sounds(app));
        }

        [Fact]
        public void LowTowardsTheMountainOrTheMastOrIntoAnAirspaceWarnsUnlessSwitchedOff()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            app.Do("click SettingsButton");
            // All three warning switches are flipped, so none of them should warn below.
            OnRow(app, "Terrain Warnings", "value_text");
            OnRow(app, "Obstacle Warnings", "value_text");
            OnRow(app, "Airspace Warnings", "value_text");
            app.Do("back");
            Fly(app, -33.94, 18.403, 500, 180, 2);
            Fly(app, -34.03, 18.3933, 1150, 180, 2);
            Assert.False(Shows(app, "Terrain"));
            Assert.False(Shows(app, "Obstacle"));
            // Towards Robben Island's restricted area: its row follows, with no warning or sound.
            Fly(app, -33.765, 18.37, 300, 180, 2);
            // With airspace warnings off, the airspace row is still shown.
            Assert.Equal("Robben Island Restricted Area", app.Text("Row1_Name"));
            Assert.False(Shows(app, "Airspace"));
            Assert.DoesNotContain("Airspace.mp3", Sounds(app));

            app.Do("click SettingsButton");
            // Only terrain and obstacle are switched back on; airspace stays off.
            OnRow(app, "Terrain Warnings", "value_text");
            OnRow(app, "Obstacle Warnings", "value_text");
            app.Do("back");
            Fly(app, -33.94, 18.403, 500, 180, 2);
            Assert.True(Shows(app, "Terrain"));
            // 3670 ft: 600 ft above Constantiaberg (928 m), 470 ft below the mast's top.
            Fly(app, -34.03, 18.3933, 1150, 180, 2);
            Assert.True(Shows(app, "Obstacle"));
            Assert.False(Shows(app, "Terrain"));
            // 1500 m is about 4920 ft, above the mast's top at about 4140 ft, so the obstacle
            // warning goes.
            Fly(app, -34.03, 18.3933, 1500, 180, 2);
            Assert.False(Shows(app, "Obstacle"));
        }

        [Fact]
        public void EnteringAnAirspaceWarnsAndTheRowsFollowItInAndOut()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            // 880 ft, south towards Robben Island's restricted area (GND-2000 ft, 1.5 nm round).
            Fly(app, -33.765, 18.37, 300, 180, 2);
            Assert.True(Shows(app, "Airspace"));
            Assert.Contains("Airspace.mp3", Sounds(app));
            Assert.Equal("Robben Island Restricted Area", app.Text("Row1_Name"));
            Assert.Equal("GND--2000FT", app.Text("Row1_Alt"));
            // Still outside: 1.0 nm is the distance to the boundary ahead.
            Assert.Equal("1.0 nm", app.Text("Row1_Dist"));

            Fly(app, -33.80, 18.37, 300, 180, 2);
            // Inside the area the warning stops and the row's distance reads 0.0 nm.
            Assert.False(Shows(app, "Airspace"));
            Assert.Equal("Robben Island Restricted Area", app.Text("Row1_Name"));
            Assert.Equal("0.0 nm", app.Text("Row1_Dist"));

            // Its exit ahead warns again.
            Fly(app, -33.82, 18.37, 300, 180, 2);
            // The exit boundary 0.6 nm ahead raises the warning again.
            Assert.True(Shows(app, "Airspace"));
            Assert.Equal("Robben Island Restricted Area", app.Text("Row1_Name"));
            Assert.Equal("0.6 nm", app.Text("Row1_Dist"));

            Fly(app, -33.85, 18.37, 300, 180, 2);
            // Once past the area the airspace panel is gone from the screen.
            Assert.DoesNotContain("#LayoutAirspace", app.Screen);
        }

        [Fact]
        public void OnTheLastLegStartDescAppearsWhenTheDescentNeededExceedsTheSetting()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            // One fix first, so the direct-to is made from a known position.
            Fly(app, -33.975, 18.70, 500, 90, 1);
            app.Do("click DirectToButton");
            app.Do("click FASH");
            app.Do("click selectButton");
            // 5 nm west of FASH (295 ft) at 1540 ft: about 100 fpm needed, under the 500 set.
            Fly(app, -33.975, 18.70, 500, 90, 2);
            // 500 m is 1640 ft, so the height to lose is about 1345 ft.
            Assert.False(Shows(app, "Start Desc."));
            // At 4820 ft: about 1400 fpm.
            Fly(app, -33.975, 18.70, 1500, 90, 2);
            Assert.True(Shows(app, "Start Desc."));
            Assert.Contains("BeginDescent.mp3", Sounds(app));
        }

        [Fact]
        public void OnAPlanOfSeveralLegsStartDescWaitsForTheLastLegsOwnDistance()
        {
            // A plan FACT, DBV, FAFK, with the app on the map screen after back.
            using var app = FlightPlanScreenTests.PlanOnTheGround("FACT", "DBV", "FAFK");
            app.Do("back");
            // At 2300 ft, 0.5 nm short of DBV from FACT, then past it for FAFK (5.6 nm): about 300 fpm needed.
            Fly(app, -33.8388, 18.6477, 700, 12, 1, 60);
            Fly(app, -33.828, 18.651, 700, 50, 2, 60);
            Assert.Equal("FAFK", app.Text("ItemDataText1"));
            Assert.Equal("5.6 nm", app.Text("ItemDataText2"));
            // 5.6 nm to FAFK at 2300 ft needs about 300 fpm, under the 500 fpm setting.
            Assert.False(Shows(app, "Start Desc."));
            // At 4920 ft: about 1200 fpm.
            Fly(app, -33.828, 18.651, 1500, 50, 2, 60);
            Assert.True(Shows(app, "Start Desc."));
        }

        [Fact]
        public void FuelFollowsThePhasesIsSavedAndTheTankReminderComesAfterItsPeriod()
        {
            // Wide enough for slots 5 and 6: fuel remaining, and fuel used set below.
            using var app = new HostApp(null, "--width", "1800");
            app.Do("press Cancel SIM");
            app.Do("click SettingsButton");
            // 7200 l/h is 2 l/s and 14400 l/h is 4 l/s, the rates the loop below checks.
            Enter(app, "Cruise Consumption (ltr/h)", "7200");
            Enter(app, "Climb Consumption (ltr/h)", "14400");
            Enter(app, "Fuel On Board (ltr)", "500");
            Enter(app, "Fuel Tank Switch Period (min)", "1");
            OnRow(app, "Fuel Tank Switch Reminder", "value_text");
            // Slot 6 is set to show fuel used, read below as ItemDataText6.
            OnRow(app, "Slot 6", "spinner");
            app.Do("item Fuel used");
            app.Do("back");

            // Burns are counted every 15 s: the first climbs from the ground (4 l/s), the next
            // cruise (2 l/s).
            var used = new List<double> { 0 };
            var start = DateTime.UtcNow;
            // Flies until the reminder shows or 70 s have passed in real time.
            while (!Shows(app, "Switch Fuel") && DateTime.UtcNow - start < TimeSpan.FromSeconds(70))
            {
                Fly(app, -33.97, 18.60, 1000, 0, 2);
                double now = StartTests.Number(app.Text("ItemDataText6"));
                if (now != used.Last())
                {
                    used.Add(now);
                }
                // The reminder must not show before 58 s, a little under its one-minute period.
                Assert.False(Shows(app, "Switch Fuel") && DateTime.UtcNow - start < TimeSpan.FromSeconds(58));
            }
            Assert.True(Shows(app, "Switch Fuel"));
            Assert.Contains("SwitchFuelTank.mp3", Sounds(app));
            // The first 15 s are climb: 15 × 4 = 60 l; the next 15 s are cruise: 15 × 2 = 30 l.
            Assert.InRange(used[1], 54, 66);
            Assert.InRange(used[2] - used[1], 26, 34);
            string remaining = app.Text("ItemDataText5");
            // Remaining plus used must come back to the 500 l on board.
            Assert.InRange(StartTests.Number(remaining) + used.Last(), 499, 501);

            app.Dispose();
            // The restart reuses the device folder and the same width, so slot 5 is shown again
            // with the saved fuel remaining.
            using var again = new HostApp(app.DeviceFolder, "--width", "1800");
            again.Do("wait 1.5");
            Assert.Equal(remaining, again.Text("ItemDataText5"));
        }
    }
}
