using EasyCore.Geography;

namespace EasyCore
{ 
    /// <summary>
    /// Abstracts the drawing surface. Each frame brackets all drawing between PreRender and
    /// PostRender, and the layer factories let each platform supply its own layer types.
    /// </summary>
    public interface IDisplay
    {
        int WidthInPixels { get; }
        int HeightInPixels { get; }

        void PreRender();   // Any work to be done on display before anything else is rendered
        void PostRender(); // Any clean up to be done after rendering to display is finished

        void Clear(ColorARGB color);

    

        void ApplyMainProjection();

        NavStatsLayer CreateNavStatsLayer();

        DEMLayer CreateDEMLayer(Map parentMap);
        RadarSatelliteLayer CreateRadarLayer(Map parentMap);
        RadarSatelliteLayer CreateSatelliteLayer(Map parentMap);
        ForecastLayer CreateForecastLayer(Map parentMap);
        ADSBLayer CreateADSBLayer(Map parentMap);
    }
}
