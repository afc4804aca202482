/*
 * Tracks the dungeon interiors spawned by one plugin location so that a world reset either deletes
 * a whole dungeon or keeps it untouched. Capture scans saved objects and records each root (the
 * location proxy, or any object carrying a layout string) as an Interior, then links content to it
 * through dungeon IDs, target connections and saved packs. The oriented room boxes of each world
 * root come from LayoutContract, which reads the plugin's own layout types by reflection. Owner
 * resolves any object to an interior by root uid, then ID, then link, then position. Prepare
 * selects interiors anchored in the reset zones and returns a plan with a per-object retain test
 * and checks to run before and after deletion. Initialize must finish first, because boxes for
 * world roots need the entrance room it reads.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace FreshWorld.Engine
{
    /// <summary>
    /// Odin's Hollow reset adapter. Each interior is resolved from its saved location proxy and layout;
    /// content is owned through its dungeon ID, its attached link and saved pack, or its position inside the room bounds.
    /// </summary>
    internal sealed class OdinsHollowDungeons
    {
        private const string LocationName = "OdinsHollowDungeon";
        private const string PluginGuid = "org.bepinex.plugins.odinshollow";
        /// <summary>
        /// Created in Initialize or lazily in ReadBoxes; its constructor throws when the plugin is
        /// not loaded, so meeting any world root without the plugin stops the reset.
        /// </summary>
        private LayoutContract contract;
        /// <summary>
        /// Boxed nullable bounds of the fixed entrance room, read from the location prefab by
        /// Initialize; ReadBoxes throws while this is null.
        /// </summary>
        private object startRoom;
        /// <summary>
        /// Set by Capture when any saved object has a nonzero dungeon ID, even if no root claims
        /// it, which alone makes IsAvailable true.
        /// </summary>
        private bool hasTaggedObjects;

        /// <summary>
        /// Authoritative set of known roots keyed by uid; owners and sectors are derived from it
        /// and rebuilt by Reindex.
        /// </summary>
        private readonly Dictionary<ZDOID, Interior> roots = new Dictionary<ZDOID, Interior>();
        /// <summary>
        /// Dungeon ID to interior. ID 0 is never added, so lookups for untagged objects always
        /// miss.
        /// </summary>
        private readonly Dictionary<int, Interior> owners = new Dictionary<int, Interior>();
        /// <summary>
        /// Zone to every interior whose box bounds touch that zone, so a position lookup only tests
        /// interiors in the object's own zone.
        /// </summary>
        private readonly Dictionary<Vector2s, List<Interior>> sectors = new Dictionary<Vector2s, List<Interior>>();
        /// <summary>
        /// Content uid to owning root uid, filled by RememberLinks; Prepare clears and rebuilds it
        /// before deciding ownership.
        /// </summary>
        private readonly Dictionary<ZDOID, ZDOID> linked = new Dictionary<ZDOID, ZDOID>();
        /// <summary>
        /// Every object whose ID matched a root, kept so Prepare can read its target link and pack
        /// again.
        /// </summary>
        private readonly Dictionary<ZDOID, ZDO> contentSources = new Dictionary<ZDOID, ZDO>();
        /// <summary>
        /// Frame of the last Refresh; -1 guarantees the first call runs, and later calls in the
        /// same frame return at once.
        /// </summary>
        private int refreshedFrame = -1;

        private static readonly int LocationHash = LocationName.GetStableHashCode();
        /// <summary>
        /// Reads ZoneSystem's private location-by-hash table, used to find the dungeon definition
        /// without scanning the location list.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZoneSystem, Dictionary<int, ZoneSystem.ZoneLocation>> LocationsByHash =
            AccessTools.FieldRefAccess<ZoneSystem, Dictionary<int, ZoneSystem.ZoneLocation>>("m_locationsByHash");
        private static readonly int LayoutKey = "OH_DG_Layout".GetStableHashCode();
        private static readonly int IdKey = "OH_DG_Id".GetStableHashCode();
        private static readonly int PackKey = "OH_Pack".GetStableHashCode();
        private static readonly int LocationKey = "location".GetStableHashCode();

        /// <summary>Whether the Odin's Hollow plugin is loaded.</summary>
        public static bool IsInstalled => Chainloader.PluginInfos.ContainsKey(PluginGuid);

        /// <summary>True when this startup captured Odin's Hollow data or its generation contract.</summary>
        public bool IsAvailable => contract != null || roots.Count > 0 || hasTaggedObjects;

        /// <summary>Throws when a registered Hollow entrance is already placed in the world.</summary>
        public static void CheckMissingOwner(ZoneSystem world)
        {
            // Throws only when all three hold: the hash resolves to a definition, that definition
            // is the dungeon prefab, and some placed instance refers to that same definition
            // object.
            if (LocationsByHash(world).TryGetValue(LocationHash, out ZoneSystem.ZoneLocation definition) &&
                IsDungeonLocation(definition) &&
                world.m_locationInstances.Values.Any(instance => instance.m_placed && ReferenceEquals(instance.m_location, definition)))
            {
                throw new System.InvalidOperationException("A placed Odin's Hollow entrance requires the owning mod before reset.");
            }
        }

        /// <summary>
        /// Needs both a valid prefab per NativePlacement and an exact name match.
        /// </summary>
        private static bool IsDungeonLocation(ZoneSystem.ZoneLocation location) =>
            NativePlacement.IsValidLocationPrefab(location) && location.m_prefab.Name == LocationName;

        public IEnumerator Initialize(System.Action requireWorld)
        {
            // Without the dungeon location nothing is loaded and startRoom stays null.
            ZoneSystem.ZoneLocation definition = ZoneSystem.instance.m_locations.FirstOrDefault(IsDungeonLocation);
            if (definition == null)
            {
                yield break;
            }

            // Built before the prefab check, so a missing plugin throws here rather than later.
            contract = new LayoutContract();
            SoftReferenceableAssets.SoftReference<GameObject> entrance = definition.m_prefab;
            if (!entrance.IsValid)
            {
                throw new System.InvalidOperationException("Odin's Hollow requires a readable registered location prefab before reset.");
            }

            bool acquired = false;
            System.Diagnostics.Stopwatch loading = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Set before LoadAsync, so the finally block releases the reference whenever
                // loading was attempted, including when the wait throws.
                acquired = true;
                entrance.LoadAsync();
                while (!entrance.IsLoaded)
                {
                    // The caller's check runs on every waiting frame and once more after loading,
                    // before the asset is read.
                    requireWorld();
                    // Paused time is not counted: for example 10 s paused plus 25 s running stays
                    // under the 30 s limit and keeps waiting.
                    if (Time.timeScale <= 0f)
                    {
                        loading.Stop();
                    }
                    else
                    {
                        loading.Start();
                    }

                    if (loading.Elapsed.TotalSeconds >= 30.0)
                    {
                        throw new System.TimeoutException("Odin's Hollow entrance geometry did not load; no reset was started.");
                    }

                    yield return null;
                }

                requireWorld();
                // Reads the entrance room bounds while the asset is still held; it is released
                // right after.
                startRoom = contract.ReadStart(entrance.Asset);
            }
            finally
            {
                if (acquired)
                {
                    entrance.Release();
                }
            }
        }

        /// <summary>Returns whether this object is a Hollow root or carries a saved Hollow ID.</summary>
        public static bool HasSavedData(ZDO zdo) => IsRoot(zdo) || zdo.GetInt(IdKey, 0) != 0;

        /// <summary>
        /// Two passes over the same objects: roots are remembered and indexed first, so owners
        /// exists before the second pass links tagged content. Because both passes enumerate the
        /// source, a lazy snapshot is enumerated twice.
        /// </summary>
        public void Capture(IEnumerable<ZDO> snapshot = null)
        {
            IEnumerable<ZDO> saved = snapshot ?? GameWorld.AllZDOs();
            foreach (ZDO root in saved)
            {
                if (root.IsValid() && IsRoot(root))
                {
                    Remember(root);
                }
            }

            Reindex();
            foreach (ZDO zdo in saved)
            {
                if (!zdo.IsValid())
                {
                    continue;
                }

                int id = zdo.GetInt(IdKey, 0);
                if (id != 0)
                {
                    hasTaggedObjects = true;
                }

                // Tagged objects whose ID no root claims only set hasTaggedObjects; matched ones,
                // roots included, become content sources.
                if (owners.TryGetValue(id, out Interior owner))
                {
                    RememberLinks(zdo, owner);
                }
            }
        }

        /// <summary>
        /// A world root is the location proxy object whose saved location hash is the dungeon's.
        /// </summary>
        private static bool IsWorldRoot(ZDO zdo) =>
            zdo.GetInt(LocationKey, 0) == LocationHash &&
            ZoneSystem.instance.m_locationProxyPrefab != null &&
            zdo.GetPrefab() == ZoneSystem.instance.m_locationProxyPrefab.name.GetStableHashCode();

        /// <summary>
        /// Any object with a nonempty layout string also counts as a root, but ReadBoxes gives
        /// non-proxy roots no boxes, so they own content only by uid, ID or link.
        /// </summary>
        private static bool IsRoot(ZDO zdo) =>
            IsWorldRoot(zdo) || !string.IsNullOrEmpty(zdo.GetString(LayoutKey, ""));

        /// <summary>
        /// Returns true when an interior was added or replaced and false when the stored one still
        /// matches, letting callers skip Reindex.
        /// </summary>
        private bool Remember(ZDO zdo)
        {
            if (roots.TryGetValue(zdo.m_uid, out Interior current) && current.Matches(zdo))
            {
                return false;
            }

            // owners and sectors stay stale until the caller runs Reindex.
            roots[zdo.m_uid] = new Interior(zdo, ReadBoxes(zdo));
            return true;
        }

        private List<InteriorBox> ReadBoxes(ZDO root)
        {
            if (!IsWorldRoot(root))
            {
                return new List<InteriorBox>();
            }

            string layout = root.GetString(LayoutKey, "");
            if (contract == null)
            {
                contract = new LayoutContract();
            }

            // The entrance box uses startRoom, so a world root seen before Initialize finished
            // stops the reset here.
            if (startRoom == null)
            {
                throw Invalid("the fixed entrance room was not resolved", root);
            }

            // The first box is always the entrance room at the root's own pose, with zero offset
            // and identity rotation.
            List<InteriorBox> result = new List<InteriorBox> { contract.Transform(root, startRoom, Vector3.zero, Quaternion.identity) };
            // An empty layout is accepted only for a dungeon with no ID and no pending-content
            // flag; one that has either throws.
            if (layout.Length == 0)
            {
                if (root.GetInt(IdKey, 0) != 0 || root.GetBool("OH_DG_ContentPending".GetStableHashCode(), false))
                {
                    throw Invalid("content state has no saved layout", root);
                }

                return result;
            }

            // One further box per saved room, in the order the reader returned them.
            result.AddRange(contract.Read(root, layout));
            return result;
        }

        private void Refresh()
        {
            if (refreshedFrame == Time.frameCount)
            {
                return;
            }

            refreshedFrame = Time.frameCount;
            bool changed = false;
            // Copied to an array because Remember replaces entries in roots during the loop.
            foreach (Interior interior in roots.Values.ToArray())
            {
                // A ZDO whose uid no longer equals the recorded one is treated as gone, so its
                // entry is dropped rather than rebuilt.
                if (!interior.Root.IsValid() || interior.Root.m_uid != interior.RootId)
                {
                    roots.Remove(interior.RootId);
                    changed = true;
                }
                else if (!interior.Matches(interior.Root))
                {
                    // A root whose saved fields changed is rebuilt from its current state.
                    Remember(interior.Root);
                    changed = true;
                }
            }

            if (changed)
            {
                Reindex();
            }
        }

        /// <summary>
        /// Rebuilds both indexes from roots. Two roots with the same nonzero ID throw, so an ID
        /// always names one interior.
        /// </summary>
        private void Reindex()
        {
            owners.Clear();
            sectors.Clear();
            foreach (Interior interior in roots.Values)
            {
                if (interior.Id != 0)
                {
                    if (owners.ContainsKey(interior.Id))
                    {
                        throw Invalid("multiple roots share a dungeon ID", interior.Root);
                    }

                    owners.Add(interior.Id, interior);
                }

                foreach (Vector2s sector in interior.Zones)
                {
                    if (!sectors.TryGetValue(sector, out List<Interior> list))
                    {
                        sectors[sector] = list = new List<Interior>();
                    }

                    list.Add(interior);
                }
            }
        }

        /// <summary>
        /// Resolution order is root uid, dungeon ID, link, then position, and the first hit wins.
        /// An object tagged with A's ID that lies inside B's box belongs to A.
        /// </summary>
        private Interior Owner(ZDO zdo)
        {
            Refresh();
            // A root seen for the first time, or one that changed, is recorded and indexed before
            // it is looked up.
            if (IsRoot(zdo) && (!roots.TryGetValue(zdo.m_uid, out Interior current) || !current.Matches(zdo)))
            {
                Remember(zdo);
                Reindex();
            }

            if (roots.TryGetValue(zdo.m_uid, out Interior root))
            {
                return root;
            }

            if (owners.TryGetValue(zdo.GetInt(IdKey, 0), out Interior byId))
            {
                // Resolving by ID also records that object's links, so its targets and pack
                // members resolve later even without an ID of their own.
                RememberLinks(zdo, byId);
                return byId;
            }

            if (linked.TryGetValue(zdo.m_uid, out ZDOID rootId) && roots.TryGetValue(rootId, out Interior byLink))
            {
                return byLink;
            }

            // Only the zone of the object's own position is searched; no entry there means no
            // owner.
            if (!sectors.TryGetValue(ZoneSystem.GetZone(zdo.GetPosition()), out List<Interior> candidates))
            {
                return null;
            }

            Interior found = null;
            // If two different interiors contain the point, ownership is ambiguous and the reset
            // stops.
            foreach (Interior candidate in candidates)
            {
                if (candidate.Boxes.Any(box => box.Contains(zdo.GetPosition())))
                {
                    if (found != null && !ReferenceEquals(found, candidate))
                    {
                        throw Invalid("overlapping dungeon interiors", candidate.Root);
                    }

                    found = candidate;
                }
            }

            return found;
        }

        private void RememberLinks(ZDO parent, Interior owner)
        {
            // Kept as a content source so Prepare can read its links again later.
            contentSources[parent.m_uid] = parent;
            ZDOID childId = parent.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target);
            if (childId != ZDOID.None)
            {
                AddLink(childId, owner);
            }

            string packed = parent.GetString(PackKey, "");
            if (packed.Length == 0)
            {
                return;
            }

            // The pack is comma-separated user:counter pairs parsed with invariant culture; for
            // example "12:7,12:8" links two objects. Any token without exactly one colon or with
            // an unparsable number throws.
            foreach (string token in packed.Split(','))
            {
                string[] pair = token.Split(':');
                if (pair.Length != 2 || !long.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user) ||
                    !uint.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint counter))
                {
                    throw Invalid("invalid saved creature pack", parent);
                }

                AddLink(new ZDOID(user, counter), owner);
            }
        }

        private void AddLink(ZDOID id, Interior owner)
        {
            // A conflict exists only when the earlier owner differs and is still a known root; a
            // link to a dropped root is overwritten.
            if (linked.TryGetValue(id, out ZDOID existing) && existing != owner.RootId && roots.ContainsKey(existing))
            {
                throw Invalid("ambiguous content ownership", owner.Root);
            }

            linked[id] = owner.RootId;
        }

        /// <summary>Returns whether an object belongs to a Hollow interior or carries a Hollow ID.</summary>
        public bool IsRetainedObject(ZDO zdo) => zdo.IsValid() && (Owner(zdo) != null || zdo.GetInt(IdKey, 0) != 0);

        /// <summary>Validates ownership and returns the whole-root reset/retain predicate.</summary>
        public DungeonResetPlan Prepare(HashSet<Vector2s> resetAnchors, System.Func<Vector2s, bool> canReset, System.Func<ZDO, bool> retainForeign)
        {
            // Roots may have changed since Capture, so stale records are dropped or rebuilt first.
            Refresh();
            bool changed = false;
            // Picks up roots inside the reset zones that Capture did not see or that have changed
            // since.
            foreach (Vector2s anchor in resetAnchors)
            {
                foreach (ZDO zdo in GameWorld.GetZDOs(anchor))
                {
                    if (IsRoot(zdo))
                    {
                        changed |= Remember(zdo);
                    }
                }
            }

            if (changed)
            {
                Reindex();
            }

            // Only proxy roots anchored in a reset zone are selected; layout-only roots are never
            // deleted as a whole here.
            Interior[] selected = roots.Values.Where(interior => IsWorldRoot(interior.Root) && resetAnchors.Contains(interior.Anchor)).ToArray();
            foreach (Vector2s anchor in resetAnchors)
            {
                // Each reset zone holding a placed dungeon location needs exactly one selected
                // root anchored there; zero or two throw.
                if (ZoneSystem.instance.m_locationInstances.TryGetValue(anchor, out ZoneSystem.LocationInstance instance) && instance.m_placed &&
                    instance.m_location != null && IsDungeonLocation(instance.m_location) &&
                    selected.Count(interior => interior.Anchor == anchor) != 1)
                {
                    throw new System.InvalidOperationException($"Odin's Hollow at {anchor}: a unique saved location proxy is required before reset.");
                }
            }

            HashSet<ZDOID> chosen = new HashSet<ZDOID>(selected.Select(interior => interior.RootId));
            // Packs and target links can change after Capture, so the links are dropped and every
            // remembered content source is read again before any ownership decision.
            linked.Clear();
            foreach (ZDO source in contentSources.Values.ToArray())
            {
                if (source.IsValid() && owners.TryGetValue(source.GetInt(IdKey, 0), out Interior owner))
                {
                    RememberLinks(source, owner);
                }
            }

            HashSet<ZDO> deletedContent = new HashSet<ZDO>();
            if (selected.Length > 0)
            {
                // The first pass records links from every tagged object, so in the second pass
                // Owner finds linked content regardless of the order of the snapshot.
                ZDO[] snapshot = GameWorld.AllZDOs().Where(zdo => zdo.IsValid()).ToArray();
                foreach (ZDO zdo in snapshot)
                {
                    if (owners.TryGetValue(zdo.GetInt(IdKey, 0), out Interior owner))
                    {
                        RememberLinks(zdo, owner);
                    }
                }

                foreach (ZDO zdo in snapshot)
                {
                    Interior found = Owner(zdo);
                    if (found != null && chosen.Contains(found.RootId))
                    {
                        // A dungeon is deleted whole or not at all: if the caller wants to keep
                        // any of its content, the reset is blocked instead of partly deleting it.
                        if (retainForeign?.Invoke(zdo) == true)
                        {
                            throw new DungeonResetBlockedException($"Odin's Hollow {found.RootId}: protected foreign dungeon content overlaps this reset; skipped.");
                        }

                        deletedContent.Add(zdo);
                    }
                }
            }

            // Zones covered by the selected boxes, plus zones where owned content currently sits,
            // such as a linked creature that moved out of its room's zone.
            HashSet<Vector2s> protectedSectors = new HashSet<Vector2s>(selected.SelectMany(interior => interior.Zones));
            protectedSectors.UnionWith(deletedContent.Select(zdo => ZoneSystem.GetZone(zdo.GetPosition())));

            // Runs once before the plan is returned and is also handed to the plan; a root change
            // or a protected or loading zone stops the reset.
            void Validate()
            {
                foreach (Interior interior in selected)
                {
                    if (!interior.Root.IsValid() || !interior.Matches(interior.Root))
                    {
                        throw Invalid("layout or root changed before reset", interior.Root);
                    }
                }

                foreach (Vector2s sector in protectedSectors)
                {
                    if (!canReset(sector) || GameWorld.HasPendingZoneLoad(sector))
                    {
                        throw new DungeonResetBlockedException($"Odin's Hollow interior at {sector} is protected or loading; the entire dungeon reset was skipped.");
                    }
                }
            }

            // Foreign retention wins. An object with no owner is kept only if it carries a dungeon
            // ID; an owned object is kept unless its root was chosen.
            bool Retain(ZDO zdo)
            {
                if (retainForeign?.Invoke(zdo) == true)
                {
                    return true;
                }

                Interior owner = Owner(zdo);
                return owner == null ? zdo.GetInt(IdKey, 0) != 0 : !chosen.Contains(owner.RootId);
            }

            // Scans the world after deletion; any object still tied to a chosen interior by uid,
            // ID, link or position inside a box throws, as does a pending load in a protected
            // zone.
            void Confirm()
            {
                if (selected.Length == 0)
                {
                    return;
                }

                // Only nonzero IDs are checked, so untagged objects are not matched by ID.
                HashSet<int> ids = new HashSet<int>(selected.Select(interior => interior.Id).Where(id => id != 0));
                foreach (ZDO zdo in GameWorld.AllZDOs())
                {
                    if (zdo.IsValid() && (chosen.Contains(zdo.m_uid) || ids.Contains(zdo.GetInt(IdKey, 0)) || (linked.TryGetValue(zdo.m_uid, out ZDOID rootId) && chosen.Contains(rootId)) ||
                                          selected.Any(interior => interior.Boxes.Any(box => box.Contains(zdo.GetPosition())))))
                    {
                        throw Invalid("interior objects appeared or survived deletion", selected[0].Root);
                    }
                }

                if (protectedSectors.Any(GameWorld.HasPendingZoneLoad))
                {
                    throw Invalid("interior loading started during deletion", selected[0].Root);
                }
            }

            Validate();
            return new DungeonResetPlan(Retain, deletedContent, Validate, Confirm);
        }

        /// <summary>
        /// The message carries the root uid so the failing dungeon can be found in the log.
        /// </summary>
        private static System.Exception Invalid(string reason, ZDO root) =>
            new System.InvalidOperationException($"Odin's Hollow {root.m_uid}: {reason}; reset stopped before regeneration.");

        /// <summary>
        /// Holds the root's saved fields as they were at construction; Matches compares them with
        /// the live root to detect any change.
        /// </summary>
        private sealed class Interior
        {
            public readonly ZDO Root;
            public readonly ZDOID RootId;
            public readonly Vector2s Anchor;
            public readonly int Id;
            public readonly List<InteriorBox> Boxes;
            public readonly HashSet<Vector2s> Zones = new HashSet<Vector2s>();
            private readonly string layout;
            private readonly Vector3 position;
            private readonly Quaternion rotation;
            private readonly bool pending;
            private readonly bool manual;
            private readonly int prefab;
            private readonly int location;

            public Interior(ZDO root, List<InteriorBox> boxes)
            {
                Root = root;
                RootId = root.m_uid;
                Boxes = boxes;
                Id = root.GetInt(IdKey, 0);
                layout = root.GetString(LayoutKey, "");
                prefab = root.GetPrefab();
                location = root.GetInt(LocationKey, 0);
                position = root.GetPosition();
                rotation = root.GetRotation();
                Anchor = ZoneSystem.GetZone(position);
                pending = root.GetBool("OH_DG_ContentPending".GetStableHashCode(), false);
                manual = root.GetBool("OH_DG_Manual".GetStableHashCode(), false);
                // Each box's axis-aligned bounds is mapped to an inclusive range of zones; a box
                // spanning zones 3 to 4 in x and 5 in y adds (3,5) and (4,5).
                foreach (InteriorBox box in boxes)
                {
                    Vector2s min = ZoneSystem.GetZone(box.Bounds.min);
                    Vector2s max = ZoneSystem.GetZone(box.Bounds.max);
                    for (int x = min.x; x <= max.x; x++)
                    {
                        for (int y = min.y; y <= max.y; y++)
                        {
                            Zones.Add(new Vector2s(x, y));
                            // The limit counts distinct zones across all boxes of this interior,
                            // checked as each one is added.
                            if (Zones.Count > 4096)
                            {
                                throw Invalid("interior exceeds the supported sector range", root);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Needs the same ZDO instance and uid and equality of every captured field; any
            /// difference makes Refresh or Owner rebuild the interior.
            /// </summary>
            public bool Matches(ZDO root) =>
                ReferenceEquals(root, Root) && RootId == root.m_uid && prefab == root.GetPrefab() && location == root.GetInt(LocationKey, 0) &&
                Id == root.GetInt(IdKey, 0) && layout == root.GetString(LayoutKey, "") && position.Equals(root.GetPosition()) &&
                rotation.Equals(root.GetRotation()) && pending == root.GetBool("OH_DG_ContentPending".GetStableHashCode(), false) &&
                manual == root.GetBool("OH_DG_Manual".GetStableHashCode(), false);
        }

        /// <summary>
        /// Binds to the plugin's generation types by reflection and checks every member's signature
        /// up front, so a changed contract fails before any deletion.
        /// </summary>
        private sealed class LayoutContract
        {
            private readonly MethodInfo deserialize;
            private readonly System.Type dungeon;
            private readonly MethodInfo startConnector;
            private readonly MethodInfo startBounds;
            private readonly FieldInfo room;
            private readonly FieldInfo position;
            private readonly FieldInfo rotation;
            private readonly FieldInfo bounds;
            private readonly FieldInfo center;
            private readonly FieldInfo half;
            private readonly FieldInfo boxRotation;

            public LayoutContract()
            {
                if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo info))
                {
                    throw new System.InvalidOperationException("Saved Odin's Hollow dungeons require the owning mod to resolve their interior before reset.");
                }

                Assembly assembly = info.Instance.GetType().Assembly;
                // Types are looked up in the OdinsHollow.DungeonGen namespace of the plugin's
                // assembly; any missing one throws.
                System.Type Find(string name) => assembly.GetType("OdinsHollow.DungeonGen." + name) ?? throw new System.InvalidOperationException("Odin's Hollow layout contract is missing: " + name);
                System.Type placed = Find("PlacedRoom");
                System.Type template = Find("RoomTemplate");
                System.Type obb = Find("Obb");
                dungeon = Find("OHDungeon");
                startConnector = dungeon.GetMethod("FindStartConnector", BindingFlags.Instance | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null) ??
                    throw new System.InvalidOperationException("Odin's Hollow entrance connector is unavailable.");
                startBounds = dungeon.GetMethod("StartRoomBounds", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Transform) }, null) ??
                    throw new System.InvalidOperationException("Odin's Hollow entrance bounds are unavailable.");
                // The bounds method has to return a nullable of the box type, which ReadStart
                // relies on when it treats a null result as no bounds.
                if (startConnector.ReturnType != typeof(Transform) || startBounds.ReturnType != typeof(System.Nullable<>).MakeGenericType(obb))
                {
                    throw new System.InvalidOperationException("Odin's Hollow entrance geometry contract changed.");
                }

                // The reader takes a string, a by-ref int and a by-ref list of placed rooms and
                // returns bool.
                System.Type[] parameters = new[] { typeof(string), typeof(int).MakeByRefType(), typeof(List<>).MakeGenericType(placed).MakeByRefType() };
                deserialize = Find("DungeonManager").GetMethod("TryDeserialize", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, parameters, null) ??
                    throw new System.InvalidOperationException("Odin's Hollow layout reader is unavailable.");
                if (deserialize.ReturnType != typeof(bool))
                {
                    throw new System.InvalidOperationException("Odin's Hollow layout reader signature changed.");
                }

                room = Field(placed, "Room", template);
                position = Field(placed, "Position", typeof(Vector3));
                rotation = Field(placed, "Rotation", typeof(Quaternion));
                bounds = Field(template, "Bounds", obb);
                center = Field(obb, "Center", typeof(Vector3));
                half = Field(obb, "HalfExtents", typeof(Vector3));
                boxRotation = Field(obb, "Rotation", typeof(Quaternion));
            }

            private static FieldInfo Field(System.Type type, string name, System.Type expected)
            {
                // DeclaredOnly means an inherited field is not found and throws, as does any type
                // mismatch.
                FieldInfo result = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (result == null || result.FieldType != expected)
                {
                    throw new System.InvalidOperationException("Odin's Hollow layout field changed: " + type.Name + "." + name);
                }

                return result;
            }

            public object ReadStart(GameObject prefab)
            {
                // The entrance prefab has to carry the dungeon component; then the connector, and
                // then the bounds for it, are requested.
                Component component = prefab.GetComponent(dungeon);
                if (component != null && startConnector.Invoke(component, null) is Transform connector)
                {
                    object start = startBounds.Invoke(component, new object[] { connector });
                    // A nullable with no value comes back boxed as null, which leads to the throw
                    // below.
                    if (start != null)
                    {
                        return start;
                    }
                }

                throw new System.InvalidOperationException("Odin's Hollow fixed entrance room cannot be resolved; reset stopped.");
            }

            public List<InteriorBox> Read(ZDO root, string layout)
            {
                // The first chunk must begin with the OHDG1; prefix, each following chunk is one
                // room, and at most 4096 rooms are allowed. For "OHDG1;x|a|b" exactly 2 rooms must
                // be returned. A root without a dungeon ID is rejected too.
                string[] chunks = layout.Split('|');
                if (!chunks[0].StartsWith("OHDG1;", System.StringComparison.Ordinal) || chunks.Length > 4097 || root.GetInt(IdKey, 0) == 0)
                {
                    throw Invalid("unsupported saved layout", root);
                }

                // By-ref arguments are written back into this array, so after the call index 2
                // holds the room list.
                object[] arguments = { layout, 0, null };
                if (!(deserialize.Invoke(null, arguments) is bool ok && ok) || !(arguments[2] is IList rooms) || rooms.Count != chunks.Length - 1)
                {
                    throw Invalid("saved rooms are missing or unreadable", root);
                }

                List<InteriorBox> result = new List<InteriorBox>();
                foreach (object placed in rooms)
                {
                    object template = room.GetValue(placed);
                    object box = bounds.GetValue(template);
                    Vector3 p = (Vector3)position.GetValue(placed);
                    Quaternion r = (Quaternion)rotation.GetValue(placed);
                    result.Add(Transform(root, box, p, r));
                }

                return result;
            }

            /// <summary>
            /// The room pose is relative to the root and the box pose is relative to the room. With
            /// the root at (0,2000,0) unrotated, p=(10,0,0), identity r and center (0,1,0), the
            /// world center is (10,2001,0).
            /// </summary>
            public InteriorBox Transform(ZDO root, object box, Vector3 p, Quaternion r)
            {
                Vector3 local = (Vector3)center.GetValue(box);
                Vector3 extent = (Vector3)half.GetValue(box);
                Quaternion boxLocalRotation = (Quaternion)boxRotation.GetValue(box);
                // Half extents must be finite, non-negative and at most 1024 long, and both
                // rotations must be within 0.01 of unit length.
                if (!Finite(p) || !Finite(local) || !Finite(extent) || extent.x < 0f || extent.y < 0f || extent.z < 0f || extent.magnitude > 1024f || !Valid(r) || !Valid(boxLocalRotation))
                {
                    throw Invalid("invalid room geometry", root);
                }

                Quaternion finalRotation = root.GetRotation() * r;
                Vector3 worldCenter = root.GetPosition() + root.GetRotation() * p + finalRotation * local;
                Quaternion worldRotation = finalRotation * boxLocalRotation;
                // Starts at the center and takes in all eight rotated corners, giving the
                // axis-aligned bounds used for zone indexing.
                Bounds result = new Bounds(worldCenter, Vector3.zero);
                for (int x = -1; x <= 1; x += 2)
                {
                    for (int y = -1; y <= 1; y += 2)
                    {
                        for (int z = -1; z <= 1; z += 2)
                        {
                            result.Encapsulate(worldCenter + worldRotation * new Vector3(x * extent.x, y * extent.y, z * extent.z));
                        }
                    }
                }

                // The whole box must lie at or above height 1000 and within 1,000,000 on x and z;
                // in the example above, a half height of 2 gives a minimum y of 1999, which
                // passes.
                if (!Finite(result.min) || !Finite(result.max) || result.min.y < 1000f || Mathf.Abs(result.min.x) > 1000000f || Mathf.Abs(result.max.x) > 1000000f || Mathf.Abs(result.min.z) > 1000000f || Mathf.Abs(result.max.z) > 1000000f)
                {
                    throw Invalid("interior is outside the supported elevated world space", root);
                }

                return new InteriorBox(worldCenter, worldRotation, extent, result);
            }

            private static bool Finite(Vector3 p) => !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
            /// <summary>
            /// Checks that all four components are finite and that the squared norm is within 0.01
            /// of 1.
            /// </summary>
            private static bool Valid(Quaternion q) => Finite(new Vector3(q.x, q.y, q.z)) && !float.IsNaN(q.w) && !float.IsInfinity(q.w) && System.Math.Abs(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w - 1f) < 0.01;
        }

        /// <summary>
        /// An oriented box: Contains rotates the point into the box frame and compares each axis
        /// with the half extents, faces included.
        /// </summary>
        private sealed class InteriorBox
        {
            private readonly Vector3 center;
            private readonly Vector3 half;
            private readonly Quaternion inverse;
            public readonly Bounds Bounds;

            public InteriorBox(Vector3 center, Quaternion rotation, Vector3 half, Bounds bounds)
            {
                this.center = center;
                this.half = half;
                inverse = Quaternion.Inverse(rotation);
                Bounds = bounds;
            }

            public bool Contains(Vector3 point)
            {
                Vector3 local = inverse * (point - center);
                // With center at origin, half extents (1,1,1) and a 45 degree turn about y, the
                // point (1.2,0,0) maps to about 0.85 on x and z, so it is inside.
                return System.Math.Abs(local.x) <= half.x && System.Math.Abs(local.y) <= half.y && System.Math.Abs(local.z) <= half.z;
            }
        }
    }
}
