/*
 * Creates renderers for a given layer and shape type. It also creates database-backed features
 * over an SQLite connection, either from full field values or from only a database id.
 */
using EasyCore.Geography;
using Microsoft.Data.Sqlite;

namespace EasyCore
{
    public interface IRendererFactory
    {
        IRenderer CreateRenderer(LayerType layerType, ShapeType shapeType);
        DBFeature CreateResourceCachingDBFeature(SqliteConnection mapConnection, int dbId,
                                                 string name, double lat, double lon,
                                                 string ident,
                                                 LayerType layerType = LayerType.Unknown, double height = -1.0,
                                                 string frequency = null);
        DBFeature CreateResourceCachingDBFeature(SqliteConnection mapConnection, int dbId);
    }
}
