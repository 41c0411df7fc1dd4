/*
 * Drives the app through a HostApp. It checks the start screen and flies the demo plan for a few
 * seconds. It then draws the map to a PNG and counts pixels of known colours, and restarts on the
 * same device folder to see a changed range kept. Pixels and Number are also used by other test
 * classes.
 */
using System.Globalization;
using SkiaSharp;
using Xunit;

namespace EasyCockpit.Tests
{
    public class StartTests
    {
        /// <summary>
        /// How many pixels of the drawing have exactly this colour.
        /// </summary>
        public static int Pixels(string png, byte r, byte g, byte b)
        {
            using var bitmap = SKBitmap.Decode(png);
            // Compares red, green and blue only, so alpha is ignored; a blended edge pixel counts
            // only if it matches exactly.
            return bitmap.Pixels.Count(p => p.Red == r && p.Green == g && p.Blue == b);
        }

        public static double Number(string text)
        {
            // Keeps only digits and dots, so "12.3 nm" gives 12.3; a minus sign is lost, and text
            // with no digit throws.
            return double.Parse(new string(text.Where(c => char.IsDigit(c) || c == '.').ToArray()), CultureInfo.InvariantCulture);
        }

        [Fact]
        public void TheAppOpensOnItsMapAndFliesTheDemoPlan()
        {
            using var app = new HostApp();
            Assert.Contains("Dialog: \"Running in Simulation Mode\"", app.Screen);
            Assert.Contains("#LabelRange \"20 nm\"", app.Screen);

            app.Do("press Demo");
            app.Do("wait 3");
            double distance = Number(app.Text("ItemDataText2"));
            app.Do("wait 4");
            Assert.Equal("CALT", app.Text("ItemDataText1"));
            Assert.Equal("200 kts", app.Text("ItemDataText3"));
            // The distance read 4 s after the first must be smaller, so the aircraft is closing on
            // CALT.
            Assert.True(Number(app.Text("ItemDataText2")) < distance);

            string png = Path.Combine(app.DeviceFolder, "map.png");
            app.Do("png " + png);
            Assert.True(Pixels(png, 0x00, 0x4d, 0xff) > 10000, "the sea");
            Assert.True(Pixels(png, 0x62, 0x62, 0xba) > 100, "the CTR's boundary");
            Assert.True(Pixels(png, 0xad, 0xcb, 0x3a) > 100, "Robben Island");
            Assert.True(Pixels(png, 0xff, 0xff, 0xff) > 1000, "the plan's line and labels");

            // Settings are kept when the app returns from Map Options, and found at the next start.
            app.Do("click RangeUp");
            string range = app.Text("LabelRange");
            Assert.NotEqual("20 nm", range);
            app.Do("click LayersButton");
            app.Do("back");
            app.Dispose();
            // The first app is disposed before this one opens the same DeviceFolder, so its
            // settings have been written and are read at start.
            using var again = new HostApp(app.DeviceFolder);
            again.Do("wait 1.5");
            Assert.Equal(range, again.Text("LabelRange"));
        }
    }
}
