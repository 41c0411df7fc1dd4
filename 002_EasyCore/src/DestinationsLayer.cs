using EasyCore.Geography;
using System.Collections.Generic;
using System.Linq;

namespace EasyCore
{
    /// <summary>
    /// Draws the retrieved destinations: a line from the aircraft to each one through the first
    /// sub-renderer of the layer's MultiRenderer, and the destinations through its
    /// MultiFeaturePointRenderer.
    /// </summary>
    public class DestinationsLayer : ILayer
    {
        protected Map _parentMap;
        public DestinationsLayer(LayerType layerType, Map parentMap)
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
        /// Always visible, as the flight plan's layer: no Map Options switch sets this layer's bit.
        /// </summary>
        public bool Visible { set { } get { return true; } }

        public void Draw(GeoRect clipRect)
        {
            List<DestinationsData.DestDataType> destinations = DestinationsData.Instance().DestinationsList.ToList();
            if (destinations.Count == 0)
            {
                return;
            }
            GeoPoint aircraft = MotionData.Instance().Position;
            var lines = new List<GeoPoint>();
            foreach (var destination in destinations)
            {
                lines.Add(aircraft);
                lines.Add(new GeoPoint(destination.Lon, destination.Lat));
            }
            ((Renderer as MultiRenderer).RendererAt(1) as MultiFeaturePointRenderer).SetMultiFeatures(destinations);
            Renderer.Render(new TrackFeature(lines));
        }

        public IRenderer Renderer { set; get; }
    }
}
