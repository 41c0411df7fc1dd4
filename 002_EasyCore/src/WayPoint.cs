/*
 * Describes a waypoint by ID, name and position, and keeps one shared list of known waypoints.
 * GetAllWaypoints builds the list on its first call and returns that same List on every later
 * call, so changes callers make to it persist for the rest of the program.
 */
using System.Collections.Generic;
using EasyCore.Geography;

namespace EasyCore
{
    public class WayPoint
    {
      public WayPoint(string id, string name)
      {
        ID = id;
        Name = name;
      }

      public WayPoint(string id, string name, double lon, double lat)
      {
        ID = id;
        Name = name;
        Position = new GeoPoint(lon, lat);
      }

      public WayPoint(string id, string name, GeoPoint position)
      {
        ID = id;
        Name = name;
        Position = position;
      }

      /// <summary>
      /// Example: "FACT - Cape Town International".
      /// </summary>
      public string FullDisplayName()
      {
        return ID + " - " + Name;
      }

      public string ID;
      public string Name;
      public GeoPoint Position;

      private static List<WayPoint> _allWaypoints;

      public static List<WayPoint> GetAllWaypoints()
      {
        // Entries built from only an ID and a name keep the default position, Lon 0 and Lat 0,
        // because GeoPoint is a struct.
        if (_allWaypoints == null)
          _allWaypoints = new List<WayPoint>
          {
              new WayPoint("FACT", "Cape Town International", 18.60849, -33.98640),
              new WayPoint("CB", "Cape Town Intl.", 18.57330, -33.87670),
              new WayPoint("RIV", "Robben Island", 18.36500, -33.80000),
              new WayPoint("ZUH", "Cape Point", 18.49000, -34.35330),
              new WayPoint("FASH", "Stellenbosch",18.80330, -33.97500),
              new WayPoint("FAJS", "OR Tambo International", 28.24333, -26.13500),
              new WayPoint("FALE", "King Shaka International", 31.12000, -29.61333),
              new WayPoint("FAAE", "Aberdeen (Cape)"),
              new WayPoint("FATP", "Bloemfontein (New Tempe)"),
              new WayPoint("FABP", "Black Rock"),
              new WayPoint("FLCO", "Chocha"),
              new WayPoint("FDNS", "Nsoko"),
              new WayPoint("FYOA", "Ondangwa"),
              new WayPoint("FYOP", "Opuwo")
          };
        return _allWaypoints;
      }
  }
}
