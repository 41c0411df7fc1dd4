using EasyCore.Geography;
using System.Collections.Generic;

namespace EasyCore
{
    /// <summary>
    /// A feature held only in memory: a named point with an optional frequency. The label is the
    /// ID, or the name when the ID is empty.
    /// </summary>
    public class BasicFeature : IFeature
    {
        public BasicFeature(string id, double lon, double lat, string frequency)
            : this(id, lon, lat, LayerType.Unknown, id, frequency ?? "")
        {
        }

        public BasicFeature(string id, double lon, double lat, LayerType layerType, string name, string frequency = "")
        {
            ID = id ?? "";
            Name = name ?? "";
            Label = ID.Length > 0 ? ID : Name;
            Lon = lon;
            Lat = lat;
            LayerType = layerType;
            Frequency = frequency ?? "";
            Height = -1.0;
        }

        public string ID { get; protected set; }
        public string Name { get; protected set; }
        public string Label { get; protected set; }
        public string Frequency { get; protected set; }
        public double Lat { get; protected set; }
        public double Lon { get; protected set; }
        public double Height { get; protected set; }
        public LayerType LayerType { get; protected set; }

        public IEnumerable<GeoPoint> Points
        {
            get { return new List<GeoPoint> { new GeoPoint(Lon, Lat) }; }
        }
    }
}
