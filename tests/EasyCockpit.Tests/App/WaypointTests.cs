using System.Text.RegularExpressions;
using Xunit;

namespace EasyCockpit.Tests
{
    /// <summary>
    /// Identifying map features, waypoint details, the Waypoint Finder, Direct-To and favourites.
    /// A map point is tapped by moving the map to a waypoint in north-up mode: it is then at the
    /// map's centre (540, 857); at 20 nm range 1 nm is 54 pixels.
    /// </summary>
    public class WaypointTests
    {
        /// <summary>
        /// Picks the row holding this text in the list with this id.
        /// </summary>
        static string Pick(HostApp app, string list, string text)
        {
            return app.Do("row " + list + " " + HostApp.Row(app.Screen, text));
        }

        /// <summary>
        /// Chooses a waypoint in the Waypoint Finder (the finder must be open).
        /// </summary>
        static string Find(HostApp app, string search)
        {
            app.Do("type search " + search);
            app.Do("row waypointList 0");
            return app.Do("click select");
        }

        /// <summary>
        /// Taps one feature on the map: its Feature Info opens at once, or from Select Feature
        /// when something else is under the tap too (ADS-B traffic that other programs send).
        /// </summary>
        static string Tap(HostApp app, string point, string feature)
        {
            string screen = app.Do("tap " + point);
            return screen.Contains("Activity: FeatureListMenu") ? Pick(app, "ListView", feature) : screen;
        }

        /// <summary>
        /// Moves the map to a waypoint through the finder; the map is drawn there (and so takes
        /// taps there) at the next tick of the app's timer.
        /// </summary>
        static void MoveTo(HostApp app, string waypoint)
        {
            app.Do("click MoveToButton");
            Find(app, waypoint);
            app.Do("wait 1.2");
        }

        /// <summary>
        /// North-up, with the map moved to this waypoint.
        /// </summary>
        static HostApp MapAt(string waypoint)
        {
            var app = new HostApp();
            app.Do("press Demo");
            app.Do("click CompassRose");
            MoveTo(app, waypoint);
            return app;
        }

        [Fact]
        public void ATapOnFeaturesListsThemGroupedAndShowsTheirInfo()
        {
            using var app = MapAt("FACT");
            string list = app.Do("tap 540 857");
            Assert.Contains("Activity: FeatureListMenu \"Select Feature\"", list);
            Assert.True(HostApp.Row(list, "\"Airfields\"") < HostApp.Row(list, "FACT - Cape Town International"));
            Assert.True(HostApp.Row(list, "\"Navigational Aids\"") < HostApp.Row(list, "\"CTV\"  \"VOR/DME 115.7\""));

            string info = Pick(app, "ListView", "FACT - Cape Town International");
            Assert.Contains("Activity: FeatureQuickInfo \"FACT - Cape Town International\"", info);
            Assert.Matches("\"Distance\"  \"\\d+\\.\\d nm\"", info);
            Assert.Matches("\"Bearing\"  \"\\d+°\"", info);
            Assert.Contains("\"Elevation\"  \"151 ft\"", info);
            Assert.Matches("\"ETA\"  \"\\d\\d:\\d\\d\"", info);
            Assert.Contains("\"Frequency\"  \"118.1\"", info);
            Assert.Contains("\"Runway\"  \"01/19 3201m\"", info);
            Assert.Contains("Activity: WaypointDetails \"Cape Town International\"", Pick(app, "ListView", "View Details"));
        }

        [Fact]
        public void FeatureInfoAddsAbeamAndToThePlanGoesDirectAndOpensWebcams()
        {
            using var app = MapAt("DBV");
            Assert.Contains("Activity: FeatureQuickInfo \"DBV - Durbanville\"", Tap(app, "540 857", "\"DBV\""));
            Assert.Contains("Select Flight Plan Leg", Pick(app, "ListView", "Add Abeam Point"));
            Pick(app, "ListView", "FACT - CALT");
            Tap(app, "540 857", "\"DBV\"");
            Pick(app, "ListView", "Add to Flight Plan");
            string plan = app.Do("click FlightPlanButton");
            Assert.Equal(HostApp.Row(plan, "\"FACT\"") + 1, HostApp.Row(plan, "\"+DBV\""));
            Assert.Equal(HostApp.Row(plan, "\"FASH\"") + 1, HostApp.Row(plan, "\"DBV\""));
            app.Do("back");

            // DBV is in the plan now, so Direct To leads there without asking where to rejoin.
            Tap(app, "540 857", "\"DBV\"");
            Pick(app, "ListView", "Direct To");
            Assert.Equal("DBV", app.Text("ItemDataText1"));

            // A webcam opens its address in the browser; it shares the tap with the heliport.
            MoveTo(app, "FAVW");
            string list = app.Do("tap 527 851");
            Assert.True(HostApp.Row(list, "\"Webcams\"") < HostApp.Row(list, "Cape Town Harbour Webcam"));
            Assert.True(HostApp.Row(list, "\"Helipads\"") < HostApp.Row(list, "\"FAVW\""));
            Pick(app, "ListView", "Cape Town Harbour Webcam");
            Assert.Contains("Intent { act=android.intent.action.VIEW dat=http://webcams.example/capetown }", app.Do("sent"));
        }

        [Fact]
        public void DetailsShowAirfieldNavaidAirspaceAndUserWaypointFields()
        {
            using var app = MapAt("SEAL");
            // The False Bay firing range's northern edge runs 1.4 nm south of Seal Island.
            app.Do("tap 540 931");
            Pick(app, "ListView", "FAD 140");
            string airspace = Pick(app, "ListView", "View Details");
            Assert.Contains("Activity: WaypointDetails \"False Bay Firing Range\"", airspace);
            Assert.Matches("\"Vertical Bounds\"\\n.*\"From\"  \"GND\"\\n.*\"To\"  \"6000FT\"\\n.*\"Date Validity\"\\n.*\"From\"  \"2026/1/1\"\\n.*\"Until\"  \"2028/12/31\"", airspace);
            app.Do("back");
            app.Do("back");

            // A user waypoint made by a double tap north of Seal Island.
            app.Do("doubletap 540 600");
            app.Do("item Add User Waypoint");
            app.Do("row ListView 0");
            app.Do("type UWP1");
            app.Do("press Ok");
            app.Do("back");
            Tap(app, "540 600", "UWP1");
            string user = Pick(app, "ListView", "View Details");
            Assert.Contains("Activity: WaypointDetails \"WPT1\"", user);
            Assert.Contains("\"Type\"  \"User Waypoint\"", user);
            Assert.Matches("\"Magnetic Variation\"  \"2\\d° W\"\\n.*\"Sunrise\"  \"\\d\\d:\\d\\d UTC\"\\n.*\"Sunset\"  \"\\d\\d:\\d\\d UTC\"", user);
            app.Do("back");
            app.Do("back");

            // The finder holds the user waypoint; its info icon opens the details.
            app.Do("click MoveToButton");
            Assert.Contains("\"WPT1\"  \"UWP1\"", app.Do("type search WPT1"));
            app.Do("type search CTV");
            string navaid = app.Do("click info_image");
            Assert.Contains("\"Type\"  \"VOR/DME\"", navaid);
            Assert.Contains("\"Frequency\"  \"115.7\"", navaid);
            app.Do("back");
            app.Do("type search FACT");
            string airfield = app.Do("click info_image");
            Assert.Contains("\"Category\"  \"INTL - International Airport\"", airfield);
            Assert.Contains("\"Type\"  \"Licensed Airfield\"", airfield);
            Assert.Contains("\"Elevation\"  \"151ft\"", airfield);
            Assert.Matches("\"Sunrise\"  \"0\\d:\\d\\d UTC\"\\n.*\"Sunset\"  \"1\\d:\\d\\d UTC\"", airfield);
            Assert.Contains("customs and immigration", Pick(app, "ListView", "More Details"));
            app.Do("back");
            Pick(app, "ListView", "Google Maps");
            Assert.Contains("dat=https://www.google.com/maps/@?api=1&map_action=map&center=-33.9864%2C18.60849&zoom=16&basemap=satellite pkg=com.google.android.apps.maps", app.Do("sent"));
        }

        [Fact]
        public void TheFinderFiltersJumpsAndMovesTheMapThere()
        {
            using var app = new HostApp();
            app.Do("press Demo");
            app.Do("click CompassRose");
            string all = app.Do("click MoveToButton");
            foreach (string waypoint in new[] { "\"FACT\"  \"Cape Town International\"", "\"CTV\"  \"Cape Town VOR/DME\"", "\"CB\"  \"Cape Town NDB\"", "\"MSTR\"  \"Morningstar\"", "\"ODOLI\"  \"ODOLI\"" })
                HostApp.Row(all, waypoint);

            string cape = app.Do("type search cap");
            Assert.Equal(4, Regex.Matches(cape, "row \\d+: \"Cape ").Count);
            Assert.Equal(4, Regex.Matches(cape, "row \\d+:").Count);
            Assert.DoesNotMatch("row \\d+:", app.Do("type search zzz"));

            // A letter clears the search and shows the list from the first name with that letter.
            string jumped = app.Do("click K");
            Assert.Contains("ListView #waypointList (top " + HostApp.Row(jumped, "\"KBG\"") + ")", jumped);

            Find(app, "FAYP");
            Assert.Contains("Button #ExitPanButton \"Exit Pan\"\n", app.Do("wait 1.2"));
            Assert.Contains("Activity: FeatureQuickInfo \"FAYP - Ysterplaat\"", Tap(app, "540 857", "FAYP"));
        }

        [Fact]
        public void DirectToAPointOffThePlanRejoinsItWhereChosen()
        {
            using var app = new HostApp();
            app.Do("press Demo");
            string list = app.Do("click DirectToButton");
            int nearbyAirfields = HostApp.Row(list, "\"Nearby Airfields\""), nearbyWaypoints = HostApp.Row(list, "\"Nearby Waypoints\"");
            Assert.True(HostApp.Row(list, "\"Flight Plan WayPoints\"") < HostApp.Row(list, "\"CLIF\"") && HostApp.Row(list, "\"CLIF\"") < nearbyAirfields);
            Assert.InRange(HostApp.Row(list, "\"FAYP\""), nearbyAirfields, nearbyWaypoints);
            Assert.Matches("\"FAYP\"  \"[78]nm\"  \"3[34]\\d°\"", list.Split('\n').First(l => l.Contains("\"FAYP\"")));
            Assert.True(HostApp.Row(list, "\"CTV\"") > nearbyWaypoints);

            app.Do("row ListView " + HostApp.Row(list, "\"FAYP\""));
            string rejoin = app.Do("click selectButton");
            Assert.Contains("Activity: DirectToNextWaypointChooser \"Next Waypoint\"", rejoin);
            Assert.Equal(0, HostApp.Row(rejoin, "None - direct divert"));
            Pick(app, "ListView", "\"CLIF\"");
            Assert.Equal("FAYP", app.Text("ItemDataText1"));

            string plan = app.Do("click FlightPlanButton");
            int dt = HostApp.Row(plan, "\"DT-F\"");
            Assert.Equal(HostApp.Row(plan, "\"FACT\"") + 1, dt);
            Assert.Equal(dt + 1, HostApp.Row(plan, "\"FAYP\""));
            Assert.Equal(dt + 2, HostApp.Row(plan, "\"CLIF\""));
            Assert.DoesNotContain("\"CALT\"", plan);
        }

        [Fact]
        public void FiveFavouritesComeFirstInTheFinderAndSurviveARestart()
        {
            string device;
            using (var app = new HostApp())
            {
                device = app.DeviceFolder;
                app.Do("press Demo");
                app.Do("click LayersButton");
                Pick(app, "ListView", "Waypoint Favorites");
                foreach (string waypoint in new[] { "FASH", "CTV", "ODOLI", "RIV", "KBG", })
                {
                    Pick(app, "ListView", "Add Waypoint Favorite");
                    Find(app, waypoint);
                }
                Assert.DoesNotContain("Add Waypoint Favorite", app.Screen);
                Assert.Contains("Dialog: \"\"\n  item 0: Delete", app.Do("longrow ListView " + HostApp.Row(app.Screen, "KBG - Koeberg")));
                app.Do("item Delete");
                Assert.DoesNotContain("KBG", app.Screen);
                Assert.Contains("Add Waypoint Favorite", app.Screen);
                app.Do("back");
                app.Do("back");
            }
            using var again = new HostApp(device);
            string finder = again.Do("click MoveToButton");
            Assert.Contains("row 0: \"CTV\"  \"Cape Town VOR/DME\"  [>]\n  row 1: \"FASH\"  \"Stellenbosch\"  [>]\n  row 2: \"ODOLI\"  \"ODOLI\"  [>]\n  row 3: \"RIV\"  \"Robben Island VOR\"  [>]\n  row 4: \"APKAN\"", finder);
        }
    }
}
