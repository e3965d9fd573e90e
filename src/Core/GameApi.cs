/*
 * Gathers every access the mod makes to game internals behind static members, so callers never
 * touch ZoneSystem, ZDOMan, ZNet or reflection directly. Members that may be absent from the game
 * are looked up once by reflection and cached, with a log line on failure. After a failed lookup
 * they return false, null or an error result instead of throwing. The central path is
 * SpawnLocation: it may build a temporary ghost terrain for the zone, calls the game's spawner
 * while ZdoCapture records the ZDOs it creates, then removes ghost objects. Sector queries, ZDO
 * destruction, peer lookups and HUD messages round out the session helpers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimLocationRestorer.Core
{
    /// <summary>
    /// Fachada central e localizada da API interna do Valheim/Jotunn. Centraliza TODOS os acessos a membros
    /// internos (campos, métodos, chaves ZDO) para que seja obrigatório revisar uma assinatura quando o jogo
    /// mudar. Se um membro não for encontrado, emite um aviso claro indicando a assinatura esperada.
    /// </summary>
    internal static class GameApi
    {
        /// <summary>
        /// Zone edge length in world units. CollectSectors divides a radius by it to get a sector
        /// count, and FindZoneObjects searches half of it around a zone center.
        /// </summary>
        public const float ZoneSize = 64f;

        // ---------------------------------------------------------------
        // Hashes de prefab relevantes.
        // ---------------------------------------------------------------
        public static readonly int PrefabLocationProxy = "LocationProxy".GetStableHashCode();
        public static readonly int PrefabZoneCtrl = "_ZoneCtrl".GetStableHashCode();
        public static readonly int PrefabTerrainCompiler = "_TerrainCompiler".GetStableHashCode();
        public static readonly int PrefabPlayer = "Player".GetStableHashCode();
        public static readonly int PrefabTombstone = "Player_tombstone".GetStableHashCode();

        // ---------------------------------------------------------------
        // Chaves dos campos persistidos nos ZDOs.
        // ---------------------------------------------------------------
        public static int KeyCreator => ZDOVars.s_creator;
        public static int KeyTamed => ZDOVars.s_tamed;
        public static int KeyLocation => ZDOVars.s_location;
        public static int KeySeed => ZDOVars.s_seed;
        public static int KeyHealth => ZDOVars.s_health;
        public static int KeyItems => ZDOVars.s_items;
        public static int KeyPicked => ZDOVars.s_picked;

        // ---------------------------------------------------------------
        // Sessão / mundo
        // ---------------------------------------------------------------
        public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
        public static bool IsDedicated => ZNet.instance != null && ZNet.instance.IsDedicated();
        /// <summary>
        /// True only on the server, and only once all five singletons (ZoneSystem, ZDOMan,
        /// ZNetScene, EnvMan, ZRoutedRpc) exist. A client or an early startup frame gives false.
        /// </summary>
        public static bool ServerWorldReady =>
            IsServer && ZoneSystem.instance != null && ZDOMan.instance != null && ZNetScene.instance != null &&
            EnvMan.instance != null && ZRoutedRpc.instance != null;
        /// <summary>
        /// Unlike ServerWorldReady this has no server check, so it is also true on a connected
        /// client.
        /// </summary>
        public static bool InWorld => ZNet.instance != null && ZRoutedRpc.instance != null;
        /// <summary>
        /// These fall back to fixed values (0.0, "unknown", 0L) when ZNet is not up, so they can be
        /// called outside a world without throwing.
        /// </summary>
        public static double TimeSeconds => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0;
        public static string GetWorldName() => ZNet.instance ? ZNet.instance.GetWorldName() : "unknown";
        public static long GetWorldUid() => ZNet.instance ? ZNet.instance.GetWorldUID() : 0L;

        /// <summary>
        /// Returns 0 unless both EnvMan and ZNet exist, although only EnvMan is queried for the
        /// day.
        /// </summary>
        public static int GetCurrentDay() => EnvMan.instance && ZNet.instance ? EnvMan.instance.GetDay() : 0;

        /// <summary>True while EnvMan runs a time skip (usually "sleep" triggered day transition).</summary>
        public static bool IsTimeSkipping => EnvMan.instance != null && EnvMan.instance.IsTimeSkipping();

        // ---------------------------------------------------------------
        // Zonas / mapa
        // ---------------------------------------------------------------
        public static Vector2s GetZone(Vector3 position) => ZoneSystem.GetZone(position);

        public static Vector3 GetZonePos(Vector2s zone) => ZoneSystem.GetZonePos(zone);

        public static Dictionary<Vector2s, ZoneSystem.LocationInstance> GetLocationInstances()
        {
            // Hands back the game's own dictionary rather than a copy, or null before ZoneSystem
            // exists, so callers must handle null.
            ZoneSystem zs = ZoneSystem.instance;
            return zs == null ? null : zs.m_locationInstances;
        }

        public static bool TryGetLocationInstance(Vector2s zone, out ZoneSystem.LocationInstance instance)
        {
            // Reset first so the out value is default whenever false is returned, including when
            // the map is null.
            instance = default;
            Dictionary<Vector2s, ZoneSystem.LocationInstance> map = GetLocationInstances();
            return map != null && map.TryGetValue(zone, out instance);
        }

        /// <summary>
        /// Lazily bound delegate to ZoneSystem.IsZoneGenerated. The flag below records that the
        /// lookup was attempted, so a missing method is searched for and reported only once.
        /// </summary>
        private static Func<ZoneSystem, Vector2s, bool> _isZoneGenerated;
        private static bool _isZoneGeneratedResolved;

        public static bool IsZoneGenerated(Vector2s zone)
        {
            // Without a ZoneSystem no zone counts as generated, and resolution is put off until an
            // instance exists.
            if (ZoneSystem.instance == null)
            {
                return false;
            }

            if (!_isZoneGeneratedResolved)
            {
                // Set before the lookup so that a failure is not retried on every call. From then
                // on the method returns false for all zones.
                _isZoneGeneratedResolved = true;
                MethodInfo method = AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated", new[] { typeof(Vector2s) });
                if (method != null)
                {
                    // A bound delegate avoids a reflective Invoke on each call. The ZoneSystem
                    // instance is passed as its first argument.
                    _isZoneGenerated = AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(method);
                }
                else
                {
                    Log.Error("ZoneSystem.IsZoneGenerated(Vector2s) não encontrado: nenhum local será considerado gerado.");
                }
            }

            return _isZoneGenerated != null && _isZoneGenerated(ZoneSystem.instance, zone);
        }

        public static bool IsZoneLoaded(Vector2s zone) => ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(zone);

        public static int LocationHash(ZoneSystem.ZoneLocation location) => location.Hash;

        /// <summary>Carrega o prefab de um ZoneLocation. Retorna o prefab carregado e a ação de liberação.</summary>
        public static GameObject LoadLocationPrefab(ZoneSystem.ZoneLocation location, out Action release)
        {
            // Callers get a no-op release even when loading fails, so they can always call it
            // without a null check.
            release = () => { };
            if (location == null || !location.m_prefab.IsValid)
            {
                return null;
            }
            try
            {
                location.m_prefab.Load();
                // The soft reference is copied into a local that the release closure captures. A
                // throw while releasing is only logged at debug level.
                SoftReferenceableAssets.SoftReference<GameObject> reference = location.m_prefab;
                release = () =>
                {
                    try
                    {
                        reference.Release();
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("SoftReference.Release: " + ex.Message);
                    }
                };
                return location.m_prefab.Asset;
            }
            catch (Exception ex)
            {
                // A throw from Load leaves release as the no-op and returns null with a warning.
                Log.Warn("Falha ao carregar prefab de " + location.m_prefabName + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Começa a carregar o prefab do local e, com rooms, as salas da masmorra.</summary>
        public static LocationPreload BeginPreload(ZoneSystem.ZoneLocation location, bool rooms) => new LocationPreload(location, rooms);

        /// <summary>Zonas de cada lado de um jogador que o jogo mantém carregadas.</summary>
        public static int PlayerVisibleZones() => ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 0;

        /// <summary>
        /// Exact parameter list of ZoneSystem.SpawnLocation. AccessTools matches only this
        /// overload, so any change to the game's parameters makes resolution fail.
        /// </summary>
        private static readonly Type[] SpawnLocationSignature =
        {
            typeof(ZoneSystem.ZoneLocation), typeof(int), typeof(Vector3), typeof(Quaternion),
            typeof(ZoneSystem.SpawnMode), typeof(List<GameObject>), typeof(bool)
        };

        private static MethodInfo _spawnLocation;
        private static bool _spawnResolved;

        /// <summary>
        /// Resolves once and caches both a hit and a miss. It logs an error on a miss or an info
        /// line on success, only on the first call.
        /// </summary>
        private static MethodInfo ResolveSpawnLocation()
        {
            if (_spawnResolved)
            {
                return _spawnLocation;
            }
            _spawnResolved = true;
            _spawnLocation = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation", SpawnLocationSignature);
            if (_spawnLocation == null)
            {
                Log.Error("ZoneSystem.SpawnLocation(ZoneLocation, int, Vector3, Quaternion, SpawnMode, List<GameObject>, bool) " +
                          "não encontrado: restauração desativada.");
            }
            else
                Log.Info("SpawnLocation resolvido: " + _spawnLocation);
            return _spawnLocation;
        }

        /// <summary>
        /// Reading this triggers the one-time resolution and its log line.
        /// </summary>
        public static bool CanSpawnLocations => ResolveSpawnLocation() != null;

        /// <summary>
        /// Ok means the spawner ran without throwing. NotReady means the temporary terrain could
        /// not be built yet and nothing was spawned. Error means the method is missing or the spawn
        /// threw, with the text in error.
        /// </summary>
        public enum SpawnResult
        {
            Ok,
            NotReady,
            Error
        }

        private static MethodInfo _spawnZone;
        private static bool _spawnZoneResolved;

        /// <summary>
        /// Reads the non-public ZoneSystem.m_zones as a non-generic IDictionary and checks for the
        /// zone key. If the field is missing or has another type it returns false, which lets
        /// CreateTemporaryTerrain go ahead.
        /// </summary>
        private static bool ZoneHasTerrainRoot(Vector2s zone)
        {
            if (_zonesField == null)
            {
                _zonesField = AccessTools.Field(typeof(ZoneSystem), "m_zones");
            }
            if (_zonesField?.GetValue(ZoneSystem.instance) is not System.Collections.IDictionary zones)
            {
                return false;
            }
            return zones.Contains(zone);
        }

        /// <summary>
        /// Builds a ghost-mode terrain for a zone that is generated but has no entry in m_zones. It
        /// calls the non-public SpawnZone, which hands back a GameObject through its out parameter.
        /// </summary>
        private static GameObject CreateTemporaryTerrain(Vector2s zone, out bool notReady)
        {
            notReady = false;
            if (!_spawnZoneResolved)
            {
                _spawnZoneResolved = true;
                // The third parameter is matched as GameObject by reference, which is how an out
                // parameter appears to reflection.
                _spawnZone = AccessTools.Method(typeof(ZoneSystem), "SpawnZone",
                    new[] { typeof(Vector2s), typeof(ZoneSystem.SpawnMode), typeof(GameObject).MakeByRefType() });
                if (_spawnZone == null)
                {
                    Log.Warn("ZoneSystem.SpawnZone não encontrado: zonas descarregadas serão restauradas sem terreno temporário.");
                }
            }

            // No terrain is made when SpawnZone is missing, the zone was never generated, or the
            // zone already has a root. The spawn then proceeds without one.
            if (_spawnZone == null || !IsZoneGenerated(zone) || ZoneHasTerrainRoot(zone))
            {
                return null;
            }

            // The null slot receives the out value, which is read back from args[2] after Invoke.
            object[] args = { zone, ZoneSystem.SpawnMode.Ghost, null };
            bool ready = (bool)_spawnZone.Invoke(ZoneSystem.instance, args);

            // A false return from SpawnZone is passed up as notReady, and SpawnLocation turns it
            // into SpawnResult.NotReady.
            if (!ready)
            {
                notReady = true;
                return null;
            }
            return args[2] as GameObject;
        }

        /// <summary>
        /// Spawns a location through the game's own spawner and fills created with the ZDOs
        /// recorded during the call. With ghost true, the spawned GameObjects and any temporary
        /// terrain are destroyed afterwards, while created keeps the captured ZDOs.
        /// </summary>
        public static SpawnResult SpawnLocation(ZoneSystem.ZoneLocation location, Vector2s zone, int seed,
            Vector3 position, Quaternion rotation, bool ghost, List<ZDO> created, out string error)
        {
            error = null;
            // Cleared first so the list holds only this call's ZDOs, even when Error or NotReady
            // is returned.
            created.Clear();
            MethodInfo method = ResolveSpawnLocation();
            if (method == null)
            {
                error = "SpawnLocation indisponível nesta versão do jogo.";
                return SpawnResult.Error;
            }

            GameObject temporaryTerrain = null;
            if (ghost)
            {
                bool notReady;
                try
                {
                    temporaryTerrain = CreateTemporaryTerrain(zone, out notReady);
                }
                catch (Exception ex)
                {
                    // A throw while building terrain is logged and the spawn continues without
                    // terrain. notReady is forced to false so the exception does not turn into
                    // NotReady.
                    notReady = false;
                    Log.Warn("Terreno temporário: " + ex.Message);
                }
                // Returns before ZdoCapture.Begin, so nothing is captured and nothing needs
                // cleanup.
                if (notReady)
                {
                    return SpawnResult.NotReady;
                }
            }

            List<GameObject> spawned = new List<GameObject>();
            // From here until End in the finally block, ZdoCapture.OnCreated appends to created.
            // The finally block stops capture even if Invoke throws.
            ZdoCapture.Begin(created);
            try
            {
                // spawned is passed to the game method by reference, and it collects the
                // GameObjects that the method adds.
                object[] args = { location, seed, position, rotation, ghost ? ZoneSystem.SpawnMode.Ghost : ZoneSystem.SpawnMode.Full, spawned, false };
                method.Invoke(ZoneSystem.instance, args);
                return SpawnResult.Ok;
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps the spawner's own exception, so the inner one is reported when
                // present.
                error = (ex.InnerException ?? ex).ToString();
                return SpawnResult.Error;
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                return SpawnResult.Error;
            }
            finally
            {
                ZdoCapture.End();
                // Objects are destroyed only in ghost mode; in full mode the spawned objects stay
                // in the scene.
                if (ghost)
                {
                    foreach (GameObject g in spawned)
                    {
                        if (g != null)
                        {
                            UnityEngine.Object.Destroy(g);
                        }
                    }
                }
                if (temporaryTerrain != null)
                {
                    UnityEngine.Object.Destroy(temporaryTerrain);
                }
            }
        }

        // ---------------------------------------------------------------
        // Varredura espacial
        // ---------------------------------------------------------------
        public static void FindObjects(Vector3 center, float radius, List<ZDO> results)
        {
            results.Clear();
            if (ZDOMan.instance == null)
            {
                return;
            }

            // Gathers candidates from whole sectors first, then filters by horizontal distance
            // only, ignoring height. Example: with center (0,0,0) and radius 10, a ZDO at (6,50,8)
            // gives 36+64=100 ≤ 100 and is kept.
            List<ZDO> raw = new List<ZDO>();
            CollectSectors(center, radius, raw);
            float radiusSqr = radius * radius;
            foreach (ZDO zdo in raw)
            {
                Vector3 p = zdo.GetPosition();
                float dx = p.x - center.x;
                float dz = p.z - center.z;
                if (dx * dx + dz * dz <= radiusSqr)
                {
                    results.Add(zdo);
                }
            }
        }

        /// <summary>Lista os ZDOs cuja zona é exatamente <paramref name="zone"/>.</summary>
        public static void FindZoneObjects(Vector2s zone, List<ZDO> results)
        {
            results.Clear();
            if (ZDOMan.instance == null)
            {
                return;
            }
            Vector3 zonePos = GetZonePos(zone);
            List<ZDO> raw = new List<ZDO>();
            // Searching half a zone (32) gives a sector count of 1. The loop then keeps only ZDOs
            // whose position maps back to exactly this zone, dropping those from neighbouring
            // zones.
            CollectSectors(zonePos, ZoneSize / 2f, raw);
            foreach (ZDO zdo in raw)
            {
                if (GetZone(zdo.GetPosition()) == zone)
                {
                    results.Add(zdo);
                }
            }
        }

        private static void CollectSectors(Vector3 center, float radius, List<ZDO> output)
        {
            // The sector count is ceil(radius/64), clamped to 0..8. Example: radius 100 gives
            // ceil(1.5625)=2, while radius 1000 would give 16 and is capped at 8.
            int sectors = Mathf.Clamp(Mathf.CeilToInt(radius / ZoneSize), 0, 8);
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            List<ZDO> buffer = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(GetZone(center), new SimulationDistance(sectors, 0, true), buffer, null);
            foreach (ZDO zdo in buffer)
            {
                // Null and invalid ZDOs are skipped, and the HashSet on m_uid keeps a ZDO returned
                // twice from being added twice.
                if (zdo != null && zdo.IsValid() && seen.Add(zdo.m_uid))
                {
                    output.Add(zdo);
                }
            }
        }

        /// <summary>
        /// Any nonzero creator id counts as player-created, and a missing key reads as 0.
        /// </summary>
        public static bool IsPlayerCreated(ZDO zdo) => zdo.GetLong(KeyCreator, 0L) != 0;

        public static bool IsTamed(ZDO zdo) => zdo.GetBool(KeyTamed, false);

        public static bool IsInterior(Vector3 position) => Character.InInterior(position);

        // ---------------------------------------------------------------
        // Sessão de ZDO / destruição
        // ---------------------------------------------------------------
        public static long GetSessionId() => ZDOMan.GetSessionID();

        /// <summary>
        /// Takes ownership when another session owns the ZDO. It then destroys through ZNetScene if
        /// a live instance exists, otherwise it removes only the ZDO from ZDOMan. A null or invalid
        /// ZDO, or a missing ZDOMan, makes this a no-op.
        /// </summary>
        public static void DestroyZdo(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid() || ZDOMan.instance == null)
            {
                return;
            }
            if (!zdo.IsOwner())
            {
                zdo.SetOwner(GetSessionId());
            }
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null)
            {
                ZNetScene.instance.Destroy(view.gameObject);
            }
            else
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        // ---------------------------------------------------------------
        // Prefabs
        // ---------------------------------------------------------------
        public static GameObject GetPrefab(int hash) => ZNetScene.instance ? ZNetScene.instance.GetPrefab(hash) : null;

        public static string PrefabName(int hash)
        {
            GameObject prefab = GetPrefab(hash);
            // Falls back to the numeric hash as text when the prefab is unknown or ZNetScene is
            // absent.
            return prefab ? prefab.name : hash.ToString();
        }

        /// <summary>
        /// Cuts everything from the first '(' and trims, so "Chest (1)" becomes "Chest". Null or
        /// empty input gives an empty string.
        /// </summary>
        public static string CleanPrefabName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            int paren = name.IndexOf('(');
            if (paren >= 0)
            {
                name = name.Substring(0, paren);
            }
            return name.Trim();
        }

        // ---------------------------------------------------------------
        // Jogadores (para proteção) e notificações visíveis
        // ---------------------------------------------------------------
        public static long GetLocalPeerId() => ZNet.GetUID();

        /// <summary>
        /// Collects the reference position of each ready peer, then adds the local player's own
        /// position when a local player exists.
        /// </summary>
        public static void GetPlayerPositions(List<Vector3> output)
        {
            output.Clear();
            if (ZNet.instance == null)
            {
                return;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady())
                {
                    output.Add(peer.GetRefPos());
                }
            }
            if (Player.m_localPlayer != null)
            {
                output.Add(Player.m_localPlayer.transform.position);
            }
        }

        /// <summary>
        /// Looks up admin status by the host name of the peer's socket. Null inputs or any
        /// exception give false.
        /// </summary>
        public static bool IsPeerAdmin(ZNetPeer peer)
        {
            if (ZNet.instance == null || peer == null || peer.m_rpc == null)
            {
                return false;
            }
            try
            {
                return ZNet.instance.IsAdmin(peer.m_rpc.GetSocket().GetHostName());
            }
            catch (Exception ex)
            {
                Log.Warn("Verificação de admin falhou: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Linear scan that matches peers by reference to their ZRpc, returning null when no peer
        /// uses it.
        /// </summary>
        public static ZNetPeer FindPeer(ZRpc rpc)
        {
            if (ZNet.instance == null || rpc == null)
            {
                return null;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.m_rpc == rpc)
                {
                    return peer;
                }
            }
            return null;
        }

        public static string LocalPlayerName() => Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "host";

        /// <summary>Bioma no ponto, ou "?" se indisponível.</summary>
        public static string GetBiomeName(Vector3 position)
        {
            try
            {
                // Any exception from world generation is swallowed and reported as "?".
                return WorldGenerator.instance == null ? "?" : WorldGenerator.instance.GetBiome(position).ToString();
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>Peças do martelo vanilla, via ObjectDB ("Hammer" → ItemDataShared.m_buildPieces.m_pieces).</summary>
        public static List<GameObject> GetHammerPieces()
        {
            // Always returns a new list, which stays empty when ObjectDB, the Hammer prefab, its
            // ItemDrop data or its build table is missing.
            List<GameObject> result = new List<GameObject>();
            if (ObjectDB.instance == null)
            {
                return result;
            }
            GameObject hammerPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
            if (hammerPrefab == null)
            {
                return result;
            }
            ItemDrop drop = hammerPrefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return result;
            }
            PieceTable table = drop.m_itemData.m_shared.m_buildPieces;
            if (table != null && table.m_pieces != null)
            {
                result.AddRange(table.m_pieces);
            }
            return result;
        }

        public static void ShowLocalCenterMessage(string text)
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            }
        }

        public static void SendVanillaCenterMessage(long peerId, string text)
        {
            // Routes the game's "ShowMessage" RPC to the given peer with the center message type,
            // and does nothing when ZRoutedRpc is absent.
            ZRoutedRpc.instance?.InvokeRoutedRPC(peerId, "ShowMessage", (int)MessageHud.MessageType.Center, text);
        }

        // ---------------------------------------------------------------
        // Patch de compatibilidade
        // ---------------------------------------------------------------
        public static int PatchAllNamed(Harmony harmony, Type type, string methodName, HarmonyMethod prefix, HarmonyMethod postfix)
        {
            // Patches every method declared directly on type under that name, covering all
            // overloads whether static or instance, public or not. Abstract and open generic
            // methods are skipped. A failure on one overload is logged and the rest still get
            // patched. The return value counts successes and is 0 when nothing matches.
            int count = 0;
            MethodInfo[] methods = type.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            foreach (MethodInfo method in methods)
            {
                if (method.Name != methodName || method.IsAbstract || method.IsGenericMethodDefinition)
                {
                    continue;
                }
                try
                {
                    harmony.Patch(method, prefix: prefix, postfix: postfix, finalizer: null);
                    count++;
                }
                catch (Exception ex)
                {
                    Log.Warn("Patch " + type.Name + "." + methodName + " falhou: " + ex.Message);
                }
            }
            return count;
        }

        // ---------------------------------------------------------------
        // Helpers diversos
        // ---------------------------------------------------------------
        public static void PrintConsole(string text)
        {
            // Always writes to the log, and also prints to the in-game console when one exists.
            if (Console.instance != null)
            {
                Console.instance.Print(text);
            }
            Log.Info(text);
        }

        /// <summary>
        /// Exibe uma posição no mapa local. Retorna false se o mapa não estiver disponível.
        /// </summary>
        public static bool ShowOnMap(Vector3 position, string label)
        {
            // Returns false when the minimap is absent or ShowPointOnMap throws.
            Minimap map = Minimap.instance;
            if (map == null)
            {
                return false;
            }
            try
            {
                map.ShowPointOnMap(position);
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("ShowOnMap: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Cached by ZoneHasTerrainRoot; a null result is looked up again on the next call.
        /// </summary>
        private static FieldInfo _zonesField;
    }
}
