/*
 * Runs a zone reset as a coroutine: it captures dungeon and add-on state, builds a
 * DungeonResetPlan, saves the world, then destroys each object in the chosen zones that the plan
 * does not retain, plus the plan's dungeon content elsewhere. Last, it unmarks the zones as
 * generated and placed so the game builds them again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FreshWorld.Backend;

namespace FreshWorld.Engine;

/// <summary>
/// Resets zones so the game generates them afresh: every object in them goes unless an add-on's
/// adapter keeps it, and a reset Odin's Hollow dungeon goes whole, wherever its rooms lie.
/// </summary>
internal sealed class ZoneReset(HashSet<Vector2s> zones, Action<string> log)
{
    private const float SaveTimeoutSeconds = 180f;

    public IEnumerator Run()
    {
        RequireWorld();
        if (!OdinsHollowDungeons.IsInstalled) OdinsHollowDungeons.CheckMissingOwner(ZoneSystem.instance);
        var hollow = new OdinsHollowDungeons();
        yield return hollow.Initialize(RequireWorld);
        hollow.Capture();
        var protection = new PathOfValheimProtection();
        protection.CaptureControllers();
        DungeonResetPlan plan;
        try
        {
            // Prepare runs before the save and before any deletion, so a blocked dungeon leaves
            // the world untouched.
            plan = hollow.Prepare(zones, zones.Contains, zdo => protection.IsProtectedObject(zdo) || protection.IsRetainedDungeonObject(zdo));
        }
        catch (DungeonResetBlockedException e)
        {
            log(e.Message + " Nothing was deleted.");
            yield break;
        }
        yield return MaintenanceSave.Run(ZNet.instance, ZoneSystem.instance, RequireWorld, log, "before the zone reset", SaveTimeoutSeconds);

        // The save spans frames, so the server and maintenance checks and the plan are checked
        // again before the first deletion.
        RequireWorld();
        plan.Validate();
        int deleted = 0, kept = 0;
        foreach (var zone in zones)
            foreach (var zdo in GameWorld.GetZDOs(zone))
            {
                if (plan.Retains(zdo)) { kept++; continue; }
                deleted += Destroy(zdo);
            }
        // A reset dungeon's content can lie outside the chosen zones; Destroy skips and does not
        // count any ZDO that is no longer valid.
        foreach (var zdo in plan.DeletedContent) deleted += Destroy(zdo);
        foreach (var zone in zones)
        {
            RequireWorld();
            ZoneSystem.instance.m_generatedZones.Remove(zone);
            // Removing the generated mark and clearing m_placed make the zone and its location
            // count as not yet built.
            if (ZoneSystem.instance.m_locationInstances.TryGetValue(zone, out var instance)) instance.m_placed = false;
        }
        plan.Confirm();
        log($"Reset {zones.Count} zones: deleted {deleted} objects, kept {kept}.");
    }

    private int Destroy(ZDO zdo)
    {
        if (!zdo.IsValid()) return 0;
        RequireWorld();
        ZDOMan.instance.DestroyZDO(zdo);
        return 1;
    }

    private static void RequireWorld()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            throw new InvalidOperationException("The zone reset stopped because this host is not the server.");
        if (!MaintenanceGate.IsActive)
            throw new InvalidOperationException("The zone reset stopped because it no longer runs inside maintenance.");
    }
}
