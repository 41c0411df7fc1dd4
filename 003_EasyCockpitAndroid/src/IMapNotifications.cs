/*
 * Callbacks a map view raises on single and double taps.
 */
using EasyCore;
using EasyCore.Geography;

namespace EasyCockpitAndroid
{
  public interface IMapNotifications
  {
    void SingleTap(GeoRect locationArea, Map map);
    void DoubleTap(GeoPoint location);
  }
}
