/*
 * Imports a KML path and a KMZ path into the FlightPlan singleton and checks the waypoints each
 * one creates. It also checks the return value and message for a file that has no line string.
 */
using System.IO.Compression;
using EasyCore;
using Xunit;

namespace EasyCockpit.Tests
{
    public class KmlUtilsTests
    {
        /// <summary>
        /// The coordinates are lon,lat,alt triples split by spaces and line breaks over two lines.
        /// The three points should become three waypoints.
        /// </summary>
        private const string Kml =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document><Placemark><name>Route</name><LineString>\n" +
            "  <coordinates>\n    18.6017,-33.9715,46 18.4167,-33.9333,300\n    18.3667,-34.3500,300\n  </coordinates>\n" +
            "</LineString></Placemark></Document></kml>\n";

        private readonly string _folder;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temp folder. The
        /// shared Map and Controller exist before any import.
        /// </summary>
        public KmlUtilsTests()
        {
            TestMap.Instance();
            _folder = Directory.CreateTempSubdirectory("easycockpit-kml").FullName;
        }

        /// <summary>
        /// Waypoints are named +WP1 onward in file order. The first KML value of each triple lands
        /// in Lon.
        /// </summary>
        private static void AssertPlanIsTheLineString()
        {
            FlightPlan plan = FlightPlan.Instance();
            Assert.Equal(new[] { "+WP1", "+WP2", "+WP3" }, plan.WayPoints().Select(w => w.ID));
            Assert.Equal(18.6017, plan.WayPointForIndex(0).Lon);
            Assert.Equal(-33.9715, plan.WayPointForIndex(0).Lat);
            Assert.Equal(-34.35, plan.WayPointForIndex(2).Lat);
        }

        [Fact]
        public void KmlAndKmzLineStringsBecomeTheFlightPlan()
        {
            string kml = Path.Combine(_folder, "Route.kml");
            File.WriteAllText(kml, Kml);
            string message = "";
            // A return of 1 means a path was imported, and the message reports how many waypoints
            // it made.
            Assert.Equal(1, KmlUtils.ReadKMLLineString(kml, ref message));
            AssertPlanIsTheLineString();
            Assert.Contains("3 waypoints", message);

            // The plan is cleared so the three waypoints checked next can only come from the KMZ.
            FlightPlan.Instance().Clear();
            string kmz = Path.Combine(_folder, "Route.kmz");
            // A KMZ is a zip holding doc.kml. The writer is disposed before the archive, so the
            // entry is flushed before the zip is closed.
            using (ZipArchive archive = ZipFile.Open(kmz, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("doc.kml").Open()))
            {
                writer.Write(Kml);
            }
            message = "";
            Assert.Equal(1, KmlUtils.ReadKMLLineString(kmz, ref message));
            AssertPlanIsTheLineString();
        }

        [Fact]
        public void FileWithoutLineStringImportsNothing()
        {
            string kml = Path.Combine(_folder, "Points.kml");
            File.WriteAllText(kml, "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Placemark><Point><coordinates>18.6,-33.9</coordinates></Point></Placemark></kml>");
            string message = "";
            // A file holding only a Point returns 0 and names the file in its message.
            Assert.Equal(0, KmlUtils.ReadKMLLineString(kml, ref message));
            Assert.Equal("No line string (path) found in Points.kml.", message);
        }
    }
}
