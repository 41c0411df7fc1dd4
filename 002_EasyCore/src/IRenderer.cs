/*
 * Holds a projection together with pen, second pen, fill, stripe pattern, polygon, text, label,
 * backdrop and point settings, alongside a Render call for a single feature. All of these settings
 * are read-write, so callers can configure the state before rendering.
 */
using EasyCore.Geography;

namespace EasyCore
{
    public interface IRenderer
    {
        IProjection Projection { get; set; }
        void Render(IFeature feature);

        ColorARGB PenColor { get; set; }
        double PenWidth { get; set; }
        float[] DashPattern { get; set; }

        ColorARGB PenColor2 { get; set; }
        double PenWidth2 { get; set; }

        ColorARGB FillColor { get; set; }

        double PatternCellSize { get; set; }
        double PatternStripePercentage { get; set; }
        double PatternAngleInDegrees { get; set; }
        ColorARGB PatternStripeColor { get; set; }

        bool ClosePolygons { get; set; }
        bool FillPolygons { get; set; }
        bool OutlinePolygons { get; set; }
        bool FillPattern { get; set; }

        ColorARGB TextColor { get; set; }
        float TextSize { get; set; }

        LabelLocations LabelLocation  { get; set; }

        // Contrast box for text
        bool UseLabelBackdrop { get; set;  }
        ColorARGB LabelBackdropColor { get; set; }

        double PointRadius { get; set;  }

        Dimensions GeomSize { get; set;  }
    }
}
