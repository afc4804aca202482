// Stand-in for the game (Valheim), which runs only as itself: world objects (ZDO) kept by id and by
// 64 m zone, the zone system, prefabs, the server's world save, the terrain generator and the
// console. It keeps real state for the plug-ins; WorldFile.cs loads and saves it.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>Every name hashed so far, so that a saved world can write names instead of hashes.</summary>
    internal static readonly Dictionary<int, string> Names = new();

    /// <summary>The same hash on every run and machine (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        Names.TryAdd((int)hash, text);
        return (int)hash;
    }
}

public readonly struct ZDOID(long userId, uint id) : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; } = userId;
    public uint ID { get; } = id;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object? obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Target }
}

/// <summary>A saved world object: prefab, pose, and values typed and keyed by the hash of their name.</summary>
public sealed class ZDO(ZDOID uid, Vector3 position)
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public readonly ZDOID m_uid = uid;
    public bool Persistent { get; set; } = true;
    public ObjectType Type { get; set; }
    public bool Distant { get; set; }
    /// <summary>Grows by one on every change of the object's data.</summary>
    public uint DataRevision { get; private set; }
    internal bool valid = true;
    internal ZDOID target;
    internal readonly Dictionary<int, string> strings = new();
    internal readonly Dictionary<int, int> ints = new();
    internal readonly Dictionary<int, Vector3> vectors = new();
    private int prefab;
    private Quaternion rotation = Quaternion.identity;

    public bool IsValid() => valid;
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) { prefab = hash; DataRevision++; }
    public Vector3 GetPosition() => position;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion value) { rotation = value; DataRevision++; }
    public string GetString(int hash, string defaultValue = "") => strings.GetValueOrDefault(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => ints.GetValueOrDefault(hash, defaultValue);
    /// <summary>Booleans are kept as ints: 0 is false, anything else true.</summary>
    public bool GetBool(int hash, bool defaultValue = false) => ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => vectors.GetValueOrDefault(hash, defaultValue);
    public void Set(int hash, string value) { strings[hash] = value; DataRevision++; }
    public void Set(int hash, int value) { ints[hash] = value; DataRevision++; }
    public void Set(int hash, Vector3 value) { vectors[hash] = value; DataRevision++; }
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => type == ZDOExtraData.ConnectionType.Target ? target : ZDOID.None;
}

public sealed class ZDOMan
{
    public static ZDOMan instance = null!;
    /// <summary>The id that this server gives the objects it creates.</summary>
    public const long SessionID = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    public readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new();
    private uint nextId = 1;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(NewId(), position);
        zdo.SetPrefab(prefab);
        Add(zdo);
        return zdo;
    }

    internal ZDOID NewId() => new(SessionID, nextId++);

    internal void Add(ZDO zdo)
    {
        if (!m_objectsByID.TryAdd(zdo.m_uid, zdo))
            throw new InvalidOperationException($"The object {zdo.m_uid} could not be added because the world holds that id already.");
        if (zdo.m_uid.UserID == SessionID && zdo.m_uid.ID >= nextId) nextId = zdo.m_uid.ID + 1;
        var sector = ZoneSystem.GetZone(zdo.GetPosition());
        if (!m_objectsBySector.TryGetValue(sector, out var list)) m_objectsBySector[sector] = list = new List<ZDO>();
        list.Add(zdo);
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        m_objectsBySector[ZoneSystem.GetZone(zdo.GetPosition())].Remove(zdo);
        zdo.valid = false;
    }

    /// <summary>Would send the object to the clients of its zone; this host has none.</summary>
    public void SetDirtySector(ZDO zdo) { }
}

public readonly struct Vector2s : IEquatable<Vector2s>
{
    public readonly short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object? obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public sealed class ZoneSystem
{
    public sealed class ZoneLocation(SoftReferenceableAssets.SoftReference<GameObject> prefab)
    {
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab = prefab;
    }

    public sealed class LocationInstance(ZoneLocation location, bool placed)
    {
        public ZoneLocation m_location = location;
        public bool m_placed = placed;
    }

    public static ZoneSystem instance = null!;
    public readonly List<ZoneLocation> m_locations = new();
    private readonly Dictionary<int, ZoneLocation> m_locationsByHash = new();
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new();
    /// <summary>Zones the game has generated; a zone left out is generated afresh when next visited.</summary>
    public readonly HashSet<Vector2s> m_generatedZones = new();
    /// <summary>Zones whose objects are still being loaded or spawned.</summary>
    public readonly HashSet<Vector2s> m_loadingZones = new();
    /// <summary>The world's global keys, "key" or "key value".</summary>
    public readonly List<string> m_globalKeys = new();
    public GameObject m_locationProxyPrefab = new("LocationProxy");

    /// <summary>Zones are 64 m wide and centred on multiples of 64: x = 31 is zone 0, x = 32 zone 1.</summary>
    public static Vector2s GetZone(Vector3 point) =>
        new((int)MathF.Floor((point.x + 32f) / 64f), (int)MathF.Floor((point.z + 32f) / 64f));

    public void RegisterLocation(ZoneLocation location)
    {
        m_locations.Add(location);
        m_locationsByHash[location.m_prefab.Name.GetStableHashCode()] = location;
    }

    public ZoneLocation? FindLocation(string name) => m_locationsByHash.GetValueOrDefault(name.GetStableHashCode());
}

namespace SoftReferenceableAssets
{
    /// <summary>A prefab loaded on demand: LoadAsync makes it readable from the next frame until Release.</summary>
    public sealed class SoftReference<T>(string name, T? asset) where T : class
    {
        private int holders, loadedFrame;
        public string Name { get; } = name;
        public bool IsValid => asset != null;
        public bool IsLoaded => holders > 0 && Time.frameCount >= loadedFrame;
        public T? Asset => IsLoaded ? asset : null;

        public void LoadAsync()
        {
            if (holders++ == 0) loadedFrame = Time.frameCount + 1;
        }

        public void Release()
        {
            if (holders > 0) holders--;
        }
    }
}

public sealed class ZNetScene
{
    public static ZNetScene instance = null!;
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    public GameObject? GetPrefab(int hash) => m_namedPrefabs.GetValueOrDefault(hash);

    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
}

public sealed class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public ZDO.ObjectType m_type;
}

public sealed class WorldGenerator
{
    public static WorldGenerator instance = null!;

    /// <summary>Rolling hills between 22 m and 38 m; for example (0, 0) is at 30 m.</summary>
    public float GetHeight(float x, float z) => 30f + 8f * MathF.Sin(x / 40f) * MathF.Cos(z / 55f);
}

public sealed class ZNet(string worldPath, long worldUid)
{
    public static ZNet instance = null!;
    public static bool m_loadError;
    public bool HaveStopped;
    private int savingFrame = -1;

    public long GetWorldUID() => worldUid;
    public bool IsServer() => true;

    /// <summary>Writes the world to its file; the save counts as running until the next frame.</summary>
    public void Save()
    {
        WorldFile.Save(worldPath);
        savingFrame = Time.frameCount;
    }

    public bool IsSaving() => savingFrame == Time.frameCount;
}

/// <summary>The in-game console: commands registered by name, typed as a line.</summary>
public sealed class Terminal
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new();

    public sealed class ConsoleCommand
    {
        public readonly string Command, Description;
        internal readonly Action<ConsoleEventArgs> action;

        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action)
        {
            Command = command; Description = description; this.action = action;
            commands[command] = this;
        }
    }

    /// <summary>Args holds the words of the line, the command's name first.</summary>
    public sealed class ConsoleEventArgs(string[] args, Terminal context)
    {
        public readonly string[] Args = args;
        public readonly Terminal Context = context;
    }

    public void AddString(string text) => Debug.Log(text);

    public void TryRunCommand(string line)
    {
        AddString("> " + line);
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && commands.TryGetValue(words[0], out var command)) command.action(new ConsoleEventArgs(words, this));
        else AddString("Unknown command: " + line);
    }
}
