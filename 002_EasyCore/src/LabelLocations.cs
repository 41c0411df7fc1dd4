/*
 * Label placement options, explicitly numbered 0 to 4.
 */
namespace EasyCore
{
    public enum LabelLocations
    {
        TOPLEFT = 0,
        TOPRIGHT = 1,
        BOTTOMLEFT = 2,
        BOTTOMRIGHT = 3,
        CENTERRIGHT = 4
    }
}
