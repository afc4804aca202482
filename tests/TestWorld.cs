using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The game's state is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreshWorld.Tests;

/// <summary>The host's part for tests: a world written as text, loaded with Program as the example loads it.</summary>
internal static class TestWorld
{
    public const string PoV = "installed treextr.pathofvalheiman\n";
    public const string Hollow = "installed org.bepinex.plugins.odinshollow\nlocation OdinsHollowDungeon\n";

    /// <summary>The file of the world last loaded, where the game saves it.</summary>
    public static string WorldPath { get; private set; } = "";

    public static void Load(string world)
    {
        WorldPath = Path.GetTempFileName();
        File.WriteAllText(WorldPath, world);
        Game.Load(WorldPath, typeof(PassiveTree.PathOfValheiman).Assembly, typeof(OdinsHollow.OdinsHollowPlugin).Assembly);
        Game.LoadPlugins(typeof(ProgramPlugin).Assembly);
    }

    /// <summary>Loads the world, types the command and returns the log.</summary>
    public static string Run(string world, string command)
    {
        Load(world);
        Game.Type(command);
        return Log;
    }

    public static string Log => string.Join("\n", Debug.Lines);

    /// <summary>The counters of the objects left, by the id given as 1:N in the world.</summary>
    public static uint[] Left => ZDOMan.instance.m_objectsByID.Keys.Select(id => id.ID).Order().ToArray();

    public static IEnumerable<ZDO> Objects(string prefab) =>
        ZDOMan.instance.m_objectsByID.Values.Where(zdo => zdo.GetPrefab() == prefab.GetStableHashCode());
}
