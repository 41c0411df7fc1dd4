/*
 * Builds the core Map once, lazily, from SQLite databases created in a temp folder from the SQL
 * scripts in Data. It then installs that Map as the Controller's map. The same object serves as
 * both display and renderer factory, and every layer and renderer it creates draws nothing. The
 * assembly attribute stops tests running in parallel, because Map, Controller, Settings, Warnings
 * and FlightPlan are shared singletons.
 */
using EasyCore;
using EasyCore.Geography;
using Microsoft.Data.Sqlite;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EasyCockpit.Tests
{
    /// <summary>
    /// The core's Map over databases made from the shipped sample SQL, with a display that draws
    /// nothing; it becomes the Controller's map.
    /// </summary>
    public class TestMap : IDisplay, IRendererFactory
    {
        /// <summary>
        /// Data is copied next to the test assembly, so it is found wherever the tests run.
        /// </summary>
        public static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "Data");
        /// <summary>
        /// Cached for the whole run. Without the parallelization switch, two tests could build it
        /// at once.
        /// </summary>
        private static Map _map;

        public static Map Instance()
        {
            if (_map == null)
            {
                // Every run builds fresh databases in a new temp folder, so tests never change the
                // shipped files.
                string folder = Directory.CreateTempSubdirectory("easycockpit").FullName;
                string nav = CreateDatabase("NavData.sql", folder);
                var display = new TestMap();
                _map = new Map(display, display, new EquiRectangularProjection(), "Data Source=" + nav, "", "Data Source=" + CreateDatabase("TopoData.sql", folder),
                               "Data Source=" + CreateDatabase("EasyCockpitDEM.sql", folder), "Test", () => false);
                // Code that reaches the map through the Controller sees this instance.
                Controller.Instance().Map = _map;
            }
            return _map;
        }

        public static string CreateDatabase(string sqlFile, string folder)
        {
            // For example, NavData.sql becomes NavData.db in the given folder.
            string path = Path.Combine(folder, Path.ChangeExtension(sqlFile, ".db"));
            EasyCockpit.Host.Session.InstallDatabase(Path.Combine(DataFolder, sqlFile), path);
            return path;
        }

        /// <summary>
        /// A fixed 400 x 400 pixel surface gives projection code a real size to work with.
        /// </summary>
        public int WidthInPixels => 400;
        public int HeightInPixels => 400;
        public void PreRender() { }
        public void PostRender() { }
        public void Clear(ColorARGB color) { }
        public void ApplyMainProjection() { }
        public NavStatsLayer CreateNavStatsLayer() => new NoNavStats();
        public DEMLayer CreateDEMLayer(Map parentMap) => new NoDEM(parentMap);
        public RadarSatelliteLayer CreateRadarLayer(Map parentMap) => new NoImage(parentMap);
        public RadarSatelliteLayer CreateSatelliteLayer(Map parentMap) => new NoImage(parentMap);
        public ForecastLayer CreateForecastLayer(Map parentMap) => new NoForecast(parentMap);
        public ADSBLayer CreateADSBLayer(Map parentMap) => new NoTraffic(parentMap);

        public IRenderer CreateRenderer(LayerType layerType, ShapeType shapeType)
        {
            // Every layer and shape type gets the same renderer: two point renderers, each
            // wrapping an empty MultiRenderer.
            var renderer = new MultiRenderer();
            renderer.Add(new MultiFeaturePointRenderer(new MultiRenderer()));
            renderer.Add(new MultiFeaturePointRenderer(new MultiRenderer()));
            return renderer;
        }

        /// <summary>
        /// Plain DBFeature objects stand in for the caching variant, so features always read
        /// straight from the database.
        /// </summary>
        public DBFeature CreateResourceCachingDBFeature(SqliteConnection mapConnection, int dbId, string name, double lat, double lon, string ident, LayerType layerType = LayerType.Unknown, double height = -1, string frequency = null)
            => new DBFeature(mapConnection, dbId, name, lat, lon, ident, layerType, height, frequency);

        public DBFeature CreateResourceCachingDBFeature(SqliteConnection mapConnection, int dbId) => new DBFeature(mapConnection, dbId);

        class NoNavStats : NavStatsLayer { public override void Draw(GeoRect clipRect) { } }
        class NoDEM : DEMLayer { public NoDEM(Map map) : base(map) { } public override void Draw(GeoRect clipRect) { } }
        /// <summary>
        /// Internal so MapDataTests can call OpenInputFile on a radar-type layer.
        /// </summary>
        internal class NoImage : RadarSatelliteLayer { public NoImage(Map map) : base(map, ImageType.RADAR) { } public override void Draw(GeoRect clipRect) { } }
        class NoForecast : ForecastLayer { public NoForecast(Map map) : base(map) { } public override void Draw(GeoRect clipRect) { } }
        class NoTraffic : ADSBLayer
        {
            public NoTraffic(Map map) : base(map) { }
            public override void DrawTrafficSymbol(double lon, double lat, double projectedLon, double projectedLat, int? altDiff, double trackAngle, int vsIndicator, bool warning) { }
        }
    }
}
