/*
 * Stand-in for the game's own classes that the mod calls: networked objects (ZDO) kept by ZDOMan
 * in 64-unit zones, the prefab registry, zones and their generated locations, the day clock, the
 * network session with its peers and RPCs, and the player-facing parts (HUD, console, chat, map),
 * whose output goes to standard output. GameHost builds a world from a file and drives it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same name gives the same hash on every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

internal static class Out
{
    public static void Line(string text) => System.Console.Out.WriteLine(text);
    /// <summary>A multi-line message on one line.</summary>
    public static string Flat(object text) => string.Join(" / ", text.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
}

public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => x + "," + y;
}

public readonly record struct ZDOID(long UserID, uint ID);

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    internal int m_prefab;
    internal Vector3 m_position;
    internal Quaternion m_rotation = Quaternion.identity;
    internal long m_owner;
    internal bool m_valid = true;
    internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long owner) => m_owner = owner;

    private T Get<T>(int key, T def) => m_values.TryGetValue(key, out object v) && v is T t ? t : def;
    public long GetLong(int key, long def = 0L) => Get(key, def);
    public bool GetBool(int key, bool def = false) => Get(key, def);
    public int GetInt(int key, int def = 0) => Get(key, def);
    public float GetFloat(int key, float def = 0f) => Get(key, def);
    public string GetString(int key, string def = "") => Get(key, def);
    public bool GetInt(int key, out int value) { value = Get(key, 0); return m_values.TryGetValue(key, out object v) && v is int; }
    public void Set(int key, object value) => m_values[key] = value;
}

public struct SimulationDistance
{
    public int m_area;
    /// <summary>
    /// This stub keeps only the area and drops distantArea and includeDistant, unlike the game's
    /// struct, which also keeps the distant settings.
    /// </summary>
    public SimulationDistance(int area, int distantArea, bool includeDistant) { m_area = area; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID = 1;
    private uint m_nextId;
    private readonly Dictionary<Vector2s, List<ZDO>> m_sectors = new Dictionary<Vector2s, List<ZDO>>();
    private readonly List<ZDO> m_all = new List<ZDO>();

    public static long GetSessionID() => s_sessionID;
    internal IReadOnlyList<ZDO> All => m_all;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(s_sessionID, ++m_nextId), m_prefab = prefabHash, m_position = position, m_owner = s_sessionID };
        Sector(ZoneSystem.GetZone(position)).Add(zdo);
        m_all.Add(zdo);
        return zdo;
    }

    private List<ZDO> Sector(Vector2s zone)
    {
        if (!m_sectors.TryGetValue(zone, out List<ZDO> list)) m_sectors[zone] = list = new List<ZDO>();
        return list;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.m_valid) return;
        zdo.m_valid = false;
        Sector(ZoneSystem.GetZone(zdo.m_position)).Remove(zdo);
        m_all.Remove(zdo);
        ZNetScene.instance?.ForgetInstance(zdo);
    }

    /// <summary>The objects of every zone within area zones of the sector, on both axes.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        // This stub never adds anything to distantSectorObjects, while the game's ZDOMan also
        // fills that list with objects from the wider distant area.
        for (int x = sector.x - distance.m_area; x <= sector.x + distance.m_area; x++)
            for (int y = sector.y - distance.m_area; y <= sector.y + distance.m_area; y++)
                if (m_sectors.TryGetValue(new Vector2s(x, y), out List<ZDO> list)) sectorObjects.AddRange(list);
    }

    /// <summary>Walks at most 200 objects per call from index; true once the walk reached the end.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int end = Math.Min(m_all.Count, index + 200);
        for (; index < end; index++) if (m_all[index].m_prefab == hash) zdos.Add(m_all[index]);
        return index >= m_all.Count;
    }
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;
    internal void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    internal void AddInstance(ZDO zdo, GameObject prefab)
    {
        ZNetView view = new GameObject(prefab.name).AddComponent<ZNetView>();
        view.m_zdo = zdo;
        m_instances[zdo] = view;
    }

    internal void ForgetInstance(ZDO zdo)
    {
        if (m_instances.Remove(zdo, out ZNetView view)) UnityEngine.Object.Destroy(view.gameObject);
    }

    /// <summary>Destroys an instantiated object together with its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null) ZDOMan.instance.DestroyZDO(zdo);
        UnityEngine.Object.Destroy(go);
    }
}

namespace SoftReferenceableAssets
{
    /// <summary>A reference to an asset that is only available while loaded; loads and releases are counted.</summary>
    public class SoftReference<T> where T : UnityEngine.Object
    {
        private readonly T m_asset;
        public int LoadCount { get; private set; }
        public SoftReference(T asset) { m_asset = asset; }
        public bool IsValid => m_asset != null;
        public bool IsLoaded => LoadCount > 0;
        public T Asset => IsLoaded ? m_asset : null;
        public void Load() => LoadCount++;

        public void Release()
        {
            if (LoadCount == 0) throw new InvalidOperationException("Release sem Load");
            LoadCount--;
        }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Ghost }

    public class ZoneLocation
    {
        public string m_prefabName;
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public float m_exteriorRadius, m_interiorRadius;
        public int Hash => m_prefabName.GetStableHashCode();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public static ZoneSystem instance;
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    /// <summary>Loaded zones, with their terrain roots.</summary>
    private readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    internal readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    /// <summary>How the stand-in world places each instance: yaw and seed by zone.</summary>
    internal readonly Dictionary<Vector2s, (float yaw, int seed)> m_placements = new Dictionary<Vector2s, (float, int)>();
    /// <summary>Zones kept loaded on each side of a player.</summary>
    public int m_activeArea = 2;
    public bool LocationsGenerated { get; internal set; }

    private void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 p) => new Vector2s(Mathf.FloorToInt((p.x + 32f) / 64f), Mathf.FloorToInt((p.z + 32f) / 64f));
    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * 64f, 0f, zone.y * 64f);

    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);
    private bool IsZoneGenerated(Vector2s zone) => m_generatedZones.Contains(zone);

    /// <summary>Each frame the zones around every player load, and those not yet generated generate.</summary>
    private void Update()
    {
        List<Vector3> players = ZNet.instance.GetPeers().Select(p => p.GetRefPos()).ToList();
        if (Player.m_localPlayer) players.Add(Player.m_localPlayer.transform.position);
        HashSet<Vector2s> near = new HashSet<Vector2s>();
        foreach (Vector2s c in players.Select(GetZone))
            for (int x = -m_activeArea; x <= m_activeArea; x++)
                for (int y = -m_activeArea; y <= m_activeArea; y++) near.Add(new Vector2s(c.x + x, c.y + y));
        foreach (Vector2s zone in m_zones.Keys.Where(z => !near.Contains(z)).ToList())
        {
            Destroy(m_zones[zone]);
            m_zones.Remove(zone);
        }
        foreach (Vector2s zone in near.Where(z => !m_zones.ContainsKey(z)))
        {
            m_zones[zone] = new GameObject("Zone " + zone);
            Generate(zone);
        }
    }

    /// <summary>Generating a zone places its location: its LocationProxy, then its objects.</summary>
    internal void Generate(Vector2s zone)
    {
        if (!m_generatedZones.Add(zone) || !m_locationInstances.TryGetValue(zone, out LocationInstance li) || li.m_placed) return;
        (float yaw, int seed) = m_placements.TryGetValue(zone, out var p) ? p : (0f, 0);
        Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
        ZDO proxy = ZDOMan.instance.CreateNewZDO(li.m_position, "LocationProxy".GetStableHashCode());
        proxy.SetRotation(rotation);
        proxy.Set(ZDOVars.s_location, li.m_location.Hash);
        proxy.Set(ZDOVars.s_seed, seed);
        SpawnLocation(li.m_location, seed, li.m_position, rotation, IsZoneLoaded(zone) ? SpawnMode.Full : SpawnMode.Ghost, new List<GameObject>(), false);
        li.m_placed = true;
        m_locationInstances[zone] = li;
    }

    /// <summary>
    /// One object per networked child of the prefab, placed by the given position and rotation.
    /// A child under a RandomSpawn appears by its group's chance, drawn from the seed; in Full mode
    /// each object is also instantiated.
    /// </summary>
    public void SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool inspector)
    {
        location.m_prefab.Load();
        try
        {
            System.Random random = new System.Random(seed);
            Dictionary<RandomSpawn, bool> groups = new Dictionary<RandomSpawn, bool>();
            foreach (ZNetView view in location.m_prefab.Asset.GetComponentsInChildren<ZNetView>(true))
            {
                RandomSpawn group = view.transform.parent?.GetComponent<RandomSpawn>();
                if (group != null && !groups.TryGetValue(group, out bool shown)) groups[group] = shown = random.NextDouble() < group.m_chance;
                if (group != null && !groups[group]) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(view.gameObject.name);
                ZDO zdo = ZDOMan.instance.CreateNewZDO(pos + rot * view.transform.position, view.gameObject.name.GetStableHashCode());
                zdo.SetRotation(rot * view.transform.rotation);
                if (mode == SpawnMode.Full && prefab != null) ZNetScene.instance.AddInstance(zdo, prefab);
            }
        }
        finally
        {
            location.m_prefab.Release();
        }
    }

    /// <summary>Builds a generated zone's terrain for a while; false while it can't be built yet.</summary>
    private bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        root = IsZoneGenerated(zoneID) ? new GameObject("Zone " + zoneID + " (temporária)") : null;
        return root != null;
    }
}

public class EnvMan : MonoBehaviour
{
    private const float SkipSeconds = 3f;
    public static EnvMan instance;
    public double m_dayLengthSec = 1800;
    private double m_skipFrom, m_skipTo = -1, m_skipElapsed;

    private void Awake() => instance = this;
    public int GetDay() => (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec);
    public bool IsTimeSkipping() => m_skipTo >= 0;

    /// <summary>Players slept: over a few seconds time runs to the start of the next day.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipToMorning()
    {
        m_skipFrom = ZNet.instance.GetTimeSeconds();
        m_skipTo = (GetDay() + 1) * m_dayLengthSec;
        m_skipElapsed = 0;
    }

    private void Update()
    {
        if (m_skipTo < 0) return;
        m_skipElapsed += Time.deltaTime;
        ZNet.instance.m_netTime = m_skipFrom + (m_skipTo - m_skipFrom) * Math.Min(1d, m_skipElapsed / SkipSeconds);
        if (m_skipElapsed >= SkipSeconds) m_skipTo = -1;
    }
}

public interface ISocket
{
    string GetHostName();
}

public class ZRpc
{
    private sealed class Socket : ISocket
    {
        public string Host;
        public string GetHostName() => Host;
    }

    private readonly Socket m_socket;
    private readonly Dictionary<string, Action<ZRpc, object>> m_functions = new Dictionary<string, Action<ZRpc, object>>();
    public ZRpc(string hostName) { m_socket = new Socket { Host = hostName }; }
    public ISocket GetSocket() => m_socket;
    public void Register<T>(string name, Action<ZRpc, T> handler) => m_functions[name] = (rpc, arg) => handler(rpc, (T)arg);

    /// <summary>A call to the other end: the client shows what it received.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        Out.Line("[" + m_socket.Host + "] " + method + ": " + Out.Flat(string.Join(" ", parameters.Select(p => p is ZPackage z ? "(" + z.Size() + " bytes)" : p))));
    }

    /// <summary>A call from the other end, handed to what this side registered.</summary>
    public void Receive(string method, object parameter)
    {
        if (m_functions.TryGetValue(method, out Action<ZRpc, object> handler)) handler(this, parameter);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public string m_playerName;
    public Vector3 m_refPos;
    /// <summary>
    /// This stub always reports a peer as ready, while the game's peer reports whether its
    /// connection has been set up.
    /// </summary>
    public bool IsReady() => true;
    public Vector3 GetRefPos() => m_refPos;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    /// <summary>
    /// This stub only prints the last parameter, and only for a connected peer, so a target of 0 or
    /// the local ID reaches no one, whereas the game's ZRoutedRpc also broadcasts to everybody on 0
    /// and delivers to itself for its own ID.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZNetPeer peer = ZNet.instance.GetPeer(targetPeerID);
        if (peer != null) Out.Line("[" + peer.m_playerName + "] " + methodName + ": " + Out.Flat(parameters.Last()));
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_uid;
    internal bool m_dedicated;
    internal string m_worldName;
    internal long m_worldUid;
    internal double m_netTime;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal readonly HashSet<string> m_adminList = new HashSet<string>();

    private void Awake()
    {
        instance = this;
        s_uid = ZDOMan.GetSessionID();
    }

    public static long GetUID() => s_uid;
    /// <summary>
    /// This stub always acts as the server, while the game's ZNet reports whether this instance
    /// really is the server.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => m_dedicated;
    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUid;
    public double GetTimeSeconds() => m_netTime;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZRpc GetServerRPC() => null;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    private void Update()
    {
        if (!EnvMan.instance.IsTimeSkipping()) m_netTime += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync)
    {
        GameHost.Save();
        Out.Line("[Jogo] Mundo '" + m_worldName + "' salvo.");
    }
}

public class Character : MonoBehaviour
{
    /// <summary>Interiors stand far above the ground.</summary>
    public static bool InInterior(Vector3 position) => position.y > 3000f;
}

public class Player : Character
{
    public static Player m_localPlayer;
    internal string m_name;
    public string GetPlayerName() => m_name;
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>Biome rings around the world's centre, innermost first.</summary>
    internal readonly List<(string name, float radius)> m_biomes = new List<(string, float)>();

    public string GetBiome(Vector3 p)
    {
        float distance = Mathf.Sqrt(p.x * p.x + p.z * p.z);
        return m_biomes.Where(b => distance <= b.radius).Select(b => b.name).FirstOrDefault() ?? "Ocean";
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
    public static MessageHud instance;
    private void Awake() => instance = this;
    /// <summary>
    /// This stub ignores the type, amount, icon and other flags and only prints the text.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool fromOther = false, bool priority = false)
        => Out.Line("[Mensagem] " + Out.Flat(text));
}

public class Console : MonoBehaviour
{
    public static Console instance;
    internal static readonly Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>>();
    private void Awake() => instance = this;
    /// <summary>
    /// This stub always reports the console as hidden, whatever is on screen, unlike the game,
    /// which reports whether the console is open.
    /// </summary>
    public static bool IsVisible() => false;
    public void Print(string text) => Out.Line(text);

    /// <summary>A line typed in the console: the first word names the command.</summary>
    public void TryRunCommand(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (Commands.TryGetValue(words[0], out Action<string[]> run)) run(words.Skip(1).ToArray());
        else Print("Unknown command: " + words[0]);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    private void Awake() => instance = this;
    /// <summary>
    /// This stub always reports that chat has no focus, while the game's Chat reports whether its
    /// input field is being typed in.
    /// </summary>
    public bool HasFocus() => false;
}

public static class TextInput
{
    /// <summary>
    /// Always false in this stub, while the game reports whether its text input dialog is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public static class Menu
{
    /// <summary>
    /// Always false in this stub, while the game reports whether its menu is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class Minimap : MonoBehaviour
{
    private const float ExploreRadius = 100f;
    public static Minimap instance;
    private readonly List<Vector3> m_explored = new List<Vector3>();
    private void Awake() => instance = this;
    /// <summary>
    /// This stub prints the point's coordinates and does not open or move any map, unlike the
    /// game's Minimap, which shows the large map centred on the point.
    /// </summary>
    public void ShowPointOnMap(Vector3 point) => Out.Line($"[Mapa] ({point.x:0}, {point.z:0})");

    /// <summary>The map reveals what lies within 100 m of where the local player has stood.</summary>
    private bool IsExplored(Vector3 p) => m_explored.Any(e => (e.x - p.x) * (e.x - p.x) + (e.z - p.z) * (e.z - p.z) <= ExploreRadius * ExploreRadius);

    private void Update()
    {
        if (!Player.m_localPlayer) return;
        Vector3 p = Player.m_localPlayer.transform.position;
        if (!IsExplored(p)) m_explored.Add(p);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    internal readonly List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour { public string m_name; }
public class WearNTear : MonoBehaviour { public float m_health = 100f; }
public class Location : MonoBehaviour
{
    public bool m_hasInterior, m_applyRandomDamage;
    public float m_exteriorRadius, m_interiorRadius;
}
public class DungeonGenerator : MonoBehaviour { public List<SoftReferenceableAssets.SoftReference<GameObject>> m_rooms = new List<SoftReferenceableAssets.SoftReference<GameObject>>(); }
public class RandomSpawn : MonoBehaviour { public float m_chance = 0.5f; }
public class CreatureSpawner : MonoBehaviour { public GameObject m_creaturePrefab; }
public class SpawnArea : MonoBehaviour
{
    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public class SpawnData { public GameObject m_prefab; }
}
public class ItemStand : MonoBehaviour { public object m_guardianPower; }
public class RuneStone : MonoBehaviour { public string m_locationName; }
public class OfferingBowl : MonoBehaviour { }
public class BossStone : MonoBehaviour { }
public class Vegvisir : MonoBehaviour { }
public class Trader : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class Door : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
