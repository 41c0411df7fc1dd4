using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using EasyCore.Geography;

namespace EasyCore
{
    /// <summary>
    /// Turns the line string (path) of a Google Earth .kml file, or of the .kml inside a .kmz
    /// archive, into the current flight plan.
    /// </summary>
    public static class KmlUtils
    {
        /// <summary>
        /// The first line string with at least two coordinates replaces the current flight plan,
        /// one waypoint per coordinate, named "+WP1", "+WP2", ... (the '+' keeps their own
        /// positions when the plan is loaded again); altitudes are ignored. Returns the number of
        /// plans imported, 1 or 0; message says what was imported, or why nothing was.
        /// </summary>
        public static int ReadKMLLineString(string fullPath, ref string message)
        {
            string fileName = Path.GetFileName(fullPath);
            XDocument document;
            try
            {
                document = LoadDocument(fullPath);
            }
            catch (Exception e)
            {
                message = string.Format("Unable to read {0}: {1}", fileName, e.Message);
                return 0;
            }

            // Elements are matched by local name, so any KML namespace version is accepted.
            List<GeoPoint> points = document.Descendants()
                .Where(element => element.Name.LocalName == "LineString")
                .Select(lineString => ParseCoordinates(lineString.Elements().FirstOrDefault(element => element.Name.LocalName == "coordinates")))
                .FirstOrDefault(coordinates => coordinates.Count >= 2);

            if (points == null)
            {
                message = string.Format("No line string (path) found in {0}.", fileName);
                return 0;
            }

            FlightPlan flightPlan = FlightPlan.Instance();
            flightPlan.Clear();
            for (int i = 0; i < points.Count; i++)
            {
                flightPlan.AddWayPoint(new FlightPlanWayPoint(new BasicFeature("+WP" + (i + 1), points[i].Lon, points[i].Lat, "")));
            }

            message = string.Format("A flight plan of {0} waypoints has been imported from {1}.", points.Count, fileName);
            return 1;
        }

        /// <summary>
        /// A .kmz is a zip archive; its first .kml entry is read.
        /// </summary>
        private static XDocument LoadDocument(string fullPath)
        {
            if (!fullPath.EndsWith(".kmz", StringComparison.OrdinalIgnoreCase))
            {
                return XDocument.Load(fullPath);
            }

            using (ZipArchive archive = ZipFile.OpenRead(fullPath))
            {
                ZipArchiveEntry entry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".kml", StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    throw new InvalidDataException("the archive holds no .kml file");
                }

                using (Stream stream = entry.Open())
                {
                    return XDocument.Load(stream);
                }
            }
        }

        /// <summary>
        /// KML coordinates are "lon,lat[,alt]" tuples separated by white space; tuples that don't
        /// parse are skipped.
        /// </summary>
        private static List<GeoPoint> ParseCoordinates(XElement coordinates)
        {
            var points = new List<GeoPoint>();
            if (coordinates == null)
            {
                return points;
            }

            foreach (string tuple in coordinates.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = tuple.Split(',');
                if (parts.Length >= 2 &&
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon) &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat))
                {
                    points.Add(new GeoPoint(lon, lat));
                }
            }

            return points;
        }
    }
}
