/*
 * Builds the sorted list of waypoint entries for the finder and keeps it in static fields. Later
 * finder screens reuse that list until the map changes, an update is requested, or the visible
 * navaid layers differ. Favorites sit at the top in their own sorted block. The other navaids
 * follow, each listed under its label and, where the name differs, again under its name.
 */
using System.Collections.Generic;
using EasyCore;

namespace EasyCockpitAndroid
{
    internal class DataSource
    {
        /// <summary>
        /// Makes sure the map-change handler is attached once per process rather than once per
        /// finder screen.
        /// </summary>
        static bool _init;
        private static List<WaypointDisplayItem> _cachedWaypoints;
        private static LayerType _cachedNavAidLayers;

        public List<WaypointDisplayItem> WaypointsDisplayList;
        public List<WaypointDisplayItem> FilteredResults;
        
        public DataSource()
        {
            if (!_init)
            {
                _init = true;
                
                Controller.Instance().MapChanged += MapChangedHandler;
            }
            
            FilteredResults = new List<WaypointDisplayItem>();
            
            Settings settings = Settings.GetInstance();
            
            // Reuse needs all three conditions: no pending update request, an existing cache, and
            // the same visible navaid layers as when the cache was built.
            if (!settings.UpdateWaypointFinderRequest && (_cachedWaypoints != null) && ((settings.VisibleLayers & LayerType.NavAids) == _cachedNavAidLayers))
            {
                WaypointsDisplayList = _cachedWaypoints;
                return;
            }

            settings.UpdateWaypointFinderRequest = false;
            _cachedNavAidLayers = settings.VisibleLayers & LayerType.NavAids;

            _cachedWaypoints = new List<WaypointDisplayItem>();
            
            int favOffset = 0;

            settings.RefreshWaypointFavorites();

            foreach (IFeature navAid in Controller.Instance().Map.NavaidFeatures(LayerType.NavAids, true))
            {
                if (!settings.IsWaypointFavorite(navAid))
                {
                    _cachedWaypoints.Add(new WaypointDisplayItem {FirstField = navAid.Label, SecondField = navAid.Name, _feature = navAid});
                    
                    // A second entry keyed by name lets search and quick scroll find the navaid by
                    // either field. For example, label "EGLL" with name "Heathrow" gives two rows.
                    if ((navAid.Label != navAid.Name) && (navAid.Name.Length > 0))
                    {
                        _cachedWaypoints.Add(new WaypointDisplayItem {FirstField = navAid.Name, SecondField = navAid.Label, _feature = navAid});
                    }
                }
                else // sort the favorites into it's own list and sort with an offset
                {
                    // Inserting at favOffset keeps every favorite ahead of all other entries;
                    // favorites get only the label row.
                    _cachedWaypoints.Insert(favOffset, new WaypointDisplayItem {FirstField = navAid.Label, SecondField = navAid.Name, _feature = navAid});
                    favOffset++;
                }
            }

            // The two ranges are sorted separately so the favorites stay on top, with each block
            // ordered by its first field.
            _cachedWaypoints.Sort(0, favOffset, null);
            _cachedWaypoints.Sort(favOffset, _cachedWaypoints.Count - favOffset, null);
            
            WaypointsDisplayList = _cachedWaypoints;
        }

        public static void MapChangedHandler(Map newMap)
        {
            // Clearing the cache forces the next DataSource to rebuild from the new map.
            _cachedWaypoints = null;
        }
    }
}
