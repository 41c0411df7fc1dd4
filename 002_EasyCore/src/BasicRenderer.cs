/*
 * Groups pen, second pen, fill, text, label, point-size and stripe-pattern settings as plain
 * overridable properties, leaving only Render(IFeature) for subclasses to implement. Nothing here
 * reads these settings; a caller assigns them and then calls Render for each feature.
 */
using EasyCore.Geography;

namespace EasyCore;

public abstract class BasicRenderer : IRenderer
{
    /// <summary>
    /// Only UseLabelBackdrop is assigned here; every other property keeps its type's default until
    /// a caller or subclass sets it.
    /// </summary>
    public BasicRenderer()
    {
        UseLabelBackdrop = false;
    }

    public abstract void Render(IFeature feature);

    /// <summary>
    /// Nullable and never assigned here, so it stays null until set.
    /// </summary>
    public virtual IProjection? Projection { get; set; }
    public virtual ColorARGB PenColor { get; set; }
    public virtual double PenWidth { get; set; }
    public virtual float[] DashPattern { get; set; }
    public virtual ColorARGB PenColor2 { get; set; }
    public virtual double PenWidth2 { get; set; }
    public virtual ColorARGB FillColor { get; set; }
    public virtual bool ClosePolygons { get; set; }
    public virtual bool FillPolygons { get; set; }
    public virtual bool OutlinePolygons { get; set; }
    public virtual bool FillPattern { get; set; }
    public virtual ColorARGB TextColor { get; set; }
    public virtual float TextSize { get; set; }
    public virtual LabelLocations LabelLocation { get; set; }
    public virtual bool UseLabelBackdrop { get; set; }
    public virtual ColorARGB LabelBackdropColor { get; set; }
    public virtual double PointRadius { get; set; }
    public virtual Dimensions GeomSize { get; set; }
    public virtual double PatternCellSize { get; set; }
    public virtual double PatternStripePercentage { get; set; }
    public virtual double PatternAngleInDegrees { get; set; }
    public virtual ColorARGB PatternStripeColor { get; set; }
}
