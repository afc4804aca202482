/*
 * Tests reset_zones and the protections behind it on small text worlds. They check the ids in Left
 * after a reset, what is logged, and that the world is saved first. A blocked or unreadable
 * dungeon, a bad command or a running job must delete nothing. Some tests drive
 * OdinsHollowDungeons and PathOfValheimProtection directly rather than through the console.
 */
using System.IO;
using System.Linq;
using FreshWorld.Backend;
using FreshWorld.Engine;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using Xunit;
using static FreshWorld.Tests.TestWorld;

namespace FreshWorld.Tests;

public sealed class ResetTests
{
    [Fact]
    public void ResetDeletesTheZonesObjectsAndMarksThemForGeneration()
    {
        var log = Run(PoV + """
            generated 0 0
            generated 1 0
            location Meadows
            instance Meadows 0 0 placed
            object Rock 10 30 10 id=1:1
            object Beech 70 30 -10 id=1:2
            object Rock 200 30 0 id=1:3
            object PT_WardenAltar 5 30 5 id=1:4
            """, "reset_zones 0 0 1 0");

        // Zones 0 0 and 1 0 lose the rock at x 10 and the beech at x 70; the rock at x 200 lies
        // outside them and the warden altar is protected, which gives deleted 2, kept 1.
        Assert.Equal(new uint[] { 3, 4 }, Left);
        Assert.Empty(ZoneSystem.instance.m_generatedZones);
        Assert.False(ZoneSystem.instance.m_locationInstances[new Vector2s(0, 0)].m_placed);
        Assert.Contains("Saved the world before the zone reset.", log);
        // The saved file still lists the beech, so the save ran before deletion.
        Assert.Contains("object Beech", File.ReadAllText(WorldPath));
        Assert.Contains("deleted 2 objects, kept 1.", log);
    }

    [Fact]
    public void ResetKeepsPathOfValheimanObjectives()
    {
        Run(PoV + """
            object PT_WardenAltar 1 30 1 id=1:1
            object PT_PowerAltar 2 30 1 id=1:2
            object PoV_Ragn 3 30 1 id=1:3
            object PoV_TreasureCache 4 30 1 id=1:4 pt.tmap.cache=s:c1 pt.enc.state=i:0
            object PT_CorruptionZone 5 30 1 id=1:5 pt_blight_uid=s:z1 pt_blight_state=i:1
            object PT_BlightAltar 6 30 1 id=1:6 pt_blight_uid=s:z1
            object PoV_TreasureCache 7 30 1 id=1:7 pt.tmap.cache=s:c2 pt.enc.state=i:1
            object Rock 8 30 1 id=1:8
            """, "reset_zones 0 0");

        // The cache in state 1 and the rock go; the cache in state 0 and the blight zone in state
        // 1 with its altar stay.
        Assert.Equal(new uint[] { 1, 2, 3, 4, 5, 6 }, Left);
    }

    [Fact]
    public void ResetKeepsPathOfValheimanDungeonRuns()
    {
        Run(PoV + """
            object PoV_HallMapRun 1 30 1 id=1:1 hm.v=i:1 hm.status=i:2 hm.run=s:runA hm.slot=v:0,4000,0
            object Chest 5 4010 5 id=1:2
            object Skeleton 9 30 9 id=1:3 pt.hmap.live=s:runA
            object PoV_HallsRun 2 30 2 id=1:4 h.v=i:1 h.status=i:0 h.slot=v:0,5000,0
            object Lever 3 30 3 id=1:5 pt.halls.run=s:1-4
            object Chest 5 4200 5 id=1:6
            object Skeleton 9 30 9 id=1:7 pt.hmap.live=s:runB
            """, "reset_zones 0 0");

        // Run A's chest near its slot at y 4000 and its live skeleton stay, as does the lever
        // naming run 1-4; the chest at y 4200 and the skeleton of runB, which no run object
        // carries, go.
        Assert.Equal(new uint[] { 1, 2, 3, 4, 5 }, Left);
    }

    private const string Dungeon = Hollow + """
        instance OdinsHollowDungeon 0 0 placed
        instance OdinsHollowDungeon 5 5 placed
        object LocationProxy 0 30 0 id=1:1 location=i:OdinsHollowDungeon OH_DG_Id=i:7 OH_DG_Layout=s:OHDG1;7|0,5,0,10,5,10,0,2000,20,0
        object Chest 2 2040 2 id=1:2
        object Draugr 64 30 0 id=1:3 OH_DG_Id=i:7 target=1:4 OH_Pack=s:1:5
        object Sword 70 30 5 id=1:4 OH_DG_Id=i:99
        object Draugr 75 30 5 id=1:5 OH_DG_Id=i:99
        object LocationProxy 320 30 320 id=1:11 location=i:OdinsHollowDungeon OH_DG_Id=i:8 OH_DG_Layout=s:OHDG1;8|0,5,0,10,5,10,0,2000,20,0
        object Chest 322 2040 322 id=1:12
        object Draugr 10 30 10 id=1:13 OH_DG_Id=i:8
        object Draugr 12 30 12 id=1:14 OH_DG_Id=i:99
        object Rock 14 30 14 id=1:15
        """;

    [Fact]
    public void ResetTakesAnOdinsHollowDungeonWhole()
    {
        var log = Run(Dungeon, "reset_zones 0 0 1 0");

        // Six go, ids 1 to 5 and the rock 15, since dungeon 7's entrance stands in the chosen
        // zones; dungeon 8's entrance lies at x 320, so 11 and 12 stay, and 13 and 14 are the two
        // kept.
        Assert.Equal(new uint[] { 11, 12, 13, 14 }, Left);
        Assert.Contains("deleted 6 objects, kept 2.", log);
    }

    [Fact]
    public void ContentDroppedFromAPackAfterCaptureNoLongerGoesWithTheDungeon()
    {
        Load(Dungeon);
        var hollow = new OdinsHollowDungeons();
        for (var start = hollow.Initialize(() => { }); start.MoveNext();) Frames.Next();
        hollow.Capture();
        // Clearing object 3's OH_Pack after Capture drops object 5, while object 4 still goes as
        // its target, so Prepare reads pack membership when it runs.
        ZDOMan.instance.m_objectsByID[new ZDOID(1, 3)].Set("OH_Pack".GetStableHashCode(), "");

        var plan = hollow.Prepare([new Vector2s(0, 0)], _ => true, _ => false);

        Assert.Equal(new uint[] { 1, 2, 3, 4 }, plan.DeletedContent.Select(zdo => zdo.m_uid.ID).Order());
    }

    [Theory]
    [InlineData("reset_zones")]
    [InlineData("reset_zones 0 x")]
    [InlineData("reset_zones 0 0 1")]
    public void ABadResetCommandPrintsItsUsageAndDeletesNothing(string command)
    {
        // Each command lacks a full X Z pair or has a non-numeric value, so the usage is printed
        // and the rock stays.
        var log = Run("object Rock 1 30 1 id=1:1", command);

        Assert.Contains("Usage: reset_zones X Z", log);
        Assert.Equal(new uint[] { 1 }, Left);
    }

    [Fact]
    public void ASecondJobCannotStartWhileTheFirstRuns()
    {
        Load(PoV + "key pov_power_at_1_1\nobject Rock 1 30 1 id=1:1");
        Frames.Next();
        Game.Console.TryRunCommand("reset_zones 0 0");
        Game.Console.TryRunCommand("repair_pov");
        Frames.RunUntilIdle(100);

        Assert.Contains("PoV repair did not start: The maintenance job could not start because another one is still running.", Log);
        // The reset holds the maintenance gate, so repair_pov is refused and places nothing, while
        // the reset still deletes the rock.
        Assert.Empty(Left);
    }

    [Fact]
    public void TreasureCachesWithAnIdStayInState0Or2()
    {
        Run(PoV + """
            object PoV_TreasureCache 1 30 1 id=1:1 pt.tmap.cache=s:c pt.enc.state=i:0
            object PoV_TreasureCache 2 30 1 id=1:2 pt.tmap.cache=s:c pt.enc.state=i:1
            object PoV_TreasureCache 3 30 1 id=1:3 pt.tmap.cache=s:c pt.enc.state=i:2
            object PoV_TreasureCache 4 30 1 id=1:4 pt.tmap.cache=s:c pt.enc.state=i:3
            object PoV_TreasureCache 5 30 1 id=1:5 pt.enc.state=i:0
            """, "reset_zones 0 0");

        // Caches with a pt.tmap.cache id stay in state 0 or 2; those in state 1 or 3 and the one
        // without an id go.
        Assert.Equal(new uint[] { 1, 3 }, Left);
    }

    [Fact]
    public void ActiveBlightZonesStayWithTheirAltarsMonolithsAndWardens()
    {
        Run(PoV + """
            object PT_CorruptionZone 1 30 1 id=1:1 pt_blight_uid=s:a pt_blight_state=i:2
            object PT_BlightAltar 2 30 1 id=1:2 pt_blight_uid=s:a
            object PT_RuneMonolith 3 30 1 id=1:3 pt_blight_zone=s:a
            object Draugr 4 30 1 id=1:4 pt_blight_zone=s:a pt_blight_warden=b:true
            object Draugr 5 30 1 id=1:5 pt_blight_zone=s:a
            object PT_CorruptionZone 6 30 1 id=1:6 pt_blight_uid=s:b pt_blight_state=i:3
            object PT_BlightAltar 7 30 1 id=1:7 pt_blight_uid=s:b
            object PT_RuneMonolith 8 30 1 id=1:8 pt_blight_zone=s:b
            object PT_CorruptionZone 9 30 1 id=1:9 pt_blight_uid=s:c
            object PT_CorruptionZone 500 30 1 id=1:10 pt_blight_uid=s:d pt_blight_state=i:0
            object PT_BlightAltar 10 30 1 id=1:11 pt_blight_uid=s:d
            """, "reset_zones 0 0");

        // Zone a in state 2 keeps its altar, monolith and warden but not the plain draugr 5; zone
        // b in state 3 goes whole; zone c without a state stays; zone d's altar stays, while the
        // zone itself at x 500 lies outside zone 0 0.
        Assert.Equal(new uint[] { 1, 2, 3, 4, 9, 10, 11 }, Left);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public void EachProtectionToggleGatesOnlyItsOwnGroup(int off)
    {
        Load(PoV + """
            object PT_WardenAltar 1 30 1 id=1:1
            object PT_CorruptionZone 2 30 1 id=1:2 pt_blight_uid=s:a
            object PoV_HallsGate 3 30 1 id=1:3
            object PoV_Wanderer 4 30 1 id=1:4
            object PoV_TreasureCache 5 30 1 id=1:5 pt.tmap.cache=s:c
            """);
        // Switching off the group at index off leaves only object off+1 unprotected; with off 2,
        // only the halls gate, id 3, is not protected.
        var on = Enumerable.Range(0, 5).Select(i => i != off).ToArray();
        var protection = new PathOfValheimProtection(on[0], on[1], on[2], on[3], on[4]);
        protection.CaptureControllers();

        Assert.Equal(new[] { (uint)off + 1 }, ZDOMan.instance.m_objectsByID.Values.Where(zdo => !protection.IsProtectedObject(zdo)).Select(zdo => zdo.m_uid.ID));
    }

    [Theory]
    [InlineData("hm.v=i:2 hm.status=i:0 hm.slot=v:0,4000,0", "unknown or uninitialized run schema")]
    [InlineData("hm.v=i:1 hm.status=i:7 hm.slot=v:0,4000,0", "unknown run state")]
    [InlineData("hm.v=i:1 hm.status=i:0 hm.slot=v:0,2000,0", "missing or invalid dungeon slot")]
    public void AnUnreadableDungeonRunStopsTheResetWithNothingDeleted(string values, string reason)
    {
        // Version 2, status 7 or a slot at y 2000 must each stop the reset with its reason, keep
        // both objects and release the maintenance gate.
        var log = Run(PoV + "object PoV_HallMapRun 1 30 1 id=1:1 " + values + "\nobject Rock 2 30 2 id=1:2", "reset_zones 0 0");

        Assert.Contains(reason, log);
        Assert.Equal(new uint[] { 1, 2 }, Left);
        Assert.False(MaintenanceGate.IsActive);
    }

    [Fact]
    public void ALayoutOutsideItsRolesEnvelopeStopsTheReset()
    {
        Load(PoV + "object Rock 2 30 2 id=1:1");
        // A fallback room part at (100, 0, 230) lies beyond the slot envelope, so the reset stops
        // before deleting.
        HallsRooms.fallback["Room:1"] = new Layout { Parts = { new Layout.Part { Pos = new Vector3(100, 0, 230) } } };
        Game.Type("reset_zones 0 0");

        Assert.Contains("room layout exceeds the verified slot envelope", Log);
        Assert.Equal(new uint[] { 1 }, Left);
    }

    [Theory]
    [InlineData("object Rock", "object PT_WardenAltar 3 2040 3\nobject Rock")]
    [InlineData("OHDG1;7|0,5,0,10,5,10,0,2000,20,0", "OHDG1;7|0,5,0,10,5,10,0,2000,40,0")]
    [InlineData("object Rock", "loading 1 0\nobject Rock")]
    public void AHollowDungeonThatCannotGoWholeBlocksTheReset(string line, string replacement)
    {
        // Each replacement puts an altar at dungeon 7's chest height, changes one layout value, or
        // marks zone 1 0 as loading; any of them blocks the whole reset.
        var log = Run(Dungeon.Replace(line, replacement), "reset_zones 0 0 1 0");

        Assert.Contains("Nothing was deleted.", log);
        Assert.Contains(1u, Left);
        Assert.Contains(15u, Left);
    }

    [Fact]
    public void APlacedHollowEntranceWithoutItsAddOnRefusesTheReset()
    {
        // Without the Hollow or PoV setup, the placed entrance has no owning add-on, so the reset
        // refuses before touching the rock.
        var log = Run("location OdinsHollowDungeon\ninstance OdinsHollowDungeon 0 0 placed\nobject Rock 1 30 1 id=1:1", "reset_zones 0 0");

        Assert.Contains("A placed Odin's Hollow entrance requires the owning mod before reset.", log);
        Assert.Equal(new uint[] { 1 }, Left);
    }
}
