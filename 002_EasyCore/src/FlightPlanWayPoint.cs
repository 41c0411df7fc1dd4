using EasyCore.Geography;
using System;
using System.Collections.Generic;
using System.IO;

namespace EasyCore
{
    /// <summary>
    /// A waypoint of the flight plan: a copy of the feature it was made from, plus the time it
    /// was passed. An ID starting with '+' keeps its own coordinates when the plan is loaded.
    /// </summary>
    public class FlightPlanWayPoint : IFeature
    {
        public FlightPlanWayPoint(IFeature feature)
        {
            ID = feature.ID ?? "";
            Name = feature.Name ?? "";
            Label = feature.Label ?? ID;
            Frequency = feature.Frequency ?? "";
            Lat = feature.Lat;
            Lon = feature.Lon;
            Height = feature.Height;
            LayerType = feature.LayerType;
        }

        public string ID { get; private set; }
        public string Name { get; private set; }
        public string Label { get; private set; }
        public string Frequency { get; private set; }
        public double Lat { get; private set; }
        public double Lon { get; private set; }
        public double Height { get; private set; }
        public LayerType LayerType { get; private set; }
        public DateTime UTCTimeOfPassing { get; set; }

        public GeoPoint Position
        {
            get { return new GeoPoint(Lon, Lat); }
        }

        public IEnumerable<GeoPoint> Points
        {
            get { return new List<GeoPoint> { Position }; }
        }

        /// <summary>
        /// Writes the record FlightPlan.Load reads: byte length and UTF-16 text of the ID, the same
        /// for the raw ID (the name), then lon, lat and altitude.
        /// </summary>
        public void Save(BinaryWriter writer)
        {
            WriteString(writer, ID);
            WriteString(writer, Name);
            writer.Write(Lon);
            writer.Write(Lat);
            writer.Write(Height);
        }

        private static void WriteString(BinaryWriter writer, string text)
        {
            writer.Write(text.Length * 2);
            writer.Write(text.ToCharArray());
        }
    }
}
