using EasyCore.Geography;
using System.Collections.Generic;
using System.Linq;

namespace EasyCore
{
    /// <summary>
    /// Draws the flight plan: the route line through the first sub-renderer of the layer's
    /// MultiRenderer and the waypoints through its MultiFeaturePointRenderer.
    /// </summary>
    public class FlightPlanLayer : ILayer
    {
        protected Map _parentMap;
        public FlightPlanLayer(LayerType layerType, Map parentMap)
        {
            LayerType = layerType;
            _parentMap = parentMap;
        }

        public LayerType LayerType { set; get; }

        public ShapeType ShapeType
        {
            get
            {
                return ShapeType.POLYLINE;
            }
        }

        /// <summary>
        /// Always visible: no Map Options switch sets the flight plan's layer bit, so following
        /// VisibleLayers would hide the plan after the first visit there.
        /// </summary>
        public bool Visible { set { } get { return true; } }

        public void Draw(GeoRect clipRect)
        {
            List<FlightPlanWayPoint> wayPoints = FlightPlan.Instance().WayPointList;
            if (wayPoints.Count == 0)
            {
                return;
            }
            ((Renderer as MultiRenderer).RendererAt(1) as MultiFeaturePointRenderer).SetMultiFeatures(wayPoints);
            Renderer.Render(new TrackFeature(wayPoints.Select(w => w.Position).ToList()));
        }

        public IRenderer Renderer { set; get; }
    }
}
