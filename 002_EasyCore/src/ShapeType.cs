/*
 * Geometry kinds a layer holds, numbered explicitly from 0 for none.
 */
namespace EasyCore
{
    public enum ShapeType
    {
        NONE = 0,
        POINT = 1,
        POLYLINE = 2,
        POLYGON = 3,
        POLYGON_WHOLE = 4
    }
}
