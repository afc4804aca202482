/*
 * Reads Path of Valheiman's world-key lines through reflected accessors and turns altar and
 * halls-gate keys into coordinate records. For each record with no matching object nearby and no
 * same-prefab neighbour within 30 units, it recreates the persistent world object. Run is a
 * coroutine with two passes: it checks every record in a fixed order and collects candidates,
 * then, if there are any, runs a maintenance save and places each candidate. Before each write it
 * re-reads and re-checks the records. RequireWorld is called around yields and writes, so the run
 * throws if the server, world or subsystem singletons captured in the constructor change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace FreshWorld.Engine
{
    /// <summary>
    /// Restores Path of Valheiman placements only when a saved world record uniquely
    /// describes a missing object. Ambiguous or invalid records are skipped; the tool
    /// never invents a location.
    /// </summary>
    internal sealed class PathOfValheimRepair
    {
        /// <summary>
        /// Bounds the unpaused time WaitForWorld spends waiting for an in-progress save, and is
        /// also passed to the maintenance save that runs before placement.
        /// </summary>
        private const float SaveTimeoutSeconds = 180f;
        private const string HallsGate = "PoV_HallsGate";
        /// <summary>
        /// ZDO keys, hashed with GetStableHashCode, under which a restored gate stores its site id,
        /// theme, variant and encounter level; Observe reads GateSite back to detect a gate that
        /// already exists.
        /// </summary>
        private static readonly int GateSite = "h.gsite".GetStableHashCode();
        private static readonly int GateTheme = "h.gtheme".GetStableHashCode();
        private static readonly int GateVariant = "h.gvar".GetStableHashCode();
        private static readonly int EncounterLevel = "pt.enc.lvl".GetStableHashCode();
        /// <summary>
        /// Singletons captured at construction; RequireWorld compares them with the live instances
        /// so that a world reload mid-run throws instead of writing into another world.
        /// </summary>
        private readonly ZNet network;
        private readonly ZoneSystem zones;
        private readonly ZDOMan manager;
        private readonly ZNetScene scene;
        private readonly WorldGenerator generator;
        private readonly long worldUid;
        /// <summary>
        /// Reflected static accessors: lines returns the plugin's world-key strings and synced
        /// reports whether they are ready to read.
        /// </summary>
        private readonly MethodInfo lines;
        private readonly MethodInfo synced;
        private readonly bool hasEntranceSeating;
        private readonly Action requireAuthority;
        private readonly Action<string> log;
        /// <summary>
        /// Outcome counters for Summary; invalid is reset on every ReadRecords call, so it reflects
        /// the most recent read.
        /// </summary>
        private int restored;
        private int existing;
        private int skipped;
        private int invalid;

        public string Summary => $"PoV repair: restored={restored}, existing={existing}, skipped={skipped}, invalid records={invalid}.";

        /// <summary>
        /// Throws if the plugin is absent, or if WorldKeys lacks a public static parameterless
        /// Lines returning IReadOnlyList&lt;string&gt; and a bool Synced getter; these exact type
        /// checks make the casts in ReadRecords hold. hasEntranceSeating records whether the plugin
        /// defines a HallsSeat type, which makes Observe refuse every gate.
        /// </summary>
        public PathOfValheimRepair(Action requireAuthority, Action<string> log)
        {
            network = ZNet.instance; zones = ZoneSystem.instance; manager = ZDOMan.instance;
            scene = ZNetScene.instance; generator = WorldGenerator.instance; worldUid = ZNet.instance.GetWorldUID();
            this.requireAuthority = requireAuthority; this.log = log;
            if (!Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out var info)) throw new InvalidOperationException("Path of Valheiman is not installed on this host.");
            var asm = info.Instance.GetType().Assembly;
            hasEntranceSeating = asm.GetType("PassiveTree.Encounters.Halls.HallsSeat") != null;
            var keys = asm.GetType("PassiveTree.WorldKeys");
            var sourceLines = keys?.GetMethod("Lines", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            var readySource = keys?.GetProperty("Synced", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
            if (sourceLines?.ReturnType != typeof(IReadOnlyList<string>) || readySource?.ReturnType != typeof(bool) || readySource.GetParameters().Length != 0) throw new InvalidOperationException("PoV WorldKeys read contract is unavailable; no coordinates were inferred.");
            lines = sourceLines; synced = readySource;
        }

        public IEnumerator Run()
        {
            RequireWorld();
            var records = ReadRecords();
            var candidates = new List<Record>();
            // HashSet order is unspecified, so sorting by prefab (ordinal), then X, then Z makes
            // the checks and the log output repeatable.
            foreach (var record in records.OrderBy(r => r.Prefab, StringComparer.Ordinal).ThenBy(r => r.X).ThenBy(r => r.Z))
            {
                yield return WaitForWorld();
                var reason = Observe(record, records);
                // RequirePrefab throws here, so a missing or non-persistent prefab aborts the run
                // before the save or any placement.
                if (reason == null) { RequirePrefab(record.Prefab); candidates.Add(record); }
                else CountSkipped(record, reason);
                yield return null;
            }
            // With nothing to restore, no maintenance save is started.
            if (candidates.Count == 0) yield break;

            yield return FreshWorld.Backend.MaintenanceSave.Run(network, zones, RequireWorld, log,
                "before PoV repair", SaveTimeoutSeconds);
            foreach (var record in candidates)
            {
                yield return WaitForWorld();
                var prefab = RequirePrefab(record.Prefab);
                // Ground height comes from the world generator at X/Z, not from loaded terrain; a
                // NaN or infinite value aborts the run rather than placing an object at a bad
                // height.
                float h = generator.GetHeight(record.X, record.Z);
                if (float.IsNaN(h) || float.IsInfinity(h)) throw new InvalidOperationException("PoV placement returned an invalid height: " + Label(record));
                var pos = new Vector3(record.X, h, record.Z);
                // Yaw is a fixed function of the coordinates, so a given record gets the same
                // rotation on every run. Example: an altar at (10, 20) gives |51.7 + 46.2| % 360 =
                // 97.9 degrees.
                float yaw = record.Prefab == "PT_WardenAltar"
                    ? Math.Abs(record.X * 5.17f + record.Z * 2.31f) % 360f
                    : Math.Abs(record.X * 7.31f + record.Z * 3.17f) % 360f;
                // Gates snap to steps of 22.5 degrees. Example: (3, 4) gives (111 + 44) % 16 = 11,
                // so 247.5 degrees; C# remainder keeps the dividend's sign, so (-1, 0) gives -5
                // and -112.5 degrees.
                if (record.Prefab == HallsGate)
                    yaw = (record.X * 37L + record.Z * 11L) % 16L * 22.5f;
                RequireWorld();
                // The save and the earlier yields may have changed the plugin's records or the
                // world, so the record is re-read and re-observed; Contains compares every field,
                // so a record whose site data changed counts as removed.
                var current = ReadRecords();
                string again = current.Contains(record) ? Observe(record, current) : "record was removed";
                if (again != null) { CountSkipped(record, again); continue; }
                RequireWorld();
                // Last check before writing; nothing yields between here and ZDO creation.
                if (network.IsSaving() || Time.timeScale <= 0f) throw new InvalidOperationException("World saving or pause state changed during PoV placement; repair stopped.");
                ZDO zdo = null;
                // If any step throws after creation, the partly configured ZDO is destroyed before
                // the exception is rethrown, so no half-set object is left behind.
                try
                {
                    zdo = manager.CreateNewZDO(pos, record.Prefab.GetStableHashCode());
                    zdo.Persistent = true; zdo.Type = prefab.m_type; zdo.Distant = false;
                    zdo.SetPrefab(record.Prefab.GetStableHashCode());
                    zdo.SetRotation(Quaternion.Euler(0f, yaw, 0f));
                    if (record.Prefab == HallsGate)
                    {
                        // These values come from the site token and the gate line parsed in
                        // ReadGateRecords.
                        zdo.Set(GateSite, record.Site);
                        zdo.Set(GateTheme, record.Theme);
                        zdo.Set(GateVariant, record.Variant);
                        zdo.Set(EncounterLevel, record.Level);
                    }
                    manager.SetDirtySector(zdo);
                }
                catch { if (zdo != null) manager.DestroyZDO(zdo); throw; }
                restored++;
                log("Restored " + Label(record) + ".");
                yield return null;
            }
        }

        /// <summary>
        /// Runs the caller's authority check, then throws unless the maintenance gate is active and
        /// this host is still the running server of the same world UID, with no load error and the
        /// same subsystem instances.
        /// </summary>
        private void RequireWorld()
        {
            requireAuthority();
            if (!FreshWorld.Backend.MaintenanceGate.IsActive || network != ZNet.instance || !network.IsServer()
                || network.HaveStopped || network.GetWorldUID() != worldUid || ZNet.m_loadError
                || zones != ZoneSystem.instance || manager != ZDOMan.instance
                || scene != ZNetScene.instance || generator != WorldGenerator.instance)
                throw new InvalidOperationException("The PoV repair's hosting world or subsystems changed.");
        }

        /// <summary>
        /// Returns once no save is in progress. The stopwatch runs only while the game is unpaused,
        /// so time spent paused does not count toward the timeout.
        /// </summary>
        private IEnumerator WaitForWorld()
        {
            var waiting = Stopwatch.StartNew();
            for (;;)
            {
                RequireWorld();
                if (Time.timeScale <= 0f) { waiting.Stop(); yield return null; continue; }
                waiting.Start();
                if (!network.IsSaving()) yield break;
                if (waiting.Elapsed.TotalSeconds > SaveTimeoutSeconds) throw new TimeoutException("World saving did not finish before PoV repair.");
                yield return null;
            }
        }

        /// <summary>
        /// Resolves the prefab by its stable hash and throws unless it has a ZNetView marked
        /// persistent; Run copies that view's m_type onto the new ZDO.
        /// </summary>
        private ZNetView RequirePrefab(string name)
        {
            var loaded = scene.GetPrefab(name.GetStableHashCode());
            var prefab = loaded == null ? null : loaded.GetComponent<ZNetView>();
            if (prefab == null || !prefab.m_persistent) throw new InvalidOperationException("The persistent PoV prefab is unavailable: " + name);
            return prefab;
        }

        /// <summary>
        /// Returns null when the record can be placed, otherwise a reason; CountSkipped counts the
        /// exact string "already exists" as existing rather than skipped.
        /// </summary>
        private string Observe(Record record, HashSet<Record> records)
        {
            var zone = ZoneSystem.GetZone(new Vector3(record.X, 0f, record.Z));
            int hash = record.Prefab.GetStableHashCode();
            // A gate exists if any valid ZDO of the gate prefab carries the same site id, wherever
            // it stands.
            if (record.Prefab == HallsGate && GameWorld.AllZDOs().Any(obj => obj.IsValid()
                && obj.GetPrefab() == hash && obj.GetString(GateSite, "") == record.Site)) return "already exists";
            // Gates are refused outright when the plugin has entrance seating or when either the
            // gate pad or the gate edge prefab is registered.
            if (record.Prefab == HallsGate && (hasEntranceSeating
                || scene.GetPrefab(PathOfValheimDungeons.GatePad) != null
                || scene.GetPrefab(PathOfValheimDungeons.GateEdge) != null))
                return "this entrance needs PoV terrain placement; visit the original site so PoV can check it";
            bool distant = false;
            // Scans the record's zone and its eight neighbours; with 64-unit zones, as
            // ValidCoordinate's arithmetic assumes, this covers every point within 30 units.
            for (int dx = zone.x - 1; dx <= zone.x + 1; dx++)
                for (int dz = zone.y - 1; dz <= zone.y + 1; dz++)
                    foreach (var obj in GameWorld.GetZDOs(new Vector2s(dx, dz)))
                    {
                        if (!obj.IsValid() || obj.GetPrefab() != hash) continue;
                        var pos = obj.GetPosition();
                        double d = Distance(record.X, record.Z, pos.x, pos.z);
                        // Distance is squared, so 4 means 2 units and 900 means 30. Example:
                        // record (100, 100) and object (103, 104) give 25, which is ambiguous but
                        // not existing. A gate never counts as existing here, so a nearby gate
                        // only makes its position ambiguous.
                        if (d <= 4d && record.Prefab != HallsGate) return "already exists";
                        if (d <= 900d) distant = true;
                    }
            if (distant) return "an object of the same prefab is within 30m; position is ambiguous";
            // Checks against the full record set; the HashSet has already collapsed exact
            // duplicates, and Equals excludes the record itself.
            if (records.Any(other => other.Prefab == record.Prefab && !other.Equals(record) && Distance(record.X, record.Z, other.X, other.Z) <= 900d))
                return "another record for the same prefab is within 30m; position is ambiguous";
            return null;
        }

        /// <summary>
        /// Returns the squared horizontal distance; callers compare it with squared thresholds.
        /// </summary>
        private static double Distance(double x, double z, double otherX, double otherZ)
        {
            double dx = x - otherX, dz = z - otherZ;
            return dx * dx + dz * dz;
        }

        private HashSet<Record> ReadRecords()
        {
            // Throws unless Synced returns true and Lines returns a list, so a half-loaded world
            // does not produce an empty record set.
            if (synced.Invoke(null, null) is not bool ready || !ready) throw new InvalidOperationException("Path of Valheiman world records are not ready; try again after loading finishes.");
            if (lines.Invoke(null, null) is not IReadOnlyList<string> source) throw new InvalidOperationException("PoV returned no world record collection.");
            // ReadGateRecords adds to the same freshly reset counter.
            var values = new HashSet<Record>(); invalid = 0;
            // Copied to an array so the same snapshot feeds both parsers.
            string[] raw = source.ToArray();
            foreach (var line in raw)
            {
                if (line == null) continue;
                // Only the first space-separated token is parsed for altars; the rest of the line
                // is ignored.
                string key = line.Split(' ')[0];
                // This key shares the pov_power_at_ prefix but holds no coordinates; without this
                // skip it would count as invalid.
                if (key.Equals("pov_power_at_done_1", StringComparison.OrdinalIgnoreCase)) continue;
                string prefix = null, prefab = "PT_WardenAltar";
                if (key.StartsWith("pov_warden_altars_2_", StringComparison.OrdinalIgnoreCase)) prefix = "pov_warden_altars_2_";
                else if (key.StartsWith("pov_warden_altar_1_", StringComparison.OrdinalIgnoreCase)) prefix = "pov_warden_altar_1_";
                else if (key.StartsWith("pov_power_at_", StringComparison.OrdinalIgnoreCase)) { prefix = "pov_power_at_"; prefab = "PT_PowerAltar"; }
                else continue;
                // Example: pov_power_at_120_-45 gives PT_PowerAltar at (120, -45); a third part, a
                // non-integer or an out-of-range zone counts as invalid.
                var parts = key.Substring(prefix.Length).Split('_');
                if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                    || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int z)
                    || !ValidCoordinate(x) || !ValidCoordinate(z)) { invalid++; continue; }
                values.Add(new Record(prefab, x, z));
            }
            ReadGateRecords(raw, values);
            return values;
        }

        private void ReadGateRecords(string[] source, HashSet<Record> records)
        {
            // Groups lines by their first token and keeps the rest of each line as a second
            // element; a line with no space gives a one-element array.
            var grouped = source.Where(line => line != null).Select(line => line.Split(new[] { ' ' }, 2))
                .GroupBy(parts => parts[0], StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
            var anchors = new Dictionary<string, (int X, int Z, int Theme, int Variant)>(StringComparer.Ordinal);
            var ambiguous = new HashSet<string>(StringComparer.Ordinal);
            // Exactly one sites line with a value is required; otherwise there are no anchors and
            // every gate line below counts as invalid. Its value is a dot-separated list of
            // x_z_flags_variant tokens.
            if (grouped.TryGetValue("pov_hallssites", out var siteRecords) && siteRecords.Length == 1 && siteRecords[0].Length == 2)
                foreach (var token in siteRecords[0][1].Split('.'))
                {
                    var parts = token.Split('_');
                    // A token whose x or z can't be read or falls outside the short range has no
                    // usable id, so it is only counted as invalid.
                    if (parts.Length < 2 || !Integer(parts[0], out int x) || !Integer(parts[1], out int z)
                        || x < short.MinValue || x > short.MaxValue || z < short.MinValue || z > short.MaxValue)
                    { invalid++; continue; }
                    string id = FormattableString.Invariant($"{x}_{z}");
                    // Once the id is known, a malformed remainder marks that id ambiguous, so its
                    // gate is rejected instead of being restored with guessed data.
                    if (parts.Length != 4 || !Integer(parts[2], out int flags) || !Integer(parts[3], out int variant)
                        || variant < 0 || variant > 2) { ambiguous.Add(id); invalid++; continue; }
                    // Only these single flag values map to a theme index. For example, token
                    // "10_-5_16_0" gives id "10_-5", theme 4 and variant 0.
                    int theme = flags switch { 1 => 0, 8 => 1, 2 => 2, 4 => 3, 16 => 4, 512 => 5, 32 => 6, 64 => 7, _ => -1 };
                    if (theme < 0) { ambiguous.Add(id); invalid++; continue; }
                    // A repeated id is marked ambiguous; the first anchor stays in the dictionary,
                    // but the ambiguous check below blocks it.
                    if (anchors.ContainsKey(id)) { ambiguous.Add(id); continue; }
                    anchors.Add(id, (x, z, theme, variant));
                }
            foreach (var group in grouped.Where(pair => pair.Key.StartsWith("pov_hallsgate_", StringComparison.Ordinal)))
            {
                // Gate keys spell a minus as m, so pov_hallsgate_10_m5 gives id "10_-5".
                // Rebuilding the key rejects a key that already held a literal minus, such as
                // pov_hallsgate_10_-5.
                string id = group.Key.Substring("pov_hallsgate_".Length).Replace("m", "-");
                if (group.Key != "pov_hallsgate_" + id.Replace("-", "m") || group.Value.Length != 1 || group.Value[0].Length != 2
                    || ambiguous.Contains(id) || !anchors.TryGetValue(id, out var anchor)) { invalid++; continue; }
                // The value is x_z_level for the gate's own position, which need not equal the
                // site coordinates; level must be positive.
                var value = group.Value[0][1].Split('_');
                if (value.Length != 3 || !Integer(value[0], out int x) || !Integer(value[1], out int z) || !ValidCoordinate(x)
                    || !ValidCoordinate(z) || !Integer(value[2], out int level) || level <= 0) { invalid++; continue; }
                // The variant is the site token's own. For example, token "3_4_8_2" gives variant 2.
                records.Add(new Record(HallsGate, x, z, id, anchor.Theme, anchor.Variant, level));
            }
        }

        private static bool Integer(string text, out int value) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Mirrors a floor((v + 32) / 64) zone index and requires it to lie strictly inside the
        /// short range. Example: 100 gives floor(2.06) = 2.
        /// </summary>
        private static bool ValidCoordinate(int value)
        {
            float scaled = (float)((value + 32d) / 64d);
            double zone = Math.Floor(scaled);
            return zone > short.MinValue && zone < short.MaxValue;
        }

        /// <summary>
        /// Existing objects are counted silently; every other reason is counted and logged.
        /// </summary>
        private void CountSkipped(Record record, string reason)
        {
            if (reason == "already exists") { existing++; return; }
            skipped++;
            log("Skipped " + Label(record) + ": " + reason + ".");
        }

        /// <summary>
        /// Only gate records carry a non-empty Site, so only their labels show it.
        /// </summary>
        private static string Label(Record record) => FormattableString.Invariant($"{record.Prefab} at X/Z=({record.X},{record.Z})") + (record.Site.Length == 0 ? "" : " site=" + record.Site);

        /// <summary>
        /// Equality covers all eight fields, which lets the HashSet collapse duplicate keys and
        /// lets Run's Contains check detect a changed record.
        /// </summary>
        private readonly struct Record : IEquatable<Record>
        {
            public readonly string Prefab, Site;
            public readonly int X, Z, Theme, Variant, Level, Mode;
            public Record(string prefab, int x, int z, string site = "", int theme = 0, int variant = 0, int level = 0, int mode = 0)
            { Prefab = prefab; X = x; Z = z; Site = site; Theme = theme; Variant = variant; Level = level; Mode = mode; }
            private (string, int, int, string, int, int, int, int) Identity => (Prefab, X, Z, Site, Theme, Variant, Level, Mode);
            public bool Equals(Record other) => Identity.Equals(other.Identity);
            public override bool Equals(object obj) => obj is Record other && Equals(other);
            public override int GetHashCode() => Identity.GetHashCode();
        }
    }
}
