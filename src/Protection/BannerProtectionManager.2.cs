using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Persistence;

namespace ValheimLocationRestorer.Protection
{
    /// <summary>
    /// Registry entry for one banner, keyed by prefab name and rounded position.
    /// </summary>
    internal sealed class BannerEntry
    {
        public string Prefab;
        public Vector3 Position;
        public long Creator;
        public int FirstSeenDay;
        public int MissingScans;
        public bool SeenThisScan;          // scratch flag for the current scan

        public string Key => MakeKey(Prefab, Position);

        /// <summary>
        /// Each axis is rounded to a whole unit. Prefab "P" at (10.4, 30.6, -2.2) gives
        /// "P@10,31,-2". A banner that moves across a rounding boundary gets a new key.
        /// </summary>
        public static string MakeKey(string prefab, Vector3 p)
        {
            return prefab + "@" + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.y) + "," + Mathf.RoundToInt(p.z);
        }
    }

    /// <summary>
    /// Keeps a registry of player-built banners found by periodic, incremental
    /// ZDOMan scans, and treats locations near a banner as protected.
    ///
    /// A registered banner is not forgotten on a single missed scan: it is
    /// removed only after two consecutive scans no longer see it.
    /// </summary>
    internal sealed class BannerProtectionManager
    {
        private const int ScansBeforeRemoval = 2;
        /// <summary>
        /// Wait after a completed scan. The first scan starts about 5 s after the type list
        /// resolves.
        /// </summary>
        private const float RescanSeconds = 120f;

        private readonly ConfigurationManager _config;
        private readonly Dictionary<string, BannerEntry> _registry = new Dictionary<string, BannerEntry>();
        /// <summary>
        /// _bannerHashes and _bannerNames are kept in step by AddBannerType. The names drive the
        /// scan and the hashes drive the lookups.
        /// </summary>
        private readonly HashSet<int> _bannerHashes = new HashSet<int>();
        private readonly List<string> _bannerNames = new List<string>();

        private bool _typesResolved;
        private float _resolveRetry;

        // Incremental world scan state.
        private bool _scanning;
        private int _scanPrefab;
        private int _scanIndex;
        private readonly List<ZDO> _query = new List<ZDO>();
        private readonly List<ZDO> _scanFound = new List<ZDO>();
        private float _rescanTimer = 5f;

        /// <summary>
        /// Only ever set to true here. Clearing it is up to the caller.
        /// </summary>
        public bool Changed;               // set when the registry changed (caller saves)

        public bool TypesResolved => _typesResolved;
        public bool InitialScanComplete { get; private set; }
        public IReadOnlyList<string> BannerPrefabNames => _bannerNames;
        public IEnumerable<BannerEntry> Banners => _registry.Values;
        public int Count => _registry.Count;

        public BannerProtectionManager(ConfigurationManager config)
        {
            _config = config;
        }

        /// <summary>
        /// Forces type resolution and a fresh scan. The registry is emptied as well, so Load must
        /// run again to restore it.
        /// </summary>
        public void Reset()
        {
            _registry.Clear();
            _bannerHashes.Clear();
            _bannerNames.Clear();
            _typesResolved = false;
            _scanning = false;
            InitialScanComplete = false;
            _rescanTimer = 5f;
        }

        /// <summary>
        /// Entries with an empty prefab are dropped. When two entries share a key, the later one
        /// wins.
        /// </summary>
        public void Load(List<BannerDto> saved)
        {
            _registry.Clear();
            if (saved == null) return;
            foreach (BannerDto dto in saved)
            {
                if (string.IsNullOrEmpty(dto.prefab)) continue;
                var entry = new BannerEntry
                {
                    Prefab = dto.prefab,
                    Position = new Vector3(dto.x, dto.y, dto.z),
                    Creator = dto.creator,
                    FirstSeenDay = dto.firstSeenDay,
                    MissingScans = dto.missingScans
                };
                _registry[entry.Key] = entry;
            }
            Log.Info(_registry.Count + " bandeira(s) protegida(s) restaurada(s) do registro.");
        }

        /// <summary>
        /// Replaces the contents of target.
        /// </summary>
        public void Export(List<BannerDto> target)
        {
            target.Clear();
            foreach (BannerEntry e in _registry.Values)
            {
                target.Add(new BannerDto
                {
                    prefab = e.Prefab,
                    x = e.Position.x,
                    y = e.Position.y,
                    z = e.Position.z,
                    creator = e.Creator,
                    firstSeenDay = e.FirstSeenDay,
                    missingScans = e.MissingScans
                });
            }
        }

        /// <summary>
        /// Resolves banner types from two sources:
        ///   - the comma-separated "Supported Banner Prefabs" list (validated
        ///     against the hammer-buildable pieces when that list is available), and
        ///   - (optional) hammer pieces whose piece name starts with "$piece_banner".
        /// </summary>
        private bool ResolveTypes()
        {
            // Without ZNetScene no prefab can be looked up. Returning false makes Tick retry after
            // 60 s.
            if (ZNetScene.instance == null) return false;

            _bannerHashes.Clear();
            _bannerNames.Clear();

            // Pieces the local Hammer can actually build (may be unavailable
            // early in the world load; validation only happens when it is).
            List<GameObject> hammerPieces = GameApi.GetHammerPieces();
            var hammerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (GameObject piece in hammerPieces)
            {
                if (piece != null) hammerNames.Add(GameApi.CleanPrefabName(piece.name));
            }
            // An empty hammer list disables this check instead of rejecting every configured
            // prefab.
            bool canValidate = hammerNames.Count > 0;
            if (!canValidate)
            {
                Log.Warn("Lista de peças do Martelo indisponível; bandeiras validadas só por prefab + componente Piece.");
            }

            // 1) Configured prefabs.
            foreach (string raw in (_config.SupportedBannerPrefabs.Value ?? string.Empty).Split(','))
            {
                string prefabName = raw.Trim();
                if (prefabName.Length == 0) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null || prefab.GetComponent<Piece>() == null)
                {
                    Log.Warn("Bandeira '" + prefabName + "' ignorada: não existe no jogo ou não é uma peça.");
                    continue;
                }
                // Configured names are matched against the cleaned hammer names, ignoring case.
                if (canValidate && !hammerNames.Contains(prefabName))
                {
                    Log.Warn("Bandeira '" + prefabName + "' ignorada: não é construível com o Martelo.");
                    continue;
                }
                AddBannerType(prefabName);
            }

            // 2) Optional: dynamic detection from the piece table only.
            if (_config.DetectAllSupportedBanners.Value)
            {
                foreach (GameObject prefab in hammerPieces)
                {
                    if (prefab == null) continue;
                    Piece piece = prefab.GetComponent<Piece>();
                    if (piece == null) continue;
                    if (string.IsNullOrEmpty(piece.m_name)) continue;
                    if (piece.m_name.StartsWith("$piece_banner", StringComparison.OrdinalIgnoreCase))
                    {
                        AddBannerType(GameApi.CleanPrefabName(prefab.name));
                    }
                }
            }

            // An empty type list counts as a failure. Tick keeps retrying every 60 s, and until
            // then IsProtected reports every location as protected.
            if (_bannerNames.Count == 0)
            {
                Log.Error("Nenhum tipo de bandeira válido foi encontrado. Até corrigir 'Supported Banner Prefabs', TODOS os locais serão tratados como protegidos (nada será restaurado).");
                return false;
            }

            Log.Info("Bandeiras reconhecidas (" + _bannerNames.Count + "): " + string.Join(", ", _bannerNames.ToArray()));
            return true;
        }

        private void AddBannerType(string name)
        {
            // Deduplicates by stable hash, so a prefab found by both sources is listed once.
            int hash = name.GetStableHashCode();
            if (_bannerHashes.Add(hash)) _bannerNames.Add(name);
        }

        public bool IsBannerPrefab(int prefabHash)
        {
            return _bannerHashes.Contains(prefabHash);
        }

        /// <summary>Incremental work each tick: type resolution, ZDOMan scan steps, re-scans.</summary>
        public void Tick(float deltaTime, int currentDay)
        {
            if (!_config.EnableBannerProtection.Value) return;

            // The first attempt happens on the first Tick. Later attempts come at most once every
            // 60 s.
            if (!_typesResolved)
            {
                _resolveRetry -= deltaTime;
                if (_resolveRetry > 0f) return;
                _resolveRetry = 60f;
                _typesResolved = ResolveTypes();
                if (!_typesResolved) return;
            }

            if (!_scanning)
            {
                _rescanTimer -= deltaTime;
                if (_rescanTimer > 0f) return;
                StartScan();
            }

            // Runs in the same tick as StartScan, so a scan begins working immediately.
            StepScan(currentDay);
        }

        public void RequestRescan()
        {
            _rescanTimer = 0f;
        }

        private void StartScan()
        {
            _scanning = true;
            _scanPrefab = 0;
            _scanIndex = 0;
            _scanFound.Clear();
            // Cleared so that Reconcile can tell which registered banners this scan missed.
            foreach (BannerEntry e in _registry.Values) e.SeenThisScan = false;
        }

        private void StepScan(int currentDay)
        {
            if (ZDOMan.instance == null) return;

            // Reconciliation gets a tick of its own after the last prefab is exhausted.
            if (_scanPrefab >= _bannerNames.Count)
            {
                Reconcile(currentDay);
                return;
            }

            // Bounded work per tick: move to the next prefab once the current
            // one has been fully iterated.
            bool prefabDone = ZDOMan.instance.GetAllZDOsWithPrefabIterative(_bannerNames[_scanPrefab], _scanFound, ref _scanIndex);
            if (prefabDone)
            {
                _scanPrefab++;
                _scanIndex = 0;
            }
        }

        private void Reconcile(int currentDay)
        {
            _scanning = false;
            // Ends the scan and arms the next one RescanSeconds later.
            _rescanTimer = RescanSeconds;

            int added = 0;
            int removed = 0;

            foreach (ZDO zdo in _scanFound)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                long creator = zdo.GetLong(GameApi.KeyCreator, 0L);
                // ZDOs with no creator id are never registered.
                if (creator == 0L) continue;   // hammer-only filter: ignore pieces without owner

                GameObject prefab = GameApi.GetPrefab(zdo.GetPrefab());
                // Falls back to the hash's text when the prefab is unknown, so the key still tells
                // types apart.
                string prefabName = prefab != null ? prefab.name : zdo.GetPrefab().ToString();
                Vector3 pos = zdo.GetPosition();
                string key = BannerEntry.MakeKey(prefabName, pos);

                // An existing entry keeps its original Creator and FirstSeenDay.
                if (!_registry.TryGetValue(key, out BannerEntry existing))
                {
                    existing = new BannerEntry
                    {
                        Prefab = prefabName,
                        Position = pos,
                        Creator = creator,
                        FirstSeenDay = currentDay
                    };
                    _registry[key] = existing;
                    added++;
                }
                existing.SeenThisScan = true;
                existing.MissingScans = 0;   // seen again: reset the removal countdown
            }

            // Only banners that have been missing for ScansBeforeRemoval
            // consecutive scans are forgotten.
            var dead = new List<string>();
            // A banner missed once reaches MissingScans 1 and stays. Missed again, it reaches 2
            // and is removed. Being seen in between resets the count to 0.
            foreach (KeyValuePair<string, BannerEntry> kv in _registry)
            {
                if (kv.Value.SeenThisScan) continue;
                kv.Value.MissingScans++;
                if (kv.Value.MissingScans >= ScansBeforeRemoval) dead.Add(kv.Key);
            }
            foreach (string key in dead)
            {
                _registry.Remove(key);
                removed++;
            }

            _scanFound.Clear();

            // Logs the first completed scan and any scan that changed the registry.
            if (!InitialScanComplete || added > 0 || removed > 0)
            {
                Log.Info($"Varredura de bandeiras: {_registry.Count} ativa(s), +{added}, -{removed} (remoção só após {ScansBeforeRemoval} varreduras sem a bandeira).");
            }
            InitialScanComplete = true;
            Changed = Changed || added > 0 || removed > 0;
        }

        /// <summary>
        /// True when a banner lies within the protection radius of the
        /// location centre, measured on the horizontal plane.
        /// </summary>
        public bool IsProtected(Vector3 center, float footprintRadius, out string reason)
        {
            reason = null;
            if (!_config.EnableBannerProtection.Value) return false;

            if (!_typesResolved)
            {
                reason = "Tipos de bandeira ainda não identificados (proteção preventiva)";
                return true;   // unknown banner types: assume protected
            }

            float radius = _config.ProtectionRadius.Value;

            // Live ZDOs first (covers banners outside the current census).
            GameApi.FindObjects(center, radius + footprintRadius + 1f, _query);
            foreach (ZDO zdo in _query)
            {
                if (!_bannerHashes.Contains(zdo.GetPrefab())) continue;
                // Live ZDOs must be player-created. Registry entries were already filtered by
                // creator when they were added.
                if (!GameApi.IsPlayerCreated(zdo)) continue;

                Vector3 pos = zdo.GetPosition();
                if (ProtectionGeometry.IsLocationProtected(center.x, center.z, footprintRadius, pos.x, pos.z, radius, true))
                {
                    float d = ProtectionGeometry.HorizontalDistance(center.x, center.z, pos.x, pos.z);
                    reason = string.Format("Bandeira a {0:0} m", d);
                    return true;
                }
            }

            // Registry fallback (areas outside the loaded simulation).
            foreach (BannerEntry entry in _registry.Values)
            {
                if (!ProtectionGeometry.IsLocationProtected(center.x, center.z, footprintRadius, entry.Position.x, entry.Position.z, radius, true)) continue;

                float d = ProtectionGeometry.HorizontalDistance(center.x, center.z, entry.Position.x, entry.Position.z);
                reason = string.Format("Bandeira registrada a {0:0} m", d);
                return true;
            }

            return false;
        }
    }
}
