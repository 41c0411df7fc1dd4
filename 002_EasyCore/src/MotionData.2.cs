using EasyCore.Geography;

namespace EasyCore
{
    /// <summary>
    /// Called with the new motion sample after it changes.
    /// </summary>
    public delegate void MotionDataChange(MotionData motionData);
}
