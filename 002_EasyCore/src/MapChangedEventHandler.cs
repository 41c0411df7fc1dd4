/*
 * Callback type that receives a new Map when the map changes.
 */
namespace EasyCore
{
    public delegate void MapChangedEventHandler(Map newMap);
}
