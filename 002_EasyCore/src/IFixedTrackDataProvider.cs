/*
 * Motion data source that can also be stepped forward, by one step unless told otherwise.
 */
namespace EasyCore
{
    public interface IFixedTrackDataProvider : IMotionDataProvider
    {
        void Advance(uint step = 1);
    }
}
