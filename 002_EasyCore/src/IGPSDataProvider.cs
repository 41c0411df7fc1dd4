namespace EasyCore
{
    /// <summary>
    /// The device's live position source, used when simulation is off.
    /// </summary>
    public interface IGPSDataProvider : IMotionDataProvider
    {
    }
}
