/*
 * Contract for mapping plane points forward and back between coordinate spaces.
 */
namespace EasyCore.Geography
{
     public interface ITransform
    {
        Point Transform(Point point);
        Point InverseTransformation(Point point);
    }
}
