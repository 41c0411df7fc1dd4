/*
 * Contract for converting geographic points to plane points and back.
 */
namespace EasyCore.Geography
{
     public interface IProjection
    {
        Point Project(GeoPoint geoPoint);
        GeoPoint InverseProjection(Point point);
    }
}
