// Stand-in for the Odin's Hollow add-on, which cannot be had here: its plug-in, its dungeon location
// and the layout types that the program reads by reflection, with the names and signatures it checks.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using OdinsHollow.DungeonGen;
using SoftReferenceableAssets;
using UnityEngine;

namespace OdinsHollow
{
    [BepInPlugin("org.bepinex.plugins.odinshollow", "Odin's Hollow", "1.0.0")]
    public sealed class OdinsHollowPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var prefab = new GameObject("OdinsHollowDungeon");
            prefab.AddComponent<OHDungeon>();
            ZoneSystem.instance.RegisterLocation(new ZoneSystem.ZoneLocation(new SoftReference<GameObject>(prefab.name, prefab)));
        }
    }
}

namespace OdinsHollow.DungeonGen
{
    public struct Obb
    {
        public Vector3 Center;
        public Vector3 HalfExtents;
        public Quaternion Rotation;
    }

    public sealed class RoomTemplate
    {
        public Obb Bounds;
    }

    public sealed class PlacedRoom
    {
        public RoomTemplate Room = new();
        public Vector3 Position;
        public Quaternion Rotation;
    }

    /// <summary>The entrance's dungeon: its interior starts 2000 m above the entrance.</summary>
    public sealed class OHDungeon : MonoBehaviour
    {
        /// <summary>The entrance room is 24 m wide and deep and 12 m high, standing on its connector.</summary>
        private static readonly Vector3 StartHalfExtents = new(12f, 6f, 12f);
        private Transform startConnector = null!;

        private void Awake()
        {
            startConnector = new GameObject("StartConnector").transform;
            startConnector.position = new Vector3(0f, 2000f, 0f);
        }

        private Transform FindStartConnector() => startConnector;

        private Obb? StartRoomBounds(Transform connector) => new Obb
        {
            Center = connector.position + new Vector3(0f, StartHalfExtents.y, 0f),
            HalfExtents = StartHalfExtents,
            Rotation = connector.rotation,
        };
    }

    public static class DungeonManager
    {
        /// <summary>
        /// Reads "OHDG1;SEED" and then one chunk a room: its template's box centre and half extents,
        /// its position relative to the entrance and its yaw in degrees. For example,
        /// "OHDG1;7|0,5,0,10,5,10,0,2000,40,90" is one room 40 m north of the entrance room, turned 90°.
        /// </summary>
        public static bool TryDeserialize(string data, out int seed, out List<PlacedRoom> rooms)
        {
            rooms = new List<PlacedRoom>();
            var chunks = data.Split('|');
            if (!chunks[0].StartsWith("OHDG1;") || !int.TryParse(chunks[0][6..], NumberStyles.Integer, CultureInfo.InvariantCulture, out seed))
            {
                seed = 0;
                return false;
            }
            foreach (var chunk in chunks.Skip(1))
            {
                var n = new float[10];
                var words = chunk.Split(',');
                if (words.Length != n.Length) return false;
                for (int i = 0; i < n.Length; i++)
                    if (!float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])) return false;
                rooms.Add(new PlacedRoom
                {
                    Room = new RoomTemplate { Bounds = new Obb { Center = new(n[0], n[1], n[2]), HalfExtents = new(n[3], n[4], n[5]), Rotation = Quaternion.identity } },
                    Position = new Vector3(n[6], n[7], n[8]),
                    Rotation = Quaternion.Euler(0f, n[9], 0f),
                });
            }
            return true;
        }
    }
}
