/*
 * Decides which world objects belong to saved or live dungeon runs, so that they are kept. Run
 * roots come from saved objects through RememberRoot, or from the plugin's in-memory run lists,
 * which are bound by reflection. Refresh reads each root's schema, slot, status and run id, then
 * records the root, its id and its slot. ObserveObject keeps an object if it is a gate prefab, a
 * recorded root, linked to a recorded run id, or positioned inside a recorded slot's box.
 * Reflection checks confirm that the plugin's reach constants and layout geometry still fit those
 * boxes; on any mismatch they throw InvalidOperationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FreshWorld.Engine;

internal sealed class PathOfValheimDungeons
{
    /// <summary>
    /// Prefab hashes for the surface gate pieces and the two kinds of run root. ProtectsSurfaceZone
    /// and IsRunPrefab compare against these.
    /// </summary>
    private static readonly int Gate = "PoV_HallsGate".GetStableHashCode();
    internal static readonly int GatePad = "PoV_HallsPad".GetStableHashCode();
    internal static readonly int GateEdge = "PoV_HallsPadEdge".GetStableHashCode();
    private static readonly int Session = "PoV_HallMapSession".GetStableHashCode();
    private static readonly int MapRun = "PoV_HallMapRun".GetStableHashCode();
    private static readonly int LegacyRun = "PoV_HallsRun".GetStableHashCode();
    /// <summary>
    /// String keys that may hold a run id. ObserveObject keeps any object whose value under one of
    /// these keys is in runIds.
    /// </summary>
    private static readonly int[] Links =
    {
        Hash("pt.hmap.run"), Hash("pt.hmap.live"), Hash("pt.halls.run"), Hash("pt.halls.pick"),
    };
    /// <summary>
    /// Default slot value. NaN fails Finite, so ReadSlot rejects a root that has no stored slot.
    /// </summary>
    private static readonly Vector3 MissingSlot = new(float.NaN, float.NaN, float.NaN);
    /// <summary>
    /// Reflected Layout.Parts, Layout.Anchors and the part type's Pos field. They are set only when
    /// BindLiveRuns binds at least one run type, which is also the only way layouts gets entries.
    /// </summary>
    private FieldInfo? layoutParts, layoutAnchors, partPosition;
    /// <summary>
    /// A single delegate to RememberRoot, created once and passed to each LiveRuns.Observe call.
    /// </summary>
    private readonly Action<ZDO> observeRoot;
    /// <summary>
    /// Set once a bind attempt finishes, even when the plugin is absent. If binding throws, this
    /// stays false and the next Refresh tries again.
    /// </summary>
    private bool bound;
    /// <summary>
    /// Candidate roots by id. Nothing removes entries; Refresh skips those that no longer pass
    /// IsRoot.
    /// </summary>
    private readonly Dictionary<ZDOID, ZDO> roots = new();
    /// <summary>
    /// Parsed run state per root. An entry is reused only while it is the same ZDO instance at the
    /// same DataRevision.
    /// </summary>
    private readonly Dictionary<ZDOID, (ZDO Root, uint Revision, RunState State)> states = new();
    /// <summary>
    /// The retained sets only grow, so anything retained once stays retained for the life of this
    /// instance.
    /// </summary>
    private readonly HashSet<ZDOID> retainedRoots = new();
    private readonly HashSet<string> runIds = new(StringComparer.Ordinal);
    private readonly HashSet<ZDOID> retainedObjects = new();
    /// <summary>
    /// Slot coordinates are kept together with the run kind, because the box size depends on the
    /// kind.
    /// </summary>
    private readonly HashSet<(float X, float Y, float Z, bool Map)> retainedSlots = new();
    private readonly List<LiveRuns> live = new();
    /// <summary>
    /// Layout caches, each paired with the context name that LayoutRole uses: "raw" for Layout's
    /// own cache, otherwise the owning type's name.
    /// </summary>
    private readonly List<(IDictionary Cache, string Role)> layouts = new();
    /// <summary>
    /// Layout instances already measured under a role, so each pair is checked only once.
    /// </summary>
    private readonly HashSet<(object Layout, string Role)> checkedLayouts = new();
    /// <summary>
    /// Frame and total cache entry count from the last ValidateLayouts pass. The value -1 forces
    /// the first pass.
    /// </summary>
    private int layoutFrame = -1, layoutCount = -1;

    public PathOfValheimDungeons() => observeRoot = RememberRoot;
    public bool IsAvailable => roots.Count > 0 || live.Count > 0;

    /// <summary>
    /// Refresh runs first so that ids and slots exist. Each retained root adds a slot, so an empty
    /// slot set means there are no roots, ids or slots to match. Gate prefabs are still recognized
    /// later by IsRetainedObject.
    /// </summary>
    public void CaptureIndexed(IEnumerable<ZDO> objects)
    {
        Refresh();
        if (retainedSlots.Count == 0) return;
        foreach (var zdo in objects) ObserveObject(zdo);
    }

    public static bool ProtectsSurfaceZone(int prefab) => prefab == Gate || prefab == GatePad ||
        prefab == GateEdge || prefab == Session;

    public static bool IsRunPrefab(int prefab) => prefab == MapRun || prefab == LegacyRun;

    /// <summary>
    /// Registers the object as a root if it is one, so the Refresh that follows retains it in the
    /// same call.
    /// </summary>
    public bool IsRetainedObject(ZDO zdo)
    {
        if (!zdo.IsValid()) return false;
        RememberRoot(zdo);
        Refresh();
        return ObserveObject(zdo);
    }

    /// <summary>
    /// Checks run cheapest first. A match by link or by slot is stored in retainedObjects, so later
    /// calls return at the first check even if the object has moved.
    /// </summary>
    private bool ObserveObject(ZDO zdo)
    {
        if (!zdo.IsValid()) return false;
        if (ProtectsSurfaceZone(zdo.GetPrefab()) || retainedRoots.Contains(zdo.m_uid) ||
            retainedObjects.Contains(zdo.m_uid)) return true;
        foreach (var link in Links)
        {
            // Retain never adds an empty id, so objects that lack the key, and read as "", cannot
            // match.
            if (!runIds.Contains(zdo.GetString(link, ""))) continue;
            retainedObjects.Add(zdo.m_uid);
            return true;
        }
        foreach (var slot in retainedSlots)
        {
            // Example: a hall-map slot at (1000, 5000, 2000) holds (1300, 5040, 2350), since dx is
            // 300 ≤ 320, dy is 40 ≤ 60 and dz is 350 ≤ 360. A point at z 1860 is outside, because
            // dz is -140 < -130.
            if (!Inside(new Vector3(slot.X, slot.Y, slot.Z), slot.Map, zdo.GetPosition())) continue;
            retainedObjects.Add(zdo.m_uid);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The order matters. Binding sets the reflected fields that ValidateLayouts reads, and roots
    /// gathered from live lists are added before the loop, so they are retained in the same pass.
    /// An invalid root makes ReadState throw, which aborts the refresh.
    /// </summary>
    private void Refresh()
    {
        BindLiveRuns();
        ValidateLayouts();
        foreach (var run in live) run.Observe(observeRoot);
        foreach (var root in roots.Values)
        {
            if (!IsRoot(root)) continue;
            Retain(root, ReadState(root));
        }
    }

    public void RememberRoot(ZDO zdo) { if (IsRoot(zdo)) roots[zdo.m_uid] = zdo; }
    private static bool IsRoot(ZDO zdo) => zdo.IsValid() && IsRunPrefab(zdo.GetPrefab());

    /// <summary>
    /// Hall-map roots use "hm." keys and legacy Halls roots use "h." keys. The schema version must
    /// be 1. The slot must be finite, above y 3000 (the same floor Inside uses) and within
    /// 1,000,000 on x and z; otherwise this throws.
    /// </summary>
    private static Vector3 ReadSlot(ZDO root, out bool map)
    {
        map = root.GetPrefab() == MapRun;
        if (root.GetInt(Hash(map ? "hm.v" : "h.v"), 0) != 1)
            throw Invalid(root, "unknown or uninitialized run schema");
        var slot = root.GetVec3(Hash(map ? "hm.slot" : "h.slot"), MissingSlot);
        if (!Finite(slot.x) || !Finite(slot.y) || !Finite(slot.z) || slot.y <= 3000f ||
            Math.Abs(slot.x) > 1_000_000f || Math.Abs(slot.z) > 1_000_000f)
            throw Invalid(root, "missing or invalid dungeon slot");
        return slot;
    }

    /// <summary>
    /// A status outside 0–6 for hall maps, or 0–4 for Halls, throws. The status itself is only
    /// validated, not stored.
    /// </summary>
    private RunState ReadState(ZDO root)
    {
        if (states.TryGetValue(root.m_uid, out var cached) && ReferenceEquals(cached.Root, root) &&
            cached.Revision == root.DataRevision) return cached.State;
        var slot = ReadSlot(root, out var map);
        var status = root.GetInt(Hash(map ? "hm.status" : "h.status"), -1);
        if (status < 0 || status > (map ? 6 : 4)) throw Invalid(root, "unknown run state");
        // Map roots store their run id. Legacy roots derive it from the ZDOID in hex, so UserID
        // 255 with ID 16 gives "ff-10". A map root without an id yields "", and it is then
        // retained only by its slot.
        var id = map
            ? root.GetString(Hash("hm.run"), "")
            : root.m_uid.UserID.ToString("x") + "-" + root.m_uid.ID.ToString("x");
        var state = new RunState(slot, map, id);
        states[root.m_uid] = (root, root.DataRevision, state);
        return state;
    }

    private void Retain(ZDO root, RunState state)
    {
        retainedRoots.Add(root.m_uid);
        if (!string.IsNullOrEmpty(state.Id)) runIds.Add(state.Id);
        var slot = state.Slot;
        retainedSlots.Add((slot.x, slot.y, slot.z, state.Map));
    }

    /// <summary>
    /// Box around a slot: y must be above 3000 and within 60 of the slot. Hall maps allow x ±320
    /// and z from -130 to +360, the reach constants RequireReach checks. Halls allow ±145 on both x
    /// and z.
    /// </summary>
    private static bool Inside(Vector3 slot, bool map, Vector3 p) =>
        p.y > 3000f && Math.Abs(p.y - slot.y) <= 60f && Math.Abs(p.x - slot.x) <= (map ? 320 : 145) &&
        p.z >= slot.z - (map ? 130 : 145) && p.z <= slot.z + (map ? 360 : 145);
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static int Hash(string key) => key.GetStableHashCode();
    private static Exception Invalid(ZDO root, string reason) => new InvalidOperationException(
        $"PoV dungeon protection: {(root.GetPrefab() == MapRun ? "PoV_HallMapRun" : "PoV_HallsRun")} " +
        $"{root.m_uid}: {reason}. FreshWorld cannot safely reset this world; PoV data was not changed.");

    private readonly struct RunState
    {
        public readonly Vector3 Slot;
        public readonly bool Map;
        public readonly string Id;
        public RunState(Vector3 slot, bool map, string id) { Slot = slot; Map = map; Id = id; }
    }

    /// <summary>
    /// Wraps one plugin run list and the getter of its runs' Z property, caching each run's ZDO for
    /// the current frame.
    /// </summary>
    private sealed class LiveRuns
    {
        private readonly IList list;
        private readonly MethodInfo getter;
        private readonly Dictionary<object, ZDO?> known = new();
        private int frame = -1;
        public LiveRuns(IList list, MethodInfo getter) { this.list = list; this.getter = getter; }
        public void Observe(Action<ZDO> observe)
        {
            // Clearing the cache when the frame changes means each run's getter is invoked at most
            // once per frame, unless its cached root was null or invalid.
            if (frame != Time.frameCount) { known.Clear(); frame = Time.frameCount; }
            for (var i = 0; i < list.Count; i++)
            {
                var run = list[i];
                if (run is null) continue;
                if (!known.TryGetValue(run, out var root) || root is null || !root.IsValid())
                    known[run] = root = getter.Invoke(run, null) as ZDO;
                if (root is not null) observe(root);
            }
        }
    }

    /// <summary>
    /// If the plugin is absent, live stays empty and no layout metadata is loaded. For each run
    /// type present, the hall-map type must keep its reach constants, Runs must be a static
    /// readonly List of that type, and Z must be a parameterless instance getter returning ZDO; any
    /// mismatch throws. Layout fields and caches are bound only when at least one run type was
    /// bound.
    /// </summary>
    private void BindLiveRuns()
    {
        if (bound) return;
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out var plugin))
        {
            bound = true;
            return;
        }
        var assembly = plugin.Instance.GetType().Assembly;
        foreach (var name in new[] { "PassiveTree.Encounters.HallMaps.HallMapRun", "PassiveTree.Encounters.Halls.HallsRun" })
        {
            var type = assembly.GetType(name);
            if (type is null) continue;
            if (name == "PassiveTree.Encounters.HallMaps.HallMapRun")
            {
                RequireReach(type, "ReachX", 320);
                RequireReach(type, "ReachZBack", 130);
                RequireReach(type, "ReachZFront", 360);
            }
            var field = type.GetField("Runs", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
            var getter = type.GetProperty("Z", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                ?.GetGetMethod(true);
            // The null-conditional comparison also rejects a missing Runs field.
            if (field?.IsInitOnly != true || field.FieldType != typeof(List<>).MakeGenericType(type) || getter is null ||
                getter.ReturnType != typeof(ZDO) || getter.GetParameters().Length != 0 || getter.IsStatic ||
                field.GetValue(null) is not IList list)
                throw new InvalidOperationException($"PoV dungeon protection: {name} live-run contract is unavailable; FreshWorld reset stopped.");
            live.Add(new LiveRuns(list, getter));
        }
        if (live.Count > 0)
        {
            var layout = assembly.GetType("PassiveTree.Encounters.Layout") ??
                throw new InvalidOperationException("PoV dungeon layout metadata is unavailable.");
            layoutParts = layout.GetField("Parts", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            layoutAnchors = layout.GetField("Anchors", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (layoutParts is null || !layoutParts.FieldType.IsGenericType ||
                layoutParts.FieldType.GetGenericTypeDefinition() != typeof(List<>) ||
                layoutAnchors?.FieldType != typeof(Dictionary<string, List<Vector3>>))
                throw new InvalidOperationException("PoV dungeon layout fields changed; reset stopped.");
            partPosition = layoutParts.FieldType.GetGenericArguments()[0]
                .GetField("Pos", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (partPosition?.FieldType != typeof(Vector3))
                throw new InvalidOperationException("PoV dungeon part coordinates are unavailable.");
            // Layout's own cache is required. The two owner caches are optional, but a present one
            // whose field type differs throws.
            AddLayoutCache(layout, "cache", layout, true);
            foreach (var (name, field) in new[]
            {
                ("PassiveTree.Encounters.HallMaps.HallMapLayouts", "cache"),
                ("PassiveTree.Encounters.Halls.HallsRooms", "fallback"),
            })
            {
                var owner = assembly.GetType(name);
                if (owner is not null) AddLayoutCache(owner, field, layout, false);
            }
        }
        bound = true;
    }

    private void AddLayoutCache(Type owner, string name, Type layout, bool hallsOnly)
    {
        var field = owner.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
        if (field?.FieldType != typeof(Dictionary<,>).MakeGenericType(typeof(string), layout) ||
            field.GetValue(null) is not IDictionary cache)
            throw new InvalidOperationException("PoV dungeon layout cache changed: " + owner.FullName + "." + name);
        layouts.Add((cache, hallsOnly ? "raw" : owner.Name));
    }

    /// <summary>
    /// Skips work within a frame while the total entry count is unchanged. A new frame or a changed
    /// count rescans every cache, though checkedLayouts limits measuring to layout and role pairs
    /// not seen before.
    /// </summary>
    private void ValidateLayouts()
    {
        var count = 0;
        foreach (var layout in layouts) count += layout.Cache.Count;
        if (layoutFrame == Time.frameCount && layoutCount == count) return;
        layoutFrame = Time.frameCount;
        layoutCount = count;
        foreach (var (cache, sourceRole) in layouts)
        {
            foreach (DictionaryEntry entry in cache)
            {
                if (entry.Value is not { } layout) continue;
                // A non-string key becomes "". In the raw context that is skipped, in
                // HallMapLayouts it counts as a cell, and in HallsRooms it throws.
                var role = LayoutRole(sourceRole, entry.Key as string ?? "");
                if (role is null || checkedLayouts.Contains((layout, role))) continue;
                if (layoutParts!.GetValue(layout) is not IList parts ||
                    layoutAnchors!.GetValue(layout) is not Dictionary<string, List<Vector3>> anchors)
                    throw new InvalidOperationException("PoV dungeon layout cannot be inspected.");
                foreach (var part in parts) CheckPosition((Vector3)partPosition!.GetValue(part)!, role);
                foreach (var points in anchors.Values) foreach (var p in points) CheckPosition(p, role);
                checkedLayouts.Add((layout, role));
            }
        }
    }

    /// <summary>
    /// Maps a cache entry name to a measuring role, or to null to skip it. Examples: "halls-hall-3"
    /// gives "hall"; in the raw context "halls-room-2" gives "room", "halls-kit-a" is skipped, and
    /// "halls-door" throws.
    /// </summary>
    private static string? LayoutRole(string context, string name)
    {
        if (context == "HallsRooms")
        {
            if (name.StartsWith("Lobby:", StringComparison.Ordinal)) return "lobby";
            if (name.StartsWith("Room:", StringComparison.Ordinal) ||
                name.StartsWith("Boss:", StringComparison.Ordinal)) return "room";
            if (name.StartsWith("Treasury:", StringComparison.Ordinal)) return "treasury";
            if (name.StartsWith("Entrance:", StringComparison.Ordinal)) return null;
            throw new InvalidOperationException("PoV Halls fallback role changed: " + name);
        }
        foreach (var kind in new[] { "cell", "arena", "hall", "seam" })
            if (name == "halls-" + kind || name.StartsWith("halls-" + kind + "-", StringComparison.Ordinal)) return kind;
        if (context == "HallMapLayouts") return "cell";
        foreach (var kind in new[] { "lobby", "room", "treasury" })
            if (name.StartsWith("halls-" + kind + "-", StringComparison.Ordinal)) return kind;
        if (!name.StartsWith("halls-", StringComparison.Ordinal) ||
            name.StartsWith("halls-kit-", StringComparison.Ordinal) ||
            name.StartsWith("halls-entrance-", StringComparison.Ordinal)) return null;
        throw new InvalidOperationException("PoV dungeon layout role is unknown: " + name);
    }

    /// <summary>
    /// Each position is local to the slot and must satisfy |y| ≤ 55, |x| ≤ the role's x, and z
    /// within [-down, up]. For example, a room point at (100, 10, -70) throws, because -70 &lt;
    /// -60.
    /// </summary>
    private static void CheckPosition(Vector3 position, string role)
    {
        var (x, down, up) = role switch
        {
            "cell" => (35, 125, 115),
            "arena" => (35, 15, 95),
            "hall" => (315, 105, 375),
            "seam" => (15, 15, 15),
            "lobby" => (55, 124, 156),
            "room" => (140, 60, 220),
            "treasury" => (140, 216, 64),
            _ => throw new InvalidOperationException("Unknown PoV dungeon layout role."),
        };
        if (!Finite(position.x) || !Finite(position.y) || !Finite(position.z) ||
            Math.Abs(position.y) > 55 || Math.Abs(position.x) > x ||
            position.z < -down || position.z > up)
            throw new InvalidOperationException("PoV " + role +
                " layout exceeds the verified slot envelope; reset stopped before deleting its content.");
    }

    /// <summary>
    /// The field must be a float constant exactly equal to expected; GetRawConstantValue returns it
    /// boxed, and Equals compares the two boxed floats.
    /// </summary>
    private static void RequireReach(Type type, string name, float expected)
    {
        var field = type.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
        if (field?.IsLiteral != true || field.FieldType != typeof(float) ||
            !Equals(field.GetRawConstantValue(), expected))
            throw new InvalidOperationException("PoV dungeon protection: " + type.FullName + "." + name +
                " slot geometry changed; FreshWorld reset stopped.");
    }
}
