/*
 * Decides which world objects a reset keeps while the PoV plugin is loaded, with five switches:
 * altars, blight, dungeons, merchants and treasure. Fixed prefabs are kept whenever their switch
 * is on. Treasure caches with an id are kept in state 0 or 2, and blight objects are kept while
 * their zone's controller is in state 0–2. Scanning, either CaptureControllers or IndexSavedObject
 * followed by FinishCapture, indexes controllers and dungeon roots, and dungeon decisions go to
 * PathOfValheimDungeons. Each positive answer is remembered by object id.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace FreshWorld.Engine;

internal sealed class PathOfValheimProtection
{
    private static readonly int WardenAltar = "PT_WardenAltar".GetStableHashCode();
    private static readonly int PowerAltar = "PT_PowerAltar".GetStableHashCode();
    private static readonly int Ragn = "PoV_Ragn".GetStableHashCode();
    private static readonly int Sigrid = "PoV_Sigrid".GetStableHashCode();
    private static readonly int Wanderer = "PoV_Wanderer".GetStableHashCode();
    private static readonly int TreasureCache = "PoV_TreasureCache".GetStableHashCode();
    /// <summary>
    /// ZDO keys read from treasure caches and from blight altars, monoliths and wardens.
    /// </summary>
    private static readonly int TreasureId = "pt.tmap.cache".GetStableHashCode();
    private static readonly int TreasureState = "pt.enc.state".GetStableHashCode();
    private static readonly int Controller = "PT_CorruptionZone".GetStableHashCode();
    private static readonly int BlightAltar = "PT_BlightAltar".GetStableHashCode();
    private static readonly int Monolith = "PT_RuneMonolith".GetStableHashCode();
    private static readonly int Uid = "pt_blight_uid".GetStableHashCode();
    private static readonly int Zone = "pt_blight_zone".GetStableHashCode();
    private static readonly int State = "pt_blight_state".GetStableHashCode();
    private static readonly int Warden = "pt_blight_warden".GetStableHashCode();

    private readonly bool _protectAltars, _protectBlight, _protectMerchants, _protectTreasure, _protectDungeons;
    /// <summary>
    /// Created here only when the plugin is loaded and dungeons are protected. IndexSavedObject
    /// also creates it on demand when it meets a run root.
    /// </summary>
    private PathOfValheimDungeons? _dungeons;
    /// <summary>
    /// Starts true when the plugin is loaded and any switch is on. Otherwise indexing sets it when
    /// it meets a protected prefab.
    /// </summary>
    public bool HasObjectiveProtection { get; private set; }
    /// <summary>
    /// Controllers by blight uid; the last one seen for a uid wins.
    /// </summary>
    private readonly Dictionary<string, ZDO> _controllers = new(StringComparer.Ordinal);
    /// <summary>
    /// Uids whose controller was seen in state 0–2. CaptureControllers clears _controllers but
    /// never this set, so a uid stays active once seen.
    /// </summary>
    private readonly HashSet<string> _active = new(StringComparer.Ordinal);
    private readonly HashSet<ZDOID> _protectedObjects = new();
    /// <summary>
    /// Frame of the last full scan, used to limit rescans to one per frame.
    /// </summary>
    private int _lastScanFrame = -1;

    public PathOfValheimProtection(bool protectAltars = true, bool protectBlight = true,
        bool protectDungeons = true, bool protectMerchants = true, bool protectTreasure = true)
    {
        _protectAltars = protectAltars; _protectBlight = protectBlight;
        _protectMerchants = protectMerchants; _protectTreasure = protectTreasure;
        _protectDungeons = protectDungeons;
        if (!Chainloader.PluginInfos.ContainsKey("treextr.pathofvalheiman")) return;
        HasObjectiveProtection = protectAltars | protectBlight | protectMerchants | protectTreasure | protectDungeons;
        if (protectDungeons) _dungeons = new PathOfValheimDungeons();
    }

    public bool IsRetainedDungeonObject(ZDO zdo) => _dungeons?.IsRetainedObject(zdo) == true;
    public bool HasDungeons => _dungeons?.IsAvailable == true;

    /// <summary>
    /// Runs only when blight or dungeon protection needs the index. Every valid object is indexed,
    /// and then the dungeon data is finished against the same collection.
    /// </summary>
    public void CaptureControllers()
    {
        if (!_protectBlight && !_protectDungeons) return;
        _controllers.Clear();
        var objects = GameWorld.AllZDOs();
        foreach (var zdo in objects)
        {
            if (!zdo.IsValid()) continue;
            IndexSavedObject(zdo);
        }
        FinishCapture(objects);
    }

    public void IndexSavedObject(ZDO zdo)
    {
        var prefab = zdo.GetPrefab();
        if (_protectDungeons && PathOfValheimDungeons.IsRunPrefab(prefab))
            (_dungeons ??= new PathOfValheimDungeons()).RememberRoot(zdo);
        if (_protectBlight && prefab == Controller)
        {
            HasObjectiveProtection = true;
            RememberController(zdo);
        }
        if (!HasObjectiveProtection && (IsFixedObjective(prefab) || _protectTreasure && prefab == TreasureCache))
            HasObjectiveProtection = true;
    }

    /// <summary>
    /// Recording the frame stops IsProtectedObject from rescanning in the same frame.
    /// </summary>
    public void FinishCapture(IEnumerable<ZDO> objects)
    {
        _lastScanFrame = Time.frameCount;
        _dungeons?.CaptureIndexed(objects);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each prefab group counts only when its own switch is
    /// on.
    /// </summary>
    private bool IsFixedObjective(int prefab) => _protectDungeons &&
        PathOfValheimDungeons.ProtectsSurfaceZone(prefab) || _protectAltars &&
        (prefab == WardenAltar || prefab == PowerAltar) || _protectMerchants &&
        (prefab == Ragn || prefab == Sigrid || prefab == Wanderer);

    public bool IsProtectedObject(ZDO zdo) => IsProtectedObject(zdo, true);
    /// <summary>
    /// The snapshot variant never triggers a full rescan.
    /// </summary>
    public bool IsProtectedSnapshotObject(ZDO zdo) => IsProtectedObject(zdo, false);

    private bool IsProtectedObject(ZDO zdo, bool refresh)
    {
        if (!zdo.IsValid()) return false;
        var prefab = zdo.GetPrefab();
        if (IsFixedObjective(prefab)) return true;
        if (_protectedObjects.Contains(zdo.m_uid)) return true;
        // A cache in any state other than 0 or 2 falls through to the blight checks.
        if (_protectTreasure && prefab == TreasureCache && !string.IsNullOrEmpty(zdo.GetString(TreasureId, "")))
        {
            var state = zdo.GetInt(TreasureState, 0);
            if (state is 0 or 2) return Retain(zdo, true);
        }
        if (!_protectBlight) return false;
        if (prefab == Controller)
        {
            RememberController(zdo);
            return Retain(zdo, _active.Contains(zdo.GetString(Uid, "")));
        }
        // An altar keys its zone by its own uid key. Monoliths and objects flagged as wardens use
        // the zone key; anything else gets "" and is not blight-protected.
        var uid = prefab == BlightAltar ? zdo.GetString(Uid, "") :
            prefab == Monolith || zdo.GetBool(Warden, false) ? zdo.GetString(Zone, "") : "";
        if (string.IsNullOrEmpty(uid)) return false;
        if (_active.Contains(uid)) return Retain(zdo, true);
        // Re-reads the indexed controller, because its state may have entered 0–2 since it was
        // indexed.
        if (_controllers.TryGetValue(uid, out var controller) && controller.IsValid() &&
            controller.GetPrefab() == Controller && controller.GetString(Uid, "") == uid)
        {
            RememberController(controller);
            if (_active.Contains(uid)) return Retain(zdo, true);
        }
        // At most one full rescan per frame. The final answer reflects whatever _active holds
        // afterward.
        if (refresh && _lastScanFrame != Time.frameCount) CaptureControllers();
        return Retain(zdo, _active.Contains(uid));
    }

    private bool Retain(ZDO zdo, bool protect)
    {
        if (protect) _protectedObjects.Add(zdo.m_uid);
        return protect;
    }

    /// <summary>
    /// Controllers without a uid are ignored. A state outside 0–2 leaves the uid's active status as
    /// it was.
    /// </summary>
    private void RememberController(ZDO zdo)
    {
        if (!zdo.IsValid() || zdo.GetPrefab() != Controller) return;
        var uid = zdo.GetString(Uid, "");
        if (string.IsNullOrEmpty(uid)) return;
        _controllers[uid] = zdo;
        var state = zdo.GetInt(State, 0);
        if (state is >= 0 and <= 2) _active.Add(uid);
    }
}
