/*
 * Builds an Android Path through the database feature's points in lon, lat units, once, and hands
 * out that same Path object to every caller until setting ClosePolygon to a different value clears
 * it. Because the path holds geographic rather than device units, panning or zooming never calls
 * for a rebuild.
 */
using EasyCore;
using EasyCore.Geography;
using Microsoft.Data.Sqlite;
using Path = Android.Graphics.Path;

namespace Canvas2DRenderer
{
    /// <summary>
    /// A database feature that keeps its points as a Canvas path in geographic units (x = lon,
    /// y = lat), built on first use and rebuilt only when ClosePolygon changes.
    /// </summary>
    public class DBFeatureCanvas : DBFeature
    {
        private Path _cachedPath;
        private bool _closePolygon;

        public DBFeatureCanvas(SqliteConnection mapConnection, int dbId)
            : base(mapConnection, dbId)
        {
        }

        public DBFeatureCanvas(SqliteConnection mapConnection, int dbId, string name, double lat, double lon, string ident, LayerType layerType, double height, string frequency)
            : base(mapConnection, dbId, name, lat, lon, ident, layerType, height, frequency)
        {
        }

        public bool ClosePolygon
        {
            set
            {
                // Setting the value it already has keeps the cached path; a real change drops it,
                // so the next read rebuilds with or without the closing edge.
                if (value != _closePolygon)
                {
                    _closePolygon = value;
                    _cachedPath = null;
                }
            }
        }

        public Path CachedPath
        {
            get
            {
                if (_cachedPath == null)
                {
                    Path path = new Path();
                    bool isFirst = true;
                    // Points always yields at least one point, so the first one starts the path
                    // with MoveTo; a point feature gives a path holding only its own position.
                    foreach (GeoPoint geoPt in Points)
                    {
                        if (isFirst)
                        {
                            path.MoveTo((float)geoPt.Lon, (float)geoPt.Lat);
                            isFirst = false;
                        }
                        else
                        {
                            path.LineTo((float)geoPt.Lon, (float)geoPt.Lat);
                        }
                    }

                    if (_closePolygon)
                    {
                        path.Close();
                    }
                    _cachedPath = path;
                }
                return _cachedPath;
            }
        }
    }
}
