/*
 * Tests the repair_pov console command on small text worlds. The add-on's records of altars, sites
 * and gates become placed objects, each at terrain height with a recorded yaw, and only after a
 * save. Records that already stand, are ambiguous, are malformed or are blocked are only counted
 * and logged.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static FreshWorld.Tests.TestWorld;

namespace FreshWorld.Tests;

public sealed class RepairTests
{
    [Fact]
    public void RepairRestoresAltarsAndGatesFromTheRecordsAfterSaving()
    {
        // Three records restore: the warden altar, the power altar and the gate for site 3_4.
        var log = Run(PoV + """
            key pov_warden_altar_1_10_20
            key pov_power_at_30_-100
            key pov_power_at_done_1
            key pov_hallssites 3_4_8_2
            key pov_hallsgate_3_4 10_20_5
            """, "repair_pov");

        AssertPlaced("PT_WardenAltar", 10, 20, 97.9f);
        AssertPlaced("PT_PowerAltar", 30, -100, 97.7f);
        var gate = AssertPlaced("PoV_HallsGate", 10, 20, 315f);
        Assert.Equal("3_4", gate.GetString("h.gsite".GetStableHashCode()));
        Assert.Equal(new[] { 1, 2, 5 }, new[] { "h.gtheme", "h.gvar", "pt.enc.lvl" }.Select(key => gate.GetInt(key.GetStableHashCode())));
        // The save message comes before the restore message, and the file on disk still lacks the
        // altar, so the save ran before anything was placed.
        Assert.True(log.IndexOf("Saved the world before PoV repair.") < log.IndexOf("Restored"));
        Assert.DoesNotContain("object PT_WardenAltar", File.ReadAllText(WorldPath));
        Assert.Contains("PoV repair: restored=3, existing=0, skipped=0, invalid records=0.", log);
    }

    private static ZDO AssertPlaced(string prefab, float x, float z, float yaw)
    {
        var zdo = Assert.Single(Objects(prefab));
        Assert.Equal(new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z), zdo.GetPosition());
        var turned = zdo.GetRotation() * new Vector3(0, 0, 1);
        // Yaw is the forward axis turned by the rotation, read as atan2 of x over z in degrees and
        // wrapped into 0 to 360; a forward of (-0.71, 0, 0.71) gives -45, plus 360, so 315.
        Assert.Equal(yaw, (System.MathF.Atan2(turned.x, turned.z) * 180f / System.MathF.PI + 360f) % 360f, 0.01f);
        return zdo;
    }

    [Fact]
    public void ARecordWhoseAltarStandsIsCountedAndNothingIsSaved()
    {
        // An altar 1m from the recorded spot counts as existing, and with nothing to restore no
        // save runs.
        var log = Run(PoV + "key pov_warden_altars_2_10_20\nobject PT_WardenAltar 11 30 20", "repair_pov");

        Assert.Single(Objects("PT_WardenAltar"));
        Assert.DoesNotContain("Saving", log);
        Assert.Contains("restored=0, existing=1, skipped=0", log);
    }

    [Fact]
    public void AnotherAltarOrRecordWithin30MetresMakesARecordAmbiguous()
    {
        var log = Run(PoV + """
            key pov_warden_altar_1_10_20
            object PT_WardenAltar 30 30 20
            key pov_power_at_500_500
            key pov_power_at_518_524
            key pov_power_at_900_900
            """, "repair_pov");

        Assert.Contains("PT_WardenAltar at X/Z=(10,20): an object of the same prefab is within 30m", log);
        // The records at (500,500) and (518,524) are exactly 30m apart (18 and 24 across), so 30m
        // counts as within and both are skipped; only (900,900) is restored.
        Assert.Contains("PT_PowerAltar at X/Z=(518,524): another record for the same prefab is within 30m", log);
        Assert.Contains("restored=1, existing=0, skipped=3", log);
    }

    [Fact]
    public void MalformedKeysAndSiteTokensAreCountedAsInvalid()
    {
        var log = Run(PoV + """
            key pov_power_at_x_1
            key pov_warden_altar_1_5
            key pov_hallssites 1_2_3_0.5_6_8_9.7.8_9_1_0
            key pov_hallsgate_1_2 10_10_1
            key pov_hallsgate_8_9 10_10_0
            key pov_hallsgate_8-9 10_10_1
            """, "repair_pov");

        // The malformed keys, site tokens and gate records add up to eight invalid records, and
        // none of them is restored or skipped.
        Assert.Contains("restored=0, existing=0, skipped=0, invalid records=8.", log);
    }

    [Fact]
    public void AGateIsNotPlacedWhereItsSiteStandsOrWhileHallsPadsArePrefabs()
    {
        const string world = PoV + "key pov_hallssites 3_4_1_0\nkey pov_hallsgate_3_4 10_20_1\n";
        Assert.Contains("existing=1", Run(world + "object PoV_HallsGate 900 30 900 h.gsite=s:3_4", "repair_pov"));

        Load(world);
        ZNetScene.instance.AddPrefab(new GameObject("PoV_HallsPad"));
        // With a PoV_HallsPad prefab registered, the gate refuses placement and none is added.
        Game.Type("repair_pov");
        Assert.Contains("this entrance needs PoV terrain placement", Log);
        Assert.Empty(Objects("PoV_HallsGate"));
    }

    [Fact]
    public void RepairStopsWithoutTheAddOnOrBeforeItsRecordsAreSynced()
    {
        Assert.Contains("PoV repair stopped: Path of Valheiman is not installed on this host.", Run("key pov_power_at_1_1", "repair_pov"));

        Load(PoV + "key pov_power_at_1_1");
        // With only ten idle frames the command runs before the add-on's records are ready, so it
        // stops and places nothing.
        Game.Console.TryRunCommand("repair_pov");
        Frames.RunUntilIdle(10);
        Assert.Contains("PoV repair stopped: Path of Valheiman world records are not ready", Log);
        Assert.Empty(Objects("PT_PowerAltar"));
    }
}
