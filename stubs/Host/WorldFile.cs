// Stand-in for the game's world save and start-up: a world file in plain text that a user can
// write, and the host's part that loads it, loads the plug-ins and types console commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

/// <summary>
/// One entry a line; a line that starts with '#' is a comment. A name that the saving game did not
/// know is written as '#' and its hash. For example:
/// <code>
/// installed treextr.pathofvalheiman
/// key pov_power_at_100_200
/// generated 0 0
/// loading 3 3
/// location OdinsHollowDungeon
/// instance OdinsHollowDungeon 2 2 placed
/// object PT_CorruptionZone 10 30 20 id=1:5 rot=0,90,0 target=1:6 pt_blight_uid=s:abc pt_blight_state=i:1
/// </code>
/// An object's values are typed: s: text, i: a whole number or a name that is read as its hash,
/// b: true or false, v: x,y,z. A rotation is three Euler angles or a quaternion's x,y,z,w.
/// </summary>
public static class WorldFile
{
    private static readonly List<string> installed = new();

    public static void Load(string path, Action<string> install)
    {
        var lines = File.ReadAllLines(path).Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(words => words.Length > 0 && !words[0].StartsWith('#')).ToList();
        installed.Clear();
        foreach (var words in lines.Where(words => words[0] == "installed"))
        {
            installed.Add(words[1]);
            install(words[1]);
        }
        var zones = ZoneSystem.instance;
        // Objects without an id come last, so the ids they are given are not ones the file names.
        foreach (var words in lines.OrderBy(words => words[0] == "object" && !words.Any(word => word.StartsWith("id="))))
        {
            try
            {
                switch (words[0])
                {
                    case "installed": break;
                    case "key": zones.m_globalKeys.Add(string.Join(' ', words.Skip(1))); break;
                    case "generated": zones.m_generatedZones.Add(Zone(words)); break;
                    case "loading": zones.m_loadingZones.Add(Zone(words)); break;
                    case "location": RequireLocation(words[1]); break;
                    case "instance":
                        zones.m_locationInstances[Zone(words[1..])] = new ZoneSystem.LocationInstance(RequireLocation(words[1]), words.Length > 4 && words[4] == "placed");
                        break;
                    case "object": ZDOMan.instance.Add(ReadObject(words)); break;
                    default: throw new FormatException("unknown entry " + words[0]);
                }
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or OverflowException)
            {
                throw new InvalidOperationException($"The world file could not load the line \"{string.Join(' ', words)}\": {e.Message}.");
            }
        }
    }

    public static void Save(string path)
    {
        var zones = ZoneSystem.instance;
        var lines = installed.Select(guid => "installed " + guid).ToList();
        lines.AddRange(zones.m_globalKeys.Select(key => "key " + key));
        lines.AddRange(zones.m_generatedZones.Select(zone => $"generated {zone.x} {zone.y}"));
        lines.AddRange(zones.m_loadingZones.Select(zone => $"loading {zone.x} {zone.y}"));
        lines.AddRange(zones.m_locations.Select(location => "location " + location.m_prefab.Name));
        lines.AddRange(zones.m_locationInstances.Select(pair =>
            $"instance {pair.Value.m_location.m_prefab.Name} {pair.Key.x} {pair.Key.y} {(pair.Value.m_placed ? "placed" : "unplaced")}"));
        foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            var p = zdo.GetPosition();
            var r = zdo.GetRotation();
            var words = new List<string> { "object", Name(zdo.GetPrefab()), Number(p.x), Number(p.y), Number(p.z), $"id={zdo.m_uid}" };
            if (!r.Equals(Quaternion.identity)) words.Add($"rot={Number(r.x)},{Number(r.y)},{Number(r.z)},{Number(r.w)}");
            if (zdo.target != ZDOID.None) words.Add($"target={zdo.target}");
            words.AddRange(zdo.strings.Select(pair => $"{Name(pair.Key)}=s:{pair.Value}"));
            words.AddRange(zdo.ints.Select(pair => $"{Name(pair.Key)}=i:{pair.Value}"));
            words.AddRange(zdo.vectors.Select(pair => $"{Name(pair.Key)}=v:{Number(pair.Value.x)},{Number(pair.Value.y)},{Number(pair.Value.z)}"));
            lines.Add(string.Join(' ', words));
        }
        File.WriteAllLines(path, lines);
    }

    private static ZDO ReadObject(string[] words)
    {
        var uid = ZDOID.None;
        var values = new List<(string Key, string Value)>();
        foreach (var word in words[5..])
        {
            int at = word.IndexOf('=');
            if (at <= 0) throw new FormatException("a value needs the form key=value");
            if (word[..at] == "id") uid = Id(word[(at + 1)..]);
            else values.Add((word[..at], word[(at + 1)..]));
        }
        if (uid == ZDOID.None) uid = ZDOMan.instance.NewId();
        var zdo = new ZDO(uid, new Vector3(Float(words[2]), Float(words[3]), Float(words[4])));
        zdo.SetPrefab(Hash(words[1]));
        foreach (var (key, value) in values)
        {
            if (key == "target") { zdo.target = Id(value); continue; }
            if (key == "rot")
            {
                var f = value.Split(',').Select(Float).ToArray();
                zdo.SetRotation(f.Length == 3 ? Quaternion.Euler(f[0], f[1], f[2]) : new Quaternion(f[0], f[1], f[2], f[3]));
            }
            else if (value.StartsWith("s:")) zdo.Set(Hash(key), value[2..]);
            else if (value.StartsWith("i:")) zdo.Set(Hash(key), int.TryParse(value[2..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : value[2..].GetStableHashCode());
            else if (value.StartsWith("b:")) zdo.Set(Hash(key), bool.Parse(value[2..]) ? 1 : 0);
            else if (value.StartsWith("v:") && value[2..].Split(',').Select(Float).ToArray() is [var x, var y, var z]) zdo.Set(Hash(key), new Vector3(x, y, z));
            else throw new FormatException($"the value of {key} needs a type: s:, i:, b: or v:");
        }
        return zdo;
    }

    private static ZoneSystem.ZoneLocation RequireLocation(string name)
    {
        if (ZoneSystem.instance.FindLocation(name) is { } location) return location;
        location = new ZoneSystem.ZoneLocation(new SoftReferenceableAssets.SoftReference<GameObject>(name, new GameObject(name)));
        ZoneSystem.instance.RegisterLocation(location);
        return location;
    }

    private static Vector2s Zone(string[] words) => new(int.Parse(words[1], CultureInfo.InvariantCulture), int.Parse(words[2], CultureInfo.InvariantCulture));
    private static float Float(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    private static string Number(float value) => value.ToString("R", CultureInfo.InvariantCulture);
    private static int Hash(string name) => name.StartsWith('#') ? int.Parse(name[1..], CultureInfo.InvariantCulture) : name.GetStableHashCode();
    private static string Name(int hash) => StringExtensionMethods.Names.TryGetValue(hash, out var name) ? name : "#" + hash;

    private static ZDOID Id(string text)
    {
        var parts = text.Split(':');
        return new ZDOID(long.Parse(parts[0], CultureInfo.InvariantCulture), uint.Parse(parts[1], CultureInfo.InvariantCulture));
    }
}

/// <summary>The host: loads a world with the add-ons it names, loads plug-ins, types commands.</summary>
public static class Game
{
    private static long worlds;
    public static Terminal Console { get; private set; } = new();
    /// <summary>Raised once the world's objects are loaded.</summary>
    public static event Action? WorldLoaded;

    /// <summary>Starts afresh and loads the world; each add-on that it names installed is loaded from addOns.</summary>
    public static void Load(string worldPath, params Assembly[] addOns)
    {
        Frames.Reset();
        Debug.Lines.Clear();
        Chainloader.PluginInfos.Clear();
        Terminal.commands.Clear();
        WorldLoaded = null;
        ZNet.m_loadError = false;
        ZDOMan.instance = new ZDOMan();
        ZoneSystem.instance = new ZoneSystem();
        ZNetScene.instance = new ZNetScene();
        WorldGenerator.instance = new WorldGenerator();
        ZNet.instance = new ZNet(worldPath, ++worlds);
        Console = new Terminal();
        WorldFile.Load(worldPath, guid =>
        {
            var plugin = addOns.SelectMany(Chainloader.FindPlugins).FirstOrDefault(found => found.Metadata.GUID == guid);
            if (plugin.Type is null) throw new InvalidOperationException($"The world could not load because it needs the add-on {guid}, which this host does not have.");
            Chainloader.Load(plugin.Type, plugin.Metadata);
        });
        WorldLoaded?.Invoke();
    }

    public static void LoadPlugins(Assembly assembly)
    {
        foreach (var (type, metadata) in Chainloader.FindPlugins(assembly)) Chainloader.Load(type, metadata);
    }

    /// <summary>Types a command in the next frame, as a player would, and runs frames until no coroutine is left.</summary>
    public static void Type(string line)
    {
        Frames.Next();
        Console.TryRunCommand(line);
        Frames.RunUntilIdle(100_000);
    }
}
