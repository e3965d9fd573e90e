/*
 * Walks the catalog round-robin in small, time-limited batches and measures each location without
 * changing the world. For each record it first makes sure the prefab analysis exists, running at
 * most two asynchronous prefab loads at a time. It then gathers the location's objects, finds its
 * original LocationProxy, and folds the objects into an order-independent fingerprint along with
 * structure counts and health. From these it sets Condition, and a fixed order of checks sets
 * Availability and its reason. The first fingerprint taken becomes the baseline, and Changed is
 * raised so the owner can persist it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Protection;
using ValheimLocationRestorer.Safety;

namespace ValheimLocationRestorer.Locations
{
    // Varredura incremental do catálogo: lê o estado de cada local, não conserta nada.
    // Resume os objetos do local numa impressão digital, cruza a contagem de estruturas com
    // a saúde delas e decide a condição e a disponibilidade para restauração.
    internal sealed class LocationScanner
    {
        /// <summary>
        /// Having fewer than 80% of the expected structures means Damaged. With 10 expected, 7
        /// present is damaged and 8 is not.
        /// </summary>
        private const float DamagedStructureRatio = 0.8f;
        /// <summary>
        /// An average effective structure health below 0.9 also means Damaged.
        /// </summary>
        private const float DamagedHealthRatio = 0.9f;
        /// <summary>
        /// Milliseconds a single Tick may spend scanning, checked together with the per-step
        /// location count.
        /// </summary>
        private const double ScanBudgetMs = 3d;
        /// <summary>
        /// At most two prefab loads run at once; other unanalyzed locations wait until a slot frees
        /// up.
        /// </summary>
        private const int MaxAnalysisLoads = 2;
        /// <summary>
        /// A load still running after this many real-time seconds is abandoned, and analysis
        /// proceeds anyway.
        /// </summary>
        private const float MaxAnalysisLoadSeconds = 60f;

        /// <summary>
        /// The 64-bit FNV-1a offset basis and prime, followed by the multiplier used in the final
        /// mixing step of Mix.
        /// </summary>
        private const ulong FnvOffset = 1469598103934665603UL;
        private const ulong FnvPrime = 1099511628211UL;
        private const ulong MixMultiplier = 18397679294719823053UL;

        private readonly ConfigurationManager _config;
        private readonly LocationDatabase _database;
        private readonly PrefabAnalyzer _analyzer;
        private readonly SafetyManager _safety;
        private readonly BannerProtectionManager _banners;

        /// <summary>
        /// Index of the next record to scan. It wraps to zero at the end of the catalog, so every
        /// record comes up in turn across ticks.
        /// </summary>
        private int _cursor;
        private float _timer;
        public bool Changed;

        /// <summary>
        /// Reused across scans to avoid allocation; its contents are meaningful only during a
        /// single Scan call.
        /// </summary>
        private readonly List<ZDO> _buffer = new List<ZDO>();
        private readonly List<ZDO> _interior = new List<ZDO>();
        // Carregamentos de prefab em andamento para análise, por hash de local.
        private readonly Dictionary<int, LocationPreload> _analysisLoads = new Dictionary<int, LocationPreload>();

        public LocationScanner(
            ConfigurationManager config,
            LocationDatabase database,
            PrefabAnalyzer analyzer,
            SafetyManager safety,
            BannerProtectionManager banners)
        {
            _config = config;
            _database = database;
            _analyzer = analyzer;
            _safety = safety;
            _banners = banners;
        }

        /// <summary>
        /// Releases any pending prefab loads so none outlive a reset of scanning.
        /// </summary>
        public void Reset()
        {
            _cursor = 0;
            _timer = 0f;
            foreach (LocationPreload preload in _analysisLoads.Values)
            {
                preload.Release();
            }

            _analysisLoads.Clear();
        }

        /// <summary>
        /// Runs only after ProcessingInterval seconds have accumulated, and skips the whole pass
        /// while the server is marked busy. Records being restored are still visited but not
        /// scanned, so the cursor moves past them.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (!_config.EnableBackgroundScanning.Value || !_database.Built || _database.Count == 0)
            {
                return;
            }

            _timer += deltaTime;
            if (_timer < _config.ProcessingInterval.Value)
            {
                return;
            }

            _timer = 0f;
            if (_safety.ServerBusy)
            {
                return;
            }

            int perStep = Mathf.Max(1, _config.ScanLocationsPerStep.Value);
            Stopwatch watch = Stopwatch.StartNew();
            int visited = 0;
            while (PacingRules.HasBudget(visited, perStep, watch.Elapsed.TotalMilliseconds, ScanBudgetMs))
            {
                if (_cursor >= _database.Count)
                {
                    _cursor = 0;
                }

                LocationRecord record = _database.All[_cursor++];
                if (record.Activity != LocationActivity.Restoring && AnalysisReady(record))
                {
                    Scan(record);
                }

                visited++;
            }
        }

        // A análise precisa do prefab carregado: enquanto o carregamento não termina (ou
        // não estoura o tempo), o local fica para a próxima passada.
        private bool AnalysisReady(LocationRecord record)
        {
            // Keeps one preload per location hash across ticks and polls it on each visit. Once
            // the load completes, errors or exceeds the time limit, the analysis runs, the load is
            // released and its slot is freed. A record without a location counts as ready.
            if (record.Location == null || _analyzer.IsAnalyzed(record.Location))
            {
                return true;
            }

            int hash = GameApi.LocationHash(record.Location);
            LocationPreload preload;
            if (!_analysisLoads.TryGetValue(hash, out preload))
            {
                if (_analysisLoads.Count >= MaxAnalysisLoads)
                {
                    return false;
                }

                preload = GameApi.BeginPreload(record.Location, false);
                _analysisLoads[hash] = preload;
            }

            bool finished = preload.Poll()
                || preload.Error != null
                || Time.realtimeSinceStartup - preload.StartedAt > MaxAnalysisLoadSeconds;
            if (!finished)
            {
                return false;
            }

            _analyzer.Analyze(record.Location);
            preload.Release();
            _analysisLoads.Remove(hash);
            return true;
        }

        /// <summary>
        /// Without an analysis, the area falls back to a 20 m exterior and no interior.
        /// </summary>
        public LocationArea AreaOf(LocationRecord record, LocationAnalysis analysis)
        {
            return new LocationArea
            {
                Center = record.Center,
                ExteriorRadius = analysis != null ? analysis.ExteriorRadius : 20f,
                HasInterior = analysis != null && analysis.HasInterior,
                Zone = record.Zone
            };
        }

        // Objetos da superfície dentro do raio da área, mais os do interior da mesma zona.
        public void CollectArea(LocationArea area, float extraRadius, List<ZDO> output)
        {
            GameApi.FindObjects(area.Center, area.QueryRadius + extraRadius, output);
            if (!area.HasInterior)
            {
                return;
            }

            // Interior objects from the zone are added only when their position counts as interior
            // and their id is not already listed, so nothing appears twice.
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            foreach (ZDO zdo in output)
            {
                seen.Add(zdo.m_uid);
            }

            GameApi.FindZoneObjects(area.Zone, _interior);
            foreach (ZDO zdo in _interior)
            {
                if (GameApi.IsInterior(zdo.GetPosition()) && seen.Add(zdo.m_uid))
                {
                    output.Add(zdo);
                }
            }
        }

        public void Scan(LocationRecord record)
        {
            record.Scanned = true;
            record.LastScanTime = Time.time;
            // The placed flag is refreshed first because the location may have been generated
            // since the catalog was built.
            LocationDatabase.RefreshPlaced(record);

            LocationAnalysis analysis = _analyzer.Analyze(record.Location);
            if (analysis != null)
            {
                record.Category = analysis.Category;
                record.HasInterior = analysis.HasInterior;
                record.ExteriorRadius = analysis.ExteriorRadius;
            }

            if (record.Biome == "?")
            {
                record.Biome = GameApi.GetBiomeName(record.Position);
            }

            string reason;
            // Exclusion is checked before validity, so an excluded location reports its exclusion
            // reason even when its prefab could not be analyzed.
            if (_safety.IsLocationExcluded(analysis, out reason))
            {
                SetAvailability(record, LocationAvailability.Excluded, reason);
                return;
            }

            if (!analysis.Valid)
            {
                SetAvailability(record, LocationAvailability.NoOriginalData, analysis.Error ?? "Prefab indisponível");
                return;
            }

            // An unplaced location or an ungenerated zone has nothing to measure, so the condition
            // resets to Unknown.
            if (!record.Placed || !GameApi.IsZoneGenerated(record.Zone))
            {
                record.Condition = LocationCondition.Unknown;
                SetAvailability(record, LocationAvailability.NotGenerated, "Zona ainda não gerada");
                return;
            }

            // A narrower search of at least 8 m around the instance position, used only to find
            // the proxy; CollectArea then gathers the full area into the same buffer.
            GameApi.FindObjects(record.Position, Mathf.Max(8f, analysis.ExteriorRadius), _buffer);
            string proxyProblem = FindProxy(record, _buffer);

            LocationArea area = AreaOf(record, analysis);
            CollectArea(area, 0f, _buffer);

            long fingerprint = 0L;
            int count = 0;
            int structures = 0;
            int healthSamples = 0;
            float healthSum = 0f;
            float footprint = 0f;
            bool playerContent = false;
            // Only objects inside the area count. Player content sets a flag but is never
            // fingerprinted, and engine helpers and players are ignored. On the surface only
            // prefabs the location owns are counted, while interior objects count whatever their
            // prefab; characters and item drops never count.
            foreach (ZDO zdo in _buffer)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }

                Vector3 position = zdo.GetPosition();
                AreaRegion region = area.RegionOf(position);
                if (region == AreaRegion.Outside)
                {
                    continue;
                }

                if (_safety.IsPlayerContent(zdo))
                {
                    playerContent = true;
                    continue;
                }

                int prefab = zdo.GetPrefab();
                if (prefab == GameApi.PrefabLocationProxy
                    || prefab == GameApi.PrefabZoneCtrl
                    || prefab == GameApi.PrefabTerrainCompiler
                    || prefab == GameApi.PrefabPlayer)
                {
                    continue;
                }

                ObjectInfo info = _analyzer.GetObjectInfo(prefab);
                if ((region != AreaRegion.Interior && !analysis.OwnedPrefabs.Contains(prefab))
                    || info.IsCharacter
                    || info.IsItemDrop)
                {
                    continue;
                }

                footprint = Mathf.Max(footprint, area.HorizontalDistance(position));
                count++;
                // The per-object mixes are added rather than chained, so the fingerprint does not
                // depend on the order in which objects are returned.
                fingerprint += Mix(prefab, position, StateHash(zdo, info));

                if (!analysis.StructurePrefabs.Contains(prefab))
                {
                    continue;
                }

                structures++;
                if (info.MaxHealth > 0f)
                {
                    // A missing health key reads as full health, so an undamaged structure gives
                    // 1.
                    float health = zdo.GetFloat(GameApi.KeyHealth, info.MaxHealth) / info.MaxHealth;
                    healthSum += ConditionRules.EffectiveHealth(Mathf.Clamp01(health));
                    healthSamples++;
                }
            }

            record.CurrentFingerprint = fingerprint;
            record.CurrentCount = count;
            record.PresentStructures = structures;
            record.ExpectedStructures = analysis.ExpectedStructures;
            // With no structure health samples the ratio is 1, which never triggers the health
            // rule.
            record.HealthRatio = healthSamples > 0 ? healthSum / healthSamples : 1f;
            record.HasPlayerContent = playerContent;
            // Never smaller than the analyzed exterior radius.
            record.FootprintRadius = Mathf.Max(footprint, analysis.ExteriorRadius);

            // A primeira leitura com objetos vira a referência do local.
            if (record.BaselineFingerprint == 0L && count > 0)
            {
                record.BaselineFingerprint = fingerprint;
                record.BaselineCount = count;
                Changed = true;
            }

            // Damage takes precedence over modification. Modified needs a baseline to differ from,
            // so a location without one is Intact unless it is damaged.
            if ((record.ExpectedStructures > 0 && structures < record.ExpectedStructures * DamagedStructureRatio)
                || record.HealthRatio < DamagedHealthRatio)
            {
                record.Condition = LocationCondition.Damaged;
            }
            else if (record.BaselineFingerprint != 0L && fingerprint != record.BaselineFingerprint)
            {
                record.Condition = LocationCondition.Modified;
            }
            else
            {
                record.Condition = LocationCondition.Intact;
            }

            // The condition is kept even when availability stops here. The checks run in this
            // order, and the first one that fails sets the reason.
            if (!record.HasProxy)
            {
                SetAvailability(record, LocationAvailability.NoOriginalData, proxyProblem);
                return;
            }

            if (playerContent && _config.ProtectPlayerBuildings.Value)
            {
                SetAvailability(record, LocationAvailability.PlayerContent, "Contém objetos de jogadores (local protegido inteiro)");
                return;
            }

            if (_banners.IsProtected(record.Center, record.FootprintRadius, out reason))
            {
                SetAvailability(record, LocationAvailability.Protected, reason);
                return;
            }

            if (!_config.IsCategoryEnabled(record.Category))
            {
                SetAvailability(record, LocationAvailability.CategoryDisabled,
                    "Categoria " + record.Category + " desativada/não suportada");
                return;
            }

            SetAvailability(record, LocationAvailability.Eligible, string.Empty);
        }

        private static void SetAvailability(LocationRecord record, LocationAvailability availability, string reason)
        {
            record.Availability = availability;
            record.Reason = reason ?? string.Empty;
        }

        // Procura o LocationProxy original do local (mesmo hash, com seed gravada) mais
        // próximo da posição da instância, até 6 m. Devolve o motivo quando não há.
        private static string FindProxy(LocationRecord record, List<ZDO> zdos)
        {
            record.HasProxy = false;
            // 36 is the square of 6 m. A proxy at exactly the current best distance replaces it,
            // so among equals the last one wins. A proxy without a seed is reported only when no
            // usable proxy was found.
            float bestDistanceSq = 36f;
            bool missingSeed = false;
            foreach (ZDO zdo in zdos)
            {
                if (zdo == null
                    || zdo.GetPrefab() != GameApi.PrefabLocationProxy
                    || zdo.GetInt(GameApi.KeyLocation, 0) != record.LocationHash)
                {
                    continue;
                }

                int seed;
                if (!zdo.GetInt(GameApi.KeySeed, out seed))
                {
                    missingSeed = true;
                    continue;
                }

                Vector3 position = zdo.GetPosition();
                float dx = position.x - record.Position.x;
                float dz = position.z - record.Position.z;
                float distanceSq = dx * dx + dz * dz;
                if (distanceSq > bestDistanceSq)
                {
                    continue;
                }

                bestDistanceSq = distanceSq;
                record.HasProxy = true;
                record.ProxyPosition = position;
                record.ProxyRotation = GenerationRotation(zdo.GetRotation());
                record.Seed = seed;
            }

            if (record.HasProxy)
            {
                return null;
            }

            return missingSeed
                ? "LocationProxy sem seed gravada: sem dados originais"
                : "LocationProxy não encontrado: sem seed/rotação originais";
        }

        /// <summary>
        /// Keeps the stored rotation when it is tilted or its yaw is off the 22.5° grid; otherwise
        /// it rebuilds a pure yaw rotation from the snapped angle.
        /// </summary>
        private static Quaternion GenerationRotation(Quaternion stored)
        {
            Vector3 euler = stored.eulerAngles;
            float yaw;
            if (!RotationMath.TryRecoverGenerationYaw(euler.x, euler.y, euler.z, out yaw))
            {
                return stored;
            }

            return Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>
        /// The per-object state folded into the fingerprint: a hash of a container's item string, a
        /// resource's picked flag, or a structure's health bucket. Every other class contributes 0,
        /// so for those objects only the prefab and position affect the mix.
        /// </summary>
        private static int StateHash(ZDO zdo, ObjectInfo info)
        {
            switch (info.Class)
            {
                case ElementClass.Containers:
                    return zdo.GetString(GameApi.KeyItems, string.Empty).GetStableHashCode();
                case ElementClass.Resources:
                    return zdo.GetBool(GameApi.KeyPicked, false) ? 1 : 0;
                case ElementClass.Structures:
                    if (!(info.MaxHealth > 0f))
                    {
                        return 0;
                    }

                    float health = zdo.GetFloat(GameApi.KeyHealth, info.MaxHealth) / info.MaxHealth;
                    return ConditionRules.HealthBucket(Mathf.Clamp01(health));
                default:
                    return 0;
            }
        }

        // FNV-1a sobre prefab, posição em meios metros e estado, com mistura final.
        private static long Mix(int prefab, Vector3 pos, int state)
        {
            // Coordinates are rounded to half meters before hashing; x = 10.3 gives 20.6, which
            // rounds to 21, so small moves may leave the hash unchanged.
            ulong hash = FnvOffset;
            hash = (hash ^ (uint)prefab) * FnvPrime;
            hash = (hash ^ (uint)Mathf.RoundToInt(pos.x * 2f)) * FnvPrime;
            hash = (hash ^ (uint)Mathf.RoundToInt(pos.y * 2f)) * FnvPrime;
            hash = (hash ^ (uint)Mathf.RoundToInt(pos.z * 2f)) * FnvPrime;
            hash = (hash ^ (uint)state) * FnvPrime;
            hash = (hash ^ (hash >> 33)) * MixMultiplier;
            return (long)(hash ^ (hash >> 33));
        }
    }
}
