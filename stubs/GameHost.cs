/*
 * Stand-in for the game's host side: builds a world from a JSON file (prefabs, locations and where
 * they stand, loose objects, the player, the Hammer's pieces, biomes), or from the world's last save
 * where there is one, and carries out what players and the server do in it, one call per action,
 * while Engine runs the frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine;

public static class GameHost
{
    private sealed class WorldFile
    {
        public string name = "world";
        public long uid;
        public bool dedicated;
        public double dayLength = 1800;
        public int startDay = 1;
        public List<PrefabDef> prefabs = new List<PrefabDef>();
        public List<LocationDef> locations = new List<LocationDef>();
        public List<InstanceDef> instances = new List<InstanceDef>();
        public List<ObjectDef> objects = new List<ObjectDef>();
        public ObjectDef player;
        public List<string> hammer = new List<string>();
        public List<BiomeDef> biomes = new List<BiomeDef>();
    }

    private sealed class PrefabDef
    {
        public string name;
        public Dictionary<string, Dictionary<string, JsonElement>> components = new Dictionary<string, Dictionary<string, JsonElement>>();
    }

    private sealed class LocationDef
    {
        public string name;
        public float exteriorRadius, interiorRadius;
        public bool interior, randomDamage;
        public List<string> rooms;
        public List<ObjectDef> objects = new List<ObjectDef>();
    }

    /// <summary>A placed object, a location's child (group and chance make a RandomSpawn), or the player.</summary>
    private sealed class ObjectDef
    {
        public string prefab, name, group;
        public float x, y, z, yaw, chance = 1f;
        public long creator;
        public bool tamed;
    }

    private sealed class InstanceDef
    {
        public string location;
        public float x, z, yaw;
        public int seed;
        public bool placed;
    }

    private sealed class BiomeDef
    {
        public string name;
        public float radius;
    }

    /// <summary>What ZNet.Save keeps of a world: the time, generated zones, placed instances and objects.</summary>
    private sealed class SaveFile
    {
        public double time;
        public List<Vector2s> zones = new List<Vector2s>(), placed = new List<Vector2s>();
        public List<SavedObject> objects = new List<SavedObject>();
    }

    private sealed class SavedObject
    {
        public int prefab;
        public Vector3 position;
        public Quaternion rotation;
        public long owner;
        public List<SavedValue> values = new List<SavedValue>();
    }

    private sealed class SavedValue
    {
        public int key;
        public string type;
        public JsonElement value;
    }

    private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true, IgnoreReadOnlyProperties = true };
    private static string s_savePath;
    private static readonly string[] SystemPrefabs = { "LocationProxy", "_ZoneCtrl", "_TerrainCompiler", "Player" };
    private static long s_nextPeer = 100;

    /// <summary>The world's save, one file per world in saveFolder, stands in for its start day, placed instances and objects.</summary>
    public static void Load(string path, string saveFolder)
    {
        Engine.Quit();
        Player.m_localPlayer = null;
        Console.Commands.Clear();
        WorldFile world = JsonSerializer.Deserialize<WorldFile>(File.ReadAllText(path), s_json);
        s_savePath = Path.Combine(saveFolder, world.name + "_" + world.uid + ".save.json");
        SaveFile save = File.Exists(s_savePath) ? JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(s_savePath), s_json) : null;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        WorldGenerator.instance = new WorldGenerator();
        GameObject main = new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(EnvMan),
            typeof(ObjectDB), typeof(MessageHud), typeof(Console), typeof(Chat), typeof(Minimap));
        ZNet.instance.m_worldName = world.name;
        ZNet.instance.m_worldUid = world.uid;
        ZNet.instance.m_dedicated = world.dedicated;
        EnvMan.instance.m_dayLengthSec = world.dayLength;
        ZNet.instance.m_netTime = save?.time ?? world.startDay * world.dayLength;
        foreach (BiomeDef biome in world.biomes) WorldGenerator.instance.m_biomes.Add((biome.name, biome.radius));

        foreach (string name in SystemPrefabs) world.prefabs.Insert(0, new PrefabDef { name = name });
        world.prefabs.Add(new PrefabDef { name = "Player_tombstone", components = { ["TombStone"] = new Dictionary<string, JsonElement>() } });
        Dictionary<string, GameObject> prefabs = world.prefabs.ToDictionary(p => p.name, p => new GameObject(p.name, typeof(ZNetView)));
        foreach (PrefabDef def in world.prefabs)
        {
            ZNetScene.instance.AddPrefab(prefabs[def.name]);
            foreach (var component in def.components)
            {
                Component c = prefabs[def.name].AddComponent(typeof(ZNet).Assembly.GetType(component.Key) ?? throw new InvalidDataException("Componente desconhecido: " + component.Key));
                foreach (var field in component.Value)
                {
                    FieldInfo f = c.GetType().GetField(field.Key) ?? throw new InvalidDataException(component.Key + "." + field.Key + " desconhecido");
                    f.SetValue(c, f.FieldType == typeof(GameObject) ? prefabs[field.Value.GetString()] : field.Value.Deserialize(f.FieldType == typeof(object) ? typeof(string) : f.FieldType));
                }
            }
        }
        prefabs["Player"].AddComponent<Player>();

        Dictionary<string, ZoneSystem.ZoneLocation> locations = new Dictionary<string, ZoneSystem.ZoneLocation>();
        foreach (LocationDef def in world.locations)
        {
            GameObject root = new GameObject(def.name);
            Location location = root.AddComponent<Location>();
            location.m_hasInterior = def.interior;
            location.m_applyRandomDamage = def.randomDamage;
            if (def.rooms != null)
            {
                DungeonGenerator dungeon = new GameObject("_Dungeon").AddComponent<DungeonGenerator>();
                dungeon.transform.SetParent(root.transform);
                dungeon.m_rooms.AddRange(def.rooms.Select(r => new SoftReferenceableAssets.SoftReference<GameObject>(new GameObject(r))));
            }
            Dictionary<string, Transform> groups = new Dictionary<string, Transform>();
            foreach (ObjectDef child in def.objects)
            {
                Transform parent = root.transform;
                if (child.chance < 1f)
                {
                    string key = child.group ?? "#" + groups.Count;
                    if (!groups.TryGetValue(key, out parent))
                    {
                        RandomSpawn spawn = new GameObject("RandomSpawn " + key).AddComponent<RandomSpawn>();
                        spawn.m_chance = child.chance;
                        spawn.transform.SetParent(root.transform);
                        groups[key] = parent = spawn.transform;
                    }
                }
                GameObject copy = Copy(prefabs[child.prefab]);
                copy.transform.SetParent(parent);
                copy.transform.position = new Vector3(child.x, child.y, child.z);
                copy.transform.localRotation = Quaternion.Euler(0f, child.yaw, 0f);
            }
            locations[def.name] = new ZoneSystem.ZoneLocation
            {
                m_prefabName = def.name,
                m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(root),
                m_exteriorRadius = def.exteriorRadius,
                m_interiorRadius = def.interiorRadius
            };
        }

        ZoneSystem zones = ZoneSystem.instance;
        foreach (InstanceDef def in world.instances)
        {
            Vector3 position = new Vector3(def.x, 0f, def.z);
            Vector2s zone = ZoneSystem.GetZone(position);
            zones.m_locationInstances[zone] = new ZoneSystem.LocationInstance { m_location = locations[def.location], m_position = position };
            zones.m_placements[zone] = (def.yaw, def.seed);
        }
        if (save == null)
        {
            foreach (InstanceDef def in world.instances.Where(i => i.placed)) zones.Generate(ZoneSystem.GetZone(new Vector3(def.x, 0f, def.z)));
            foreach (ObjectDef def in world.objects) Create(def.prefab, def.x, def.z, def.creator, def.tamed);
        }
        else
        {
            zones.m_generatedZones.UnionWith(save.zones);
            foreach (Vector2s zone in save.placed)
            {
                ZoneSystem.LocationInstance li = zones.m_locationInstances[zone];
                li.m_placed = true;
                zones.m_locationInstances[zone] = li;
            }
            foreach (SavedObject o in save.objects)
            {
                ZDO zdo = ZDOMan.instance.CreateNewZDO(o.position, o.prefab);
                zdo.m_rotation = o.rotation;
                zdo.m_owner = o.owner;
                foreach (SavedValue v in o.values) zdo.Set(v.key, v.value.Deserialize(Type.GetType(v.type)));
            }
        }

        if (world.player != null)
        {
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer.m_name = world.player.name;
            Move(world.player.x, world.player.z);
        }
        GameObject hammer = new GameObject("Hammer");
        hammer.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer.AddComponent<PieceTable>();
        hammer.GetComponent<PieceTable>().m_pieces.AddRange(world.hammer.Select(n => prefabs[n]));
        ObjectDB.instance.m_items.Add(hammer);
        zones.LocationsGenerated = true;
    }

    /// <summary>ZNet.Save writes the world's state to its save file.</summary>
    internal static void Save()
    {
        ZoneSystem zones = ZoneSystem.instance;
        SaveFile save = new SaveFile
        {
            time = ZNet.instance.m_netTime,
            zones = zones.m_generatedZones.ToList(),
            placed = zones.m_locationInstances.Where(l => l.Value.m_placed).Select(l => l.Key).ToList(),
            objects = ZDOMan.instance.All.Select(o => new SavedObject
            {
                prefab = o.m_prefab, position = o.m_position, rotation = o.m_rotation, owner = o.m_owner,
                values = o.m_values.Select(v => new SavedValue { key = v.Key, type = v.Value.GetType().FullName, value = JsonSerializer.SerializeToElement(v.Value) }).ToList()
            }).ToList()
        };
        // The game stores a world as binary .db and .fwl files. This stub keeps only the time, the
        // zones, the placed instances and the objects, as JSON in the folder given to Load.
        File.WriteAllText(s_savePath, JsonSerializer.Serialize(save, s_json));
    }

    /// <summary>A location's child: the prefab's components with the same field values.</summary>
    private static GameObject Copy(GameObject prefab)
    {
        GameObject copy = new GameObject(prefab.name);
        foreach (Component c in prefab.Components.Where(c => !(c is Transform)))
        {
            Component clone = copy.AddComponent(c.GetType());
            foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsInitOnly)) f.SetValue(clone, f.GetValue(c));
        }
        return copy;
    }

    private static ZDO Create(string prefab, float x, float z, long creator, bool tamed)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), prefab.GetStableHashCode());
        if (creator != 0L) zdo.Set(ZDOVars.s_creator, creator);
        if (tamed) zdo.Set(ZDOVars.s_tamed, true);
        return zdo;
    }

    /// <summary>Time passes: frames of 50 ms.</summary>
    public static void Run(float seconds)
    {
        // Time moves in fixed 50 ms frames, unlike the game, whose frame length varies. The 0.001
        // s slack absorbs float drift, so "wait 1" runs 20 frames rather than 21.
        for (float t = 0f; t < seconds - 0.001f; t += 0.05f) Engine.Frame(0.05f);
    }

    public static void Sleep() => EnvMan.instance.SkipToMorning();

    public static void Move(float x, float z) => Player.m_localPlayer.transform.position = new Vector3(x, 0f, z);

    /// <summary>The local player builds the piece there.</summary>
    public static ZDO Place(string prefab, float x, float z)
    {
        if (ZNetScene.instance.GetPrefab(prefab) == null) throw new ArgumentException("Prefab desconhecido: " + prefab);
        return Create(prefab, x, z, ZNet.GetUID(), false);
    }

    private static List<ZDO> Near(float x, float z, float radius) => ZDOMan.instance.All
        .Where(o => !Character.InInterior(o.m_position) && !SystemPrefabs.Any(s => s.GetStableHashCode() == o.m_prefab))
        .Where(o => (o.m_position.x - x) * (o.m_position.x - x) + (o.m_position.z - z) * (o.m_position.z - z) <= radius * radius).ToList();

    /// <summary>Players break what stands on the ground there; returns how many.</summary>
    public static int Destroy(float x, float z, float radius)
    {
        List<ZDO> found = Near(x, z, radius);
        foreach (ZDO zdo in found) ZDOMan.instance.DestroyZDO(zdo);
        return found.Count;
    }

    /// <summary>Pieces there wear down to the fraction of their health; returns how many.</summary>
    public static int Damage(float x, float z, float radius, float fraction)
    {
        List<ZDO> pieces = Near(x, z, radius).Where(o => ZNetScene.instance.GetPrefab(o.m_prefab)?.GetComponent<WearNTear>() != null).ToList();
        foreach (ZDO zdo in pieces) zdo.Set(ZDOVars.s_health, fraction * ZNetScene.instance.GetPrefab(zdo.m_prefab).GetComponent<WearNTear>().m_health);
        return pieces.Count;
    }

    /// <summary>A client joins at the world's centre; an admin's host name is on the admin list.</summary>
    public static ZNetPeer Connect(string name, bool admin)
    {
        ZNetPeer peer = new ZNetPeer { m_uid = s_nextPeer++, m_rpc = new ZRpc(name), m_playerName = name };
        if (admin) ZNet.instance.m_adminList.Add(name);
        ZNet.instance.OnNewConnection(peer);
        return peer;
    }

    public static bool Leave(string name)
    {
        ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_playerName == name);
        if (peer != null) ZNet.instance.Disconnect(peer);
        return peer != null;
    }

    /// <summary>The game closes: the world is saved, then every object is destroyed.</summary>
    public static void Quit()
    {
        ZNet.instance.Save(true);
        Engine.Quit();
    }
}
