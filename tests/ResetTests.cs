using System.Linq;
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

        Assert.Equal(new uint[] { 3, 4 }, Left);
        Assert.Empty(ZoneSystem.instance.m_generatedZones);
        Assert.False(ZoneSystem.instance.m_locationInstances[new Vector2s(0, 0)].m_placed);
        Assert.Contains("Saved the world before the zone reset.", log);
        Assert.Contains("deleted 2 objects, kept 1.", log);
    }
}
