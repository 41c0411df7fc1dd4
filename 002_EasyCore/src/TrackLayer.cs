/*
 * Map layer that draws a recorded track as a polyline. A TrackCurrent layer draws the track being
 * recorded now, and a TrackOther layer draws the track loaded from the file named in settings. Any
 * other layer type draws nothing. Visible changes only when a settings change event fires.
 * TrackFeature wraps a list of points as a feature; only its Points carry data.
 */
using EasyCore.Geography;

namespace EasyCore
{
    public class TrackLayer : ILayer
    {
        protected Map _parentMap;
        public TrackLayer(LayerType layerType, Map parentMap)
        {
            LayerType = layerType;
            _parentMap = parentMap;
            // The Settings singleton keeps a reference to this handler, so the layer stays
            // reachable while Settings is. Visible is not set here and stays false until the first
            // change event.
            Settings.GetInstance().SettingsChangeEvent += HandleSettingsChangeEvent;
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
                return ShapeType.POLYLINE;
            }
        }

        public bool Visible { set; get; }

        public void Draw(GeoRect clipRect)
        {
            // clipRect is not used here; Renderer must be assigned before Draw is called.
            if (LayerType == LayerType.TrackCurrent)
            {
                Renderer.Render(EasyCore.TrackRecording.Instance().GetCurrentTrackFeature());
            }
            else if (LayerType == LayerType.TrackOther)
            {
                IFeature trackFeature = RecordedTrack.Instance().GetRecordedTrackFeature(Settings.GetInstance().OtherTrackFile);
                // A null feature for the other track is skipped rather than rendered.
                if (trackFeature != null)
                    Renderer.Render(trackFeature);
            }
        }

        public IRenderer Renderer { set; get; }
    }

    // Dummy class to support recorded track as a feature
    class TrackFeature : IFeature
    {
        private List<GeoPoint> _fixes;
        /// <summary>
        /// Keeps the caller's list reference, so points added to that list later appear in Points.
        /// </summary>
        public TrackFeature(List<GeoPoint> fixes)
        {
            _fixes = fixes;
        }
        /// <summary>
        /// Apart from Points, these properties are never assigned and keep their defaults;
        /// Frequency returns an empty string.
        /// </summary>
        public string Name { get; protected set; }
        public string ID { get; protected set; }
        public string Label { get; protected set; }
        public string Frequency { get { return ""; } }
        public double Lat { get; protected set; }
        public double Lon { get; protected set; }
        public double Height { get; protected set; }
        public LayerType LayerType { get; protected set; }

        public IEnumerable<GeoPoint> Points { get { return _fixes; } }
    }
}
