/*
 * Readonly pair of doubles, a destination range and a display range, both fixed by the
 * constructor.
 */
namespace EasyCore;

public struct AutoZoomParams
{
    public readonly double DestinationRange;
    public readonly double DisplayRange;

    public AutoZoomParams(double destinationRange, double displayRange)
    {
        DestinationRange = destinationRange;
        DisplayRange = displayRange;
    }
}
