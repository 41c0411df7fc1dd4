/*
 * Map layer that draws within a geographic clip rectangle through a replaceable renderer.
 */
using EasyCore.Geography;

namespace EasyCore
{ public interface ILayer
    {
        LayerType LayerType { get; set; }
        ShapeType ShapeType { get; }
        bool Visible { get; set;  }
        void Draw(GeoRect clipRect);
        IRenderer Renderer { get; set; }
    }
}
