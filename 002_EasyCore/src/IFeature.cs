/*
 * Read-only map feature: identifiers and text, a location with height, its layer type and its
 * shape's points.
 */
using EasyCore.Geography;
using System.Collections.Generic;

namespace EasyCore
{ 
    public interface IFeature
    {
        string ID { get; }
        string Name { get; }
        string Label { get; }

        string Frequency { get; }

        double Lat { get; }
        double Lon { get; }
        double Height { get; }
        LayerType LayerType { get; }
        IEnumerable<GeoPoint> Points { get; }
    }

}
