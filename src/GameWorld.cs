using System.Collections.Generic;
using System.Linq;

namespace FreshWorld.Engine;

/// <summary>
/// Reads the world's saved objects. Each call returns a copy, so callers may destroy objects while
/// they walk it.
/// </summary>
internal static class GameWorld
{
    public static List<ZDO> AllZDOs() => ZDOMan.instance.m_objectsByID.Values.ToList();

    public static List<ZDO> GetZDOs(Vector2s sector) =>
        ZDOMan.instance.m_objectsBySector.TryGetValue(sector, out var objects) ? objects.ToList() : new List<ZDO>();

    /// <summary>A zone whose objects are still loading may hold more than GetZDOs returns.</summary>
    public static bool HasPendingZoneLoad(Vector2s sector) => ZoneSystem.instance.m_loadingZones.Contains(sector);
}
