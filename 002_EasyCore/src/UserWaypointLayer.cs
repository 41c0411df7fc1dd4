/*
 * Map point layer that draws each user waypoint whose position lies inside the clip rectangle. It
 * subscribes to settings changes and applies the current settings once in the constructor.
 * Visible's setter discards the value and its getter returns true, so that handler does not change
 * what Visible reports.
 */
using EasyCore.Geography;

namespace EasyCore
{
    class UserWaypointLayer : ILayer
    {
        protected Map _parentMap;
        public UserWaypointLayer(Map parentMap)
        {
            LayerType = LayerType.UserWaypoints;

            _parentMap = parentMap;
            Settings s = Settings.GetInstance();
            s.SettingsChangeEvent += HandleSettingsChangeEvent;
            HandleSettingsChangeEvent(s);
        }

        private void HandleSettingsChangeEvent(Settings settings)
        {
            Visible = settings.LayerVisible(LayerType);
        }

        public LayerType LayerType { set; get; }

        public ShapeType ShapeType
        {
            get
            {
                return ShapeType.POINT;
            }
        }

        public bool Visible
        {
            set
            {
            }
            get
            {
                return true;
            }
        }

        public void Draw(GeoRect clipRect)
        {
            // Renderer must be assigned before Draw; each waypoint is tested on its own.
            foreach (UserWaypoint w in UserWaypoints.Instance().Waypoints())
            {
                // GeoPoint takes longitude first, then latitude.
                if (clipRect.Contains(new GeoPoint(w.Lon, w.Lat)))
                {
                    Renderer.Render(w);
                }
            }
        }

        public IRenderer Renderer { set; get; }
    }
}
