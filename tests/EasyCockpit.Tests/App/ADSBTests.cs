using System.Diagnostics;
using System.Net.Sockets;
using SkiaSharp;
using Xunit;

namespace EasyCockpit.Tests
{
    /// <summary>
    /// ADS-B traffic (GDL90 over UDP :4000) on the map, in the traffic screen and in the details.
    /// Without SIM or GPS the aircraft stands at FACT (18.6087 E, 33.9873 S) at 0 ft, north up.
    /// </summary>
    public class ADSBTests
    {
        // The symbol colours of ADSBLayerCanvas: plain traffic, and traffic close enough to warn.
        static int Plain(string png) => StartTests.Pixels(png, 40, 40, 40);
        static int Close(string png) => StartTests.Pixels(png, 230, 20, 20);

        static string Png(HostApp app, string name)
        {
            // The map is drawn again on the next tick of the 1 Hz timer; a busy machine can delay it.
            app.Do("wait 2");
            string png = Path.Combine(app.DeviceFolder, name);
            app.Do("png " + png);
            return png;
        }

        /// <summary>
        /// The top left corner of the pixels that have the close-traffic colour.
        /// </summary>
        static (int X, int Y) CloseTopLeft(string png)
        {
            using var bitmap = SKBitmap.Decode(png);
            int x = int.MaxValue, y = int.MaxValue;
            for (int j = 0; j < bitmap.Height; j++)
                for (int i = 0; i < bitmap.Width; i++)
                    if (bitmap.GetPixel(i, j) == new SKColor(230, 20, 20))
                    {
                        x = Math.Min(x, i);
                        y = Math.Min(y, j);
                    }
            return (x, y);
        }

        static void Set(HostApp app, string row, string value)
        {
            string line = app.Screen.Split('\n').First(l => l.Contains("\"" + row));
            string index = line.Trim().Split(' ', ':')[1];
            if (value == null)
            {
                app.Do("click value_text " + index);
                return;
            }
            app.Do("row ListView " + index);
            app.Do("type " + value);
            app.Do("press Ok");
        }

        static string[] Listed(HostApp app) => app.Screen.Split('\n').Where(l => l.Contains("\"ZS")).ToArray();

        [Fact]
        public void TrafficShowsOnTheMapWithItsVectorAndATapGivesItsDetails()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            // The address holds a flag byte, which travels escaped.
            app.Do("adsb 7EABC1 -33.98 18.61 500 120 90 640 ZSNEAR");
            string png = Png(app, "traffic.png");
            int withVector = Close(png);
            Assert.True(withVector > 300, "the close target is highlighted");

            var (x, y) = CloseTopLeft(png);
            app.Do($"tap {x + 20} {y + 20}");
            Assert.Contains("row 0: \"ADS-B Traffic\"", app.Screen);
            Assert.Contains("\"ZSNEAR  \"  \"500ft  640fpm  120kt  090°\"", app.Screen);
            app.Do("row ListView 1");
            Assert.Contains("Activity: WaypointDetails \"ADS-B Traffic Data\"", app.Screen);
            Assert.Contains("\"Call Sign\"  \"ZSNEAR  \"", app.Screen);
            Assert.Contains("\"Altitude (ft)\"  \"500\"", app.Screen);
            Assert.Contains("\"Ground Speed (kt)\"  \"120\"", app.Screen);
            Assert.Contains("\"Ground Track\"  \"090°\"", app.Screen);
            app.Do("back");

            // The ADS-B screen has no caller; started by its class, it lists the targets on the next tick.
            app.Do("start ADSBDialog");
            app.Do("wait 2");
            Assert.Equal(new[] { "  row 6: \"ZSNEAR  \"  \"500\"  \"640\"  \"120\"  \"090°\"" }, Listed(app));
            // A cleared filter is left as it was when the screen goes.
            Set(app, "Max Horizontal Range", "");
            app.Do("back");
            app.Do("start ADSBDialog");
            Assert.Contains("\"Max Horizontal Range (nm)\"  \"15\"", app.Screen);
            app.Do("back");

            // Standing still, the target has no vector.
            app.Do("adsb 7EABC1 -33.98 18.61 500 0 90 640 ZSNEAR");
            Assert.True(Close(Png(app, "still.png")) < withVector - 100, "the one-minute vector");
        }

        [Fact]
        public void TheFiltersHideTrafficOnlyCloseTrafficWarnsBadFramesAreIgnoredAndOldReportsGo()
        {
            using var app = new HostApp();
            app.Do("press Cancel SIM");
            string png = Png(app, "none.png");
            int none = Plain(png), close = Close(png);

            // 2 nm away at 1500 ft, and 0.6 nm away but 2000 ft above: shown, neither warns.
            app.Do("adsb 00ABC2 -33.954 18.6087 1500 0 0 0 ZSTWO");
            app.Do("adsb 00ABC3 -33.9873 18.62 2000 0 0 0 ZSABOVE");
            png = Png(app, "two.png");
            int two = Plain(png);
            Assert.True(two > none + 200, "the two targets");
            Assert.Equal(close, Close(png));

            // 17 nm away, and 5000 ft above: outside the filters of 15 nm and 3500 ft.
            app.Do("adsb 00ABC4 -33.70 18.6087 1500 0 0 0 ZSFAR");
            app.Do("adsb 00ABC5 -33.92 18.6087 5000 0 0 0 ZSHIGH");
            var lastReport = Stopwatch.StartNew();
            Assert.Equal(two, Plain(Png(app, "filtered.png")));

            app.Do("click SettingsButton");
            Set(app, "Max Horizontal Range", "30");
            Set(app, "Max Vertical Range", "6000");
            app.Do("back");
            Assert.True(Plain(Png(app, "all.png")) > two + (two - none) / 2, "the two targets outside the default filters");

            app.Do("click SettingsButton");
            Set(app, "Display ADS-B Traffic", null);
            app.Do("back");
            Assert.Equal(none, Plain(Png(app, "off.png")));

            // Frames with a bad checksum change nothing: neither a known target nor a new one.
            app.Do("start ADSBDialog");
            using (var udp = new UdpClient())
            {
                foreach (byte[] frame in new[] { EasyCockpit.Host.Gdl90.TrafficFrame(0xABC2, -33.954, 18.6087, 9000, 0, 0, 0, "ZSTWO"), EasyCockpit.Host.Gdl90.TrafficFrame(0xABC6, -33.95, 18.6, 1500, 0, 0, 0, "ZSBAD") })
                {
                    frame[29] ^= 0x01;
                    udp.Send(frame, frame.Length, "127.0.0.1", 4000);
                }
            }
            app.Do("wait 1");
            string[] listed = Listed(app);
            Assert.Equal(4, listed.Length);
            Assert.Contains(listed, l => l.Contains("\"ZSTWO   \"  \"1500\""));

            // Reports go once they are 30 s old (flushed at most every 15 s).
            while (Listed(app).Length > 0 && lastReport.Elapsed.TotalSeconds < 50)
            {
                app.Do("wait 1");
            }
            Assert.Empty(Listed(app));
            Assert.InRange(lastReport.Elapsed.TotalSeconds, 29, 50);
        }
    }
}
