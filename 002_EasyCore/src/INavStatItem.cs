/*
 * One navigation statistic, keyed and named, that formats motion data as display text.
 */
namespace EasyCore
{ 
    public interface INavStatItem
    {
        NavStatItemKeys Key { get; }
        string DisplayName { get; }
        string AbbreviatedDisplayName { get; }

        string GetItemDisplayData(MotionData motionData, bool typeIndicator);
    }
}
