/*
 * Defines the ARGB colour and width-height value types used by layers and renderers, plus two
 * composite IRenderer implementations. MultiRenderer passes each feature to every renderer it
 * holds. MultiFeaturePointRenderer ignores the feature it is given and draws a stored set of
 * features through one point renderer instead. In both composites the style properties are plain
 * storage and are not passed on to the wrapped renderers.
 */
using EasyCore.Geography;
using System.Collections.Generic;
using System.Linq;

namespace EasyCore
{
	public struct ColorARGB
	{
		public byte A { get; set; }
		public byte R { get; set; }
		public byte G { get; set; }
		public byte B { get; set; }

		/// <summary>
		/// Parameter order is A, R, G, B. The call to this() zeroes the struct first, which lets a
		/// struct constructor assign the auto-properties.
		/// </summary>
		public ColorARGB (byte _A, byte _R, byte _G, byte _B) : this()
		{
			A = _A;
			R = _R;
			G = _G;
			B = _B;
		}

		/// <summary>
		/// Copies R, G and B from rgb and replaces only alpha. For example (128, opaque black)
		/// gives alpha 128 with black's zero channels.
		/// </summary>
		public ColorARGB (byte a, ColorARGB rgb) : this()
		{
			this.A = a;
			this.R = rgb.R;
			this.G = rgb.G;
			this.B = rgb.B;
		}
	}

	public struct Dimensions
	{
		public float Width { get; set; }
		public float Height { get; set; }


		public Dimensions (float width, float height) : this()
		{
			this.Width = width;
			this.Height = height;
		}
	}
}

namespace EasyCore
{
	/// <summary>
	/// Only Render reaches the child renderers. Pen, fill, pattern and label settings set here stay
	/// on this object and are not copied to the children.
	/// </summary>
	public class MultiRenderer : IRenderer
	{
		private List<IRenderer> _renderers;

		public MultiRenderer ()
		{
			this._renderers = new List<IRenderer> ();
		}

		public void Add(IRenderer renderer)
		{
			this._renderers.Add (renderer);
		}

		/// <summary>
		/// ElementAt on a List uses its indexer, so an index outside 0 to Count - 1 throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public IRenderer RendererAt(int index)
		{
			return this._renderers.ElementAt (index);
		}

		#region IRenderer implementation

		public EasyCore.Geography.IProjection Projection
		{
			get;
			set;
		}

		/// <summary>
		/// Child renderers run in the order they were added. With none added, nothing is drawn.
		/// </summary>
		public void Render (IFeature feature)
		{
			foreach (var rend in this._renderers)
				rend.Render (feature);
		}

		public ColorARGB PenColor
		{
			get;
			set;
		}

		public double PenWidth
		{
			get;
			set;
		}

		public float[] DashPattern
		{
			get;
			set;
		}
		#endregion
		public ColorARGB PenColor2
		{
			get;
			set;
		}

		public double PenWidth2
		{
			get;
			set;
		}

		public ColorARGB FillColor
		{
			get;
			set;
		}

		public double PatternCellSize
		{
			get;
			set;
		}

		public double PatternStripePercentage
		{
			get;
			set;
		}

		public double PatternAngleInDegrees
		{
			get;
			set;
		}

		public ColorARGB PatternStripeColor
		{
			get;
			set;
		}

		public bool ClosePolygons
		{
			get;
			set;
		}

		public bool FillPolygons
		{
			get;
			set;
		}

		public bool OutlinePolygons {
			get;
			set;
		}

		public bool FillPattern
		{
			get;
			set;
		}

		#region IRenderer implementation


		public ColorARGB TextColor {
			get;
			set;
		}

		public float TextSize {
			get;
			set;
		}

		public LabelLocations LabelLocation
		{
			get;
			set;
		}

		public bool UseLabelBackdrop
		{
			get;
			set;
		}

		public ColorARGB LabelBackdropColor
		{
			get;
			set;
		}

		public double PointRadius {
			get;
			set;
		}

		public Dimensions GeomSize
		{
			get;
			set;
		}

		#endregion
	}



	public class MultiFeaturePointRenderer : IRenderer
	{
		private IRenderer _pointRenderer;
		private IEnumerable<IFeature> _features;

		public MultiFeaturePointRenderer (IRenderer pointRenderer)
		{
			this._pointRenderer = pointRenderer;
		}

		public IRenderer GetPointRenderer()
		{
			return this._pointRenderer;
		}

		/// <summary>
		/// Must be called before Render, because Render enumerates this sequence and a null one
		/// throws. Only the reference is stored, so later changes to the underlying collection
		/// appear on the next render.
		/// </summary>
		public void SetMultiFeatures(IEnumerable<IFeature> features)
		{
			this._features = features;
		}

		#region IRenderer implementation

		public EasyCore.Geography.IProjection Projection
		{
			get;
			set;
		}

		/// <summary>
		/// The argument f is ignored; every stored feature is passed to the point renderer instead.
		/// </summary>
		public void Render (IFeature f)
		{
			foreach(var feature in this._features)
			{
				_pointRenderer.Render (feature);
			}
		}

		public ColorARGB PenColor
		{
			get;
			set;
		}

		public double PenWidth
		{
			get;
			set;
		}

		public float[] DashPattern
		{
			get;
			set;
		}
		#endregion
		public ColorARGB PenColor2
		{
			get;
			set;
		}

		public double PenWidth2
		{
			get;
			set;
		}

		public ColorARGB FillColor
		{
			get;
			set;
		}

		public double PatternCellSize
		{
			get;
			set;
		}

		public double PatternStripePercentage
		{
			get;
			set;
		}

		public double PatternAngleInDegrees
		{
			get;
			set;
		}

		public ColorARGB PatternStripeColor
		{
			get;
			set;
		}

		public bool ClosePolygons
		{
			get;
			set;
		}

		public bool FillPolygons
		{
			get;
			set;
		}

		public bool OutlinePolygons {
			get;
			set;
		}

		public bool FillPattern
		{
			get;
			set;
		}

		#region IRenderer implementation


		public ColorARGB TextColor {
			get;
			set;
		}

		public float TextSize {
			get;
			set;
		}

		public LabelLocations LabelLocation {
			get;
			set;
		}

		public bool UseLabelBackdrop {
			get;
			set;
		}

		public ColorARGB LabelBackdropColor {
			get;
			set;
		}

		public double PointRadius {
			get;
			set;
		}

		public Dimensions GeomSize
		{
			get;
			set;
		}

		#endregion
	}
}
