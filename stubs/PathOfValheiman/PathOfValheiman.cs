// Stand-in for the Path of Valheiman add-on, which cannot be had here: its plug-in and the types
// that the program reads by reflection, with the names, field kinds and signatures it checks.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "1.0.0")]
    public sealed class PathOfValheiman : BaseUnityPlugin
    {
        private void Awake()
        {
            foreach (var name in new[] { "PT_WardenAltar", "PT_PowerAltar", "PoV_HallsGate" })
            {
                var prefab = new GameObject(name);
                prefab.AddComponent<ZNetView>().m_persistent = true;
                ZNetScene.instance.AddPrefab(prefab);
            }
            HallMapRun.Runs.Clear();
            HallsRun.Runs.Clear();
            Layout.cache.Clear();
            HallMapLayouts.cache.Clear();
            HallsRooms.fallback.Clear();
            WorldKeys.loadedFrame = -1;
            Game.WorldLoaded += OnWorldLoaded;
        }

        /// <summary>Each run object of the world gets its live run, as when its zone is visited.</summary>
        private static void OnWorldLoaded()
        {
            WorldKeys.loadedFrame = Time.frameCount;
            foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                if (zdo.GetPrefab() == "PoV_HallMapRun".GetStableHashCode()) HallMapRun.Runs.Add(new HallMapRun(zdo));
                if (zdo.GetPrefab() == "PoV_HallsRun".GetStableHashCode()) HallsRun.Runs.Add(new HallsRun(zdo));
            }
        }
    }

    public static class WorldKeys
    {
        internal static int loadedFrame = -1;

        /// <summary>The world's records: its global keys that begin "pov_", as "key" or "key value".</summary>
        public static IReadOnlyList<string> Lines() => ZoneSystem.instance.m_globalKeys.Where(key => key.StartsWith("pov_")).ToList();

        /// <summary>The records reach the add-on in the first frame after the world loaded.</summary>
        public static bool Synced => loadedFrame >= 0 && Time.frameCount > loadedFrame;
    }
}

namespace PassiveTree.Encounters
{
    public sealed class Layout
    {
        public sealed class Part
        {
            public Vector3 Pos;
        }

        public List<Part> Parts = new();
        public Dictionary<string, List<Vector3>> Anchors = new();
        public static Dictionary<string, Layout> cache = new();
    }
}

namespace PassiveTree.Encounters.HallMaps
{
    public sealed class HallMapRun(ZDO zdo)
    {
        public const float ReachX = 320, ReachZBack = 130, ReachZFront = 360;
        public static readonly List<HallMapRun> Runs = new();
        public ZDO Z => zdo;
    }

    public static class HallMapLayouts
    {
        public static Dictionary<string, Layout> cache = new();
    }
}

namespace PassiveTree.Encounters.Halls
{
    public sealed class HallsRun(ZDO zdo)
    {
        public static readonly List<HallsRun> Runs = new();
        public ZDO Z => zdo;
    }

    public static class HallsRooms
    {
        public static Dictionary<string, Layout> fallback = new();
    }
}
