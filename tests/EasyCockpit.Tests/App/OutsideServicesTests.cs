/*
 * Drives the host app against a StandInServer on port 0 and checks each network-backed feature end
 * to end: weather downloads, the background downloader, TAF and METAR display, events,
 * destinations, the device report and indemnity forms. Every test starts the server first and then
 * the app through StartApp, which points the app at the server's port. Answers arrive on other
 * threads, so the tests poll with WaitFor before asserting rather than checking at once. Two tests
 * dispose the server midway to check how the app reports a refused connection or a failed
 * retrieval.
 */
using System.Collections;
using EasyCockpit.Server;
using Xunit;

namespace EasyCockpit.Tests
{
    /// <summary>
    /// The jobs that use the network, run with the stand-in server (stubs/Server) on a free port.
    /// </summary>
    public class OutsideServicesTests
    {
        /// <summary>
        /// Passing an earlier app's DeviceFolder restarts the app on that app's saved data, as the
        /// device-report test does for its second and third starts.
        /// </summary>
        private static HostApp StartApp(StandInServer.Running server, string deviceFolder = null)
        {
            var app = new HostApp(deviceFolder, "--server", "127.0.0.1:" + server.Port);
            // The Cancel SIM button is checked for first because the simulation prompt does not
            // show on every start; pressing it leaves the main screen ready for the test.
            if (app.Screen.Contains("[Cancel SIM]"))
            {
                app.Do("press Cancel SIM");
            }
            return app;
        }

        /// <summary>
        /// Lets the app run until the condition holds (the answers come on other threads), at most 10 s.
        /// </summary>
        private static void WaitFor(HostApp app, Func<bool> condition)
        {
            // Returns without failing when the condition never holds, so callers follow with their
            // own Assert and a timeout shows up as a failed check.
            for (int i = 0; i < 20 && !condition(); i++)
            {
                // Waiting through app.Do keeps the app running, so the answers that came in
                // meanwhile are handled before the condition is checked again.
                app.Do("wait 0.5");
            }
        }

        private static void WaitFor(HostApp app, string text)
        {
            WaitFor(app, () => app.Screen.Contains(text));
        }

        /// <summary>
        /// Opens Weather → EasyWeather Downloads, ticks the given rows and downloads them.
        /// </summary>
        private static void Download(HostApp app, params int[] rows)
        {
            app.Do("click WeatherButton");
            app.Do("click EasyWeather Downloads");
            // The TAFs row shows only once the server's file list has been read, so it marks the
            // list as loaded.
            WaitFor(app, "\"TAFs\"");
            foreach (int row in rows)
            {
                // Rows are list positions: 3 and 4 are radar and satellite, 5 the forecast, and 6
                // and 7 the METARs and TAFs, as the tests that tick them show.
                app.Do("click value_text " + row);
            }
            app.Do("click Download");
            WaitFor(app, "\"Downloads completed\"");
            // Fails here if the downloads did not finish within WaitFor's limit, so each caller
            // can rely on the files being saved.
            Assert.Contains("\"Downloads completed\"", app.Screen);
        }

        private static string WeatherFile(HostApp app, string name)
        {
            return Path.Combine(app.DeviceFolder, "data", "files", "EasyWeather", name);
        }

        private static string SentIntents(HostApp app)
        {
            // Reads the static SentIntents property of Android.StandIn.Device by reflection
            // through the app's TypeOf and joins the intents' string forms with newlines, so the
            // last intent sent ends the string.
            return string.Join("\n", ((IEnumerable)app.TypeOf("Android.StandIn.Device").GetProperty("SentIntents").GetValue(null)).Cast<object>());
        }

        [Fact]
        public void EasyWeatherDownloadsListsTheServersFilesAndSavesTheTickedOnes()
        {
            // Not a using declaration, because the test disposes the server itself midway through.
            var server = StandInServer.Start(0);
            using var app = StartApp(server);
            Download(app, 3, 4);
            // Only the two ticked rows show [x]; the forecast, METARs and TAFs rows stay [ ].
            foreach (string row in new[] { "\"Radar 1230\"  [x]", "\"Satellite 1230\"  [x]", "\"GFS_2026121412 forecast\"  [ ]", "\"METARs\"  [ ]", "\"TAFs\"  [ ]" })
            {
                Assert.Contains(row, app.Screen);
            }
            // The saved radar file must match the server's file byte for byte, and the METAR file
            // must be absent because its row was left unticked.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "EasyWeather", "1230.grad")), File.ReadAllBytes(WeatherFile(app, "1230.grad")));
            Assert.True(File.Exists(WeatherFile(app, "1230.gsat")));
            Assert.False(File.Exists(WeatherFile(app, "METARs.aspx")));

            // With the server gone, reopening the downloads list must fail with an Error dialog
            // that names the refused connection.
            server.Dispose();
            app.Do("back");
            app.Do("click EasyWeather Downloads");
            WaitFor(app, "Dialog: \"Error\"");
            Assert.Contains("Dialog: \"Error\"", app.Screen);
            Assert.Contains("Connection refused", app.Screen);
        }

        [Fact]
        public void TheBackgroundDownloaderFetchesTheNewestImagesWhileItsPeriodRuns()
        {
            using var server = StandInServer.Start(0);
            using var app = StartApp(server);
            Type downloader = app.TypeOf("EasyCockpitAndroid.RadarSatelliteBackgroundDownloader");
            // The settings singleton is reached by reflection through GetInstance, so the test can
            // set the period and read the current files.
            object settings = app.TypeOf("EasyCore.Settings").GetMethod("GetInstance").Invoke(null, null);

            // "Never" (the default): nothing is fetched.
            downloader.GetMethod("Run").Invoke(Activator.CreateInstance(downloader), null);
            app.Do("wait 1");
            Assert.False(File.Exists(WeatherFile(app, "1230.grad")));

            // Setting the period to 1 and running a fresh downloader instance must now fetch the
            // images.
            settings.GetType().GetProperty("AutoDownloadRadarSatellitePeriod").SetValue(settings, 1);
            downloader.GetMethod("Run").Invoke(Activator.CreateInstance(downloader), null);
            // CurrentSatelliteFile being set is taken as the sign that the run finished; both
            // images are then on disk and recorded in the settings.
            WaitFor(app, () => settings.GetType().GetProperty("CurrentSatelliteFile").GetValue(settings) != null);
            Assert.True(File.Exists(WeatherFile(app, "1230.grad")));
            Assert.True(File.Exists(WeatherFile(app, "1230.gsat")));
            // The background run fetches only the radar and satellite images, never the forecast.
            Assert.False(File.Exists(WeatherFile(app, "GFS_2026121412.fore")));
            Assert.Equal("1230.grad", settings.GetType().GetProperty("CurrentRadarFile").GetValue(settings));
            Assert.Equal("1230.gsat", settings.GetType().GetProperty("CurrentSatelliteFile").GetValue(settings));
        }

        [Fact]
        public void DownloadedWeatherIsDrawnOnTheMapWithTheImagesTime()
        {
            using var server = StandInServer.Start(0);
            using var app = StartApp(server);
            // Rows 3, 4 and 5 fetch radar, satellite and forecast, so all three layers can be
            // compared on the map.
            Download(app, 3, 4, 5);
            app.Do("back");
            Assert.Contains("\"Forecast Data\"  <GFS_2026121412>", app.Screen);
            Assert.Contains("\"Radar Data\"  <1230>", app.Screen);
            app.Do("back");
            // Screenshots taken before and after choosing the weather layer are compared by
            // counting pixels of given colours.
            string before = Path.Combine(app.DeviceFolder, "before.png"), after = Path.Combine(app.DeviceFolder, "after.png");
            app.Do("png " + before);

            app.Do("click WeatherButton");
            // Clicking row 0 of the weather list and going back shows the radar and satellite
            // times in LabelRadarSat.
            app.Do("click value_text 0");
            app.Do("back");
            Assert.Equal("  RAD: 1230Z  SAT: 1230Z  ", app.Text("LabelRadarSat"));
            // The pause gives the map time to redraw before the second screenshot.
            app.Do("wait 1");
            app.Do("png " + after);
            // Each count must rise by a margin, 1000 pixels for radar green and forecast icons and
            // 10000 for satellite grey, so small redraw changes cannot pass.
            Assert.True(StartTests.Pixels(after, 0x00, 0xff, 0x00) > StartTests.Pixels(before, 0x00, 0xff, 0x00) + 1000, "radar, green");
            Assert.True(StartTests.Pixels(after, 0xf2, 0xf2, 0xf2) > StartTests.Pixels(before, 0xf2, 0xf2, 0xf2) + 10000, "satellite, light grey");
            Assert.True(StartTests.Pixels(after, 0x80, 0xa0, 0xc0) > StartTests.Pixels(before, 0x80, 0xa0, 0xc0) + 1000, "forecast icons");
        }

        [Fact]
        public void DownloadedTafsAndMetarsAreShownByAirfieldAndFromAFeaturesDetails()
        {
            using var server = StandInServer.Start(0);
            using var app = StartApp(server);
            Download(app, 6, 7);
            app.Do("back");
            app.Do("back");
            app.Do("click LayersButton");
            app.Do("click TAFs/METARs");
            // The layer opens on FACT; picking FASH from the spinner shows that airfield's METAR
            // and its multi-line TAF.
            Assert.Contains("\"Airfields\"  <FACT>", app.Screen);
            Assert.Contains("\"METAR FACT 141200Z 16018KT 9999 FEW025 23/13 Q1015 NOSIG=\"", app.Screen);
            app.Do("click spinner");
            app.Do("item FASH");
            Assert.Contains("\"METAR FASH 141200Z 17012KT CAVOK 25/12 Q1014=\"", app.Screen);
            Assert.Contains("\"TAF FASH 141100Z 1412/1418 17012KT 9999 SCT030\"", app.Screen);
            Assert.Contains("BECMG 1414/1416 19018KT=", app.Screen);

            app.Do("back");
            app.Do("back");
            // The same TAF and METAR data is reached from a searched feature's info page.
            app.Do("click MoveToButton");
            app.Do("type search FACT");
            app.Do("click info_image");
            app.Do("click METAR / TAF");
            Assert.Contains("Activity: TafMetarInfoDialog \"FACT - METAR / TAF\"", app.Screen);
            Assert.Contains("\"TAF FACT 141100Z 1412/1518 16015KT 9999 FEW025\"", app.Screen);
        }

        [Fact]
        public void EventsWithinTheRangeAndPeriodAreListedAndOfferedAfterTheFirstFix()
        {
            using var server = StandInServer.Start(0);
            using var app = StartApp(server);
            app.Do("click LayersButton");
            app.Do("click Events");
            // Row 0 sets the search range to 50 before the events are retrieved.
            app.Do("row ListView 0");
            app.Do("type 50");
            app.Do("press Ok");
            app.Do("click Retrieve Events");
            WaitFor(app, "Activity: EventDetails");
            string events = app.Text("eventdetails_webview");
            Assert.StartsWith("Cape Winelands Air Rally", events);
            Assert.Contains("Stellenbosch Fly-In Breakfast", events);
            Assert.Contains("Morningstar Microlight Fun Day", events);
            // Too far, over, or after the three months.
            Assert.DoesNotContain("Oudtshoorn", events);
            Assert.DoesNotContain("Ysterplaat", events);
            Assert.DoesNotContain("Worcester", events);

            app.Do("back");
            app.Do("back");
            app.Do("back");
            // The first GPS fix after start triggers the event check, which offers the events in a
            // prompt.
            app.Do("gps -33.97 18.60 100 50 10 5");
            WaitFor(app, "New or updated event information available");
            Assert.Contains("New or updated event information available", app.Screen);
            app.Do("press OK");
            Assert.Contains("Activity: EventsDialog", app.Screen);
        }

        [Fact]
        public void DestinationsWithinRangeWithTheAmenitiesAreListedNearestFirst()
        {
            using var server = StandInServer.Start(0);
            using var app = StartApp(server);
            app.Do("click LayersButton");
            app.Do("click Destinations");
            app.Do("row ListView 1");
            app.Do("type 100");
            app.Do("press Ok");
            // Clicking value_text 2 toggles a further search option before retrieving, so only two
            // destinations match.
            app.Do("click value_text 2");
            app.Do("click Retrieve Destinations");
            WaitFor(app, "matching destination");
            Assert.Contains("\"Found 2 matching destinations\"", app.Screen);
            // Rows 14 and 15 hold the results in distance order, nearest first.
            Assert.Contains("row 14: \"Stellenbosch Airfield\"  \"9.7nm\"", app.Screen);
            Assert.Contains("row 15: \"Morningstar Airfield\"  \"14.2nm\"", app.Screen);

            app.Do("click detailsDisclosure");
            Assert.Equal("Stellenbosch Airfield 9.7 nm Clubhouse restaurant open for breakfast and lunch, play area for children, Avgas.", app.Text("destinationBrowser"));
            app.Do("back");

            // A range of 0 asks for all of them.
            app.Do("row ListView 1");
            app.Do("type 0");
            app.Do("press Ok");
            app.Do("click Retrieve Destinations");
            WaitFor(app, "matching destination");
            Assert.Contains("\"Plettenberg Bay Airport\"", app.Screen);

            // Clearing removes every listed destination row.
            app.Do("click Clear Destinations");
            Assert.DoesNotContain("Airfield\"", app.Screen);

            // With the server disposed, a retrieval must raise an error prompt and leave an error
            // line in the list.
            server.Dispose();
            app.Do("click Retrieve Destinations");
            WaitFor(app, "Failed to retrieve data for destinations");
            app.Do("press OK");
            Assert.Contains("\"Error retrieving data for destinations...\"", app.Screen);
        }

        [Fact]
        public void TheDeviceIsReportedAtTheStartAfterAPacketIsEntered()
        {
            // The server gets its own temporary run folder, where devices.txt is written when a
            // device reports.
            string run = Directory.CreateTempSubdirectory("easycockpit-server").FullName;
            string reports = Path.Combine(run, "devices.txt");
            using var server = StandInServer.Start(0, null, run);
            // Not a using declaration: the app is disposed midway and restarted on the same device
            // folder.
            var app = StartApp(server);
            app.Do("click SettingsButton");
            app.Do("click Subscription Packet");
            app.Do("type ABCDEFGHIJKLMNOP");
            app.Do("press Ok");
            app.Do("back");
            app.Do("wait 1");
            // Nothing is reported during the run in which the packet was entered; the report comes
            // at the next start.
            Assert.False(File.Exists(reports));
            app.Dispose();

            using (var again = StartApp(server, app.DeviceFolder))
            {
                WaitFor(again, () => File.Exists(reports));
                Assert.DoesNotContain("Dialog:", again.Screen);
            }
            // Exactly one line, ending in the tab-separated version and platform.
            string report = Assert.Single(File.ReadAllLines(reports));
            Assert.EndsWith("\t1.0\tAndroid", report);

            // The versions are now recorded: no report.
            using (var third = StartApp(server, app.DeviceFolder))
            {
                third.Do("wait 1");
            }
            // Still one line, so the third start reported nothing.
            Assert.Single(File.ReadAllLines(reports));
        }

        [Fact]
        public void AnAirfieldsIndemnityLinkOpensItsFormOrTheGenericOne()
        {
            using var server = StandInServer.Start(0);
            using var app = StartApp(server);
            app.Do("click MoveToButton");
            app.Do("type search FASH");
            app.Do("click info_image");
            app.Do("click Indemnity");
            // The form is looked for off the screen's thread, and opened when it answers.
            WaitFor(app, () => SentIntents(app).EndsWith("StellenboschIndemnity.pdf }"));
            Assert.EndsWith("dat=http://licensing.indemnity-forms.example/IndemnityForms/StellenboschIndemnity.pdf }", SentIntents(app));

            // FAFK has no form of its own, so its Indemnity link opens the generic form.
            app.Do("back");
            app.Do("type search FAFK");
            app.Do("click info_image");
            app.Do("click Indemnity");
            WaitFor(app, () => SentIntents(app).EndsWith("GenericIndemnity.pdf }"));
            Assert.EndsWith("dat=http://licensing.indemnity-forms.example/IndemnityForms/GenericIndemnity.pdf }", SentIntents(app));
        }
    }
}
