/*
 * Callback type returning whether the map view is currently visible.
 */
namespace EasyCore
{ 
    public delegate bool MapViewVisible();
}
