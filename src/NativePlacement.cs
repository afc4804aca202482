namespace FreshWorld.Engine;

internal static class NativePlacement
{
    /// <summary>
    /// A location can be placed by the game only while its prefab reference points at an asset.
    /// For example, a location whose asset bundle was removed has an invalid reference.
    /// </summary>
    public static bool IsValidLocationPrefab(ZoneSystem.ZoneLocation location) =>
        location?.m_prefab != null && location.m_prefab.IsValid;
}
