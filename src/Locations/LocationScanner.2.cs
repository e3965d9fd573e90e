using System.Collections.Generic;
using UnityEngine;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Protection;
using ValheimLocationRestorer.Safety;

namespace ValheimLocationRestorer.Locations
{
    /// <summary>
    /// Varredura em segundo plano, em segmento de jogo, distribuída ao longo do tempo
    /// (LIMIT_TIME conforme NF-CODE-05): classifica condição (intacto / danificado /
    /// modificado) a partir do estado ATUAL lido do ZDO, nunca do terreno (NF-GEN-03).
    /// </summary>
    internal sealed class LocationScanner
    {
        // Estrutura danificada se faltam peças habitualmente intactas ou os objetos
        // principais estão bem desgastados. Thresholds deliberadamente moderados para
        // não marcar um forte apenas vazio como danificado.
        private const float DamagedStructureRatio = 0.80f;
        /// <summary>
        /// A structure is damaged when fewer than 80% of its expected pieces are present or its
        /// average health is below 90%. For example, 10 expected pieces are damaged at 7 present,
        /// but not at 8.
        /// </summary>
        private const float DamagedHealthRatio = 0.90f;

        private readonly ConfigurationManager _config;
        private readonly LocationDatabase _database;
        private readonly PrefabAnalyzer _analyzer;
        private readonly SafetyManager _safety;
        private readonly BannerProtectionManager _banners;
        /// <summary>
        /// The round-robin position in the database. It wraps to 0, so every record is rescanned in
        /// turn.
        /// </summary>
        private int _cursor;
        private float _timer;
        /// <summary>
        /// Set only when a new baseline fingerprint is captured. Nothing in this class clears it
        /// again.
        /// </summary>
        public bool Changed;

        private readonly List<ZDO> _buffer = new List<ZDO>();
        private readonly List<ZDO> _interior = new List<ZDO>();

        public LocationScanner(ConfigurationManager config, LocationDatabase database,
            PrefabAnalyzer analyzer, SafetyManager safety, BannerProtectionManager banners)
        {
            _config = config;
            _database = database;
            _analyzer = analyzer;
            _safety = safety;
            _banners = banners;
        }

        public void Reset()
        {
            _cursor = 0;
            _timer = 0f;
        }

        /// <summary>Tick em segmento de jogo.</summary>
        public void Tick(float deltaTime)
        {
            // An empty or unbuilt database stops here, so the modulo-free wrap below never indexes
            // into an empty list.
            if (!_config.EnableBackgroundScanning.Value || !_database.Built || _database.Count == 0) return;
            _timer += deltaTime;
            if (_timer < _config.ProcessingInterval.Value) return;
            // The timer is reset to zero rather than reduced, so any time past the interval is
            // dropped.
            _timer = 0f;
            // This runs after the timer reset, so a busy server costs a full interval before the
            // next attempt.
            if (_safety.ServerBusy) return;

            // At least one record is scanned per step, even when the setting is zero or negative.
            int batch = Mathf.Max(1, _config.ScanLocationsPerStep.Value);
            for (int i = 0; i < batch; i++)
            {
                // The wrap happens before the read. A batch larger than Count scans some records
                // twice in the same step.
                if (_cursor >= _database.Count) _cursor = 0;
                LocationRecord record = _database.All[_cursor++];
                // A restoring record still uses up one slot of the batch.
                if (record.Activity == LocationActivity.Restoring) continue;
                Scan(record);
            }
        }

        // ------------------------------------------------------------------
        // Área do local
        // ------------------------------------------------------------------

        public LocationArea AreaOf(LocationRecord record, LocationAnalysis analysis)
        {
            // 20 m is the same exterior fallback the analyzer applies when a location gives no
            // radius.
            return new LocationArea
            {
                Center = record.Center,
                ExteriorRadius = analysis != null ? analysis.ExteriorRadius : 20f,
                HasInterior = analysis != null && analysis.HasInterior,
                Zone = record.Zone
            };
        }

        /// <summary>
        /// Coleta objetos da área: zona generation (âncora do bounds do Location) +
        /// interior dentro do bounds real do Location. O bounds do Location inteiro deve
        /// ser decidido por questão de segurança, não apenas o interior.
        /// </summary>
        public void CollectArea(LocationArea area, float extraRadius, List<ZDO> output)
        {
            GameApi.FindObjects(area.Center, area.QueryRadius + extraRadius, output);
            if (!area.HasInterior) return;

            // Adiciona interiores da zona que podem cair fora do raio circular em alta
            // precisão do jogador. Eventual duplicata é ignorada pelo filtro de uid.
            HashSet<ZDOID> present = new HashSet<ZDOID>();
            // The set is seeded from the radius query so zone objects already found are not added
            // a second time.
            foreach (ZDO zdo in output) present.Add(zdo.m_uid);
            GameApi.FindZoneObjects(area.Zone, _interior);
            foreach (ZDO zdo in _interior)
            {
                // Only zone objects at interior positions are merged. Exterior objects come only
                // from the radius query.
                if (!GameApi.IsInterior(zdo.GetPosition())) continue;
                if (present.Add(zdo.m_uid)) output.Add(zdo);
            }
        }

        // ------------------------------------------------------------------
        // Varredura de um local
        // ------------------------------------------------------------------

        public void Scan(LocationRecord record)
        {
            // These are set before any early return, so excluded and ungenerated records also
            // count as scanned.
            record.Scanned = true;
            record.LastScanTime = Time.time;
            LocationDatabase.RefreshPlaced(record);

            LocationAnalysis analysis = _analyzer.Analyze(record.Location);
            if (analysis != null)
            {
                record.Category = analysis.Category;
                record.HasInterior = analysis.HasInterior;
                record.ExteriorRadius = analysis.ExteriorRadius;
            }
            // "?" marks a biome that has not been resolved yet.
            if (record.Biome == "?") record.Biome = GameApi.GetBiomeName(record.Position);

            string reason;
            // Exclusion is checked before validity, so an excluded site reports Excluded even when
            // its prefab cannot be loaded.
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
            if (!record.Placed || !GameApi.IsZoneGenerated(record.Zone))
            {
                // Only this early return resets Condition. The other early returns keep the
                // previous value.
                record.Condition = LocationCondition.Unknown;
                SetAvailability(record, LocationAvailability.NotGenerated, "Zona ainda não gerada");
                return;
            }

            // Proxy fornece seed/rotação originais.
            GameApi.FindObjects(record.Position, Mathf.Max(8f, analysis.ExteriorRadius), _buffer);
            // The proxy search uses at least 8 m and runs before CollectArea adds the area
            // objects. The proxy problem is reported only after the condition is computed.
            string proxyProblem = FindProxy(record, _buffer);

            LocationArea area = AreaOf(record, analysis);
            CollectArea(area, 0f, _buffer);
            long fingerprint = 0;
            int count = 0;
            int structures = 0;
            int structuresWithHealth = 0;
            float healthSum = 0f;
            float maxApart = 0f;
            bool player = false;
            foreach (ZDO zdo in _buffer)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                Vector3 p = zdo.GetPosition();
                AreaRegion region = area.RegionOf(p);
                if (region == AreaRegion.External) continue;
                // Player objects only raise the flag. They never enter the fingerprint or the
                // counts.
                if (_safety.IsPlayerContent(zdo)) { player = true; continue; }
                int zid = zdo.GetPrefab();
                // Proxy, zone-control, terrain and player objects are bookkeeping, not part of the
                // site.
                if (zid == GameApi.PrefabLocationProxy || zid == GameApi.PrefabZoneCtrl
                    || zid == GameApi.PrefabTerrainCompiler || zid == GameApi.PrefabPlayer) continue;
                // Conta apenas o que está no interior ou pertence ao local.
                if (!(region == AreaRegion.Interior || analysis.OwnedPrefabs.Contains(zid))) continue;
                ObjectInfo info = _analyzer.GetObjectInfo(zid);
                // Creatures and item drops move or despawn, so they are kept out of the
                // fingerprint.
                if (info.IsCharacter || info.IsItemDrop) continue;
                maxApart = Mathf.Max(maxApart, area.HorizontalDistance(p));
                count++;
                // The fingerprint is a sum of per-object hashes, so buffer order does not matter.
                // Each duplicate ZDO adds its hash again.
                fingerprint += Mix(zid, p, StateHash(zdo, info));
                if (!analysis.StructurePrefabs.Contains(zid)) continue;
                structures++;
                if (info.MaxHealth > 0f)
                {
                    // A missing health key reads as full health. The clamp caps over-healed pieces
                    // at 1.
                    healthSum += Mathf.Clamp01(zdo.GetFloat(GameApi.KeyHealth, info.MaxHealth) / info.MaxHealth);
                    structuresWithHealth++;
                }
            }

            record.CurrentFingerprint = fingerprint;
            record.CurrentCount = count;
            record.PresentStructures = structures;
            record.ExpectedStructures = analysis.ExpectedStructures;
            // With no health-bearing structures the ratio is 1, so the site never counts as worn.
            record.HealthRatio = structuresWithHealth > 0 ? healthSum / structuresWithHealth : 1f;
            record.HasPlayerContent = player;
            // The footprint is never smaller than the exterior radius. It grows to the furthest
            // counted object, and banner protection checks this radius.
            record.FootprintRadius = Mathf.Max(maxApart, analysis.ExteriorRadius);

            // 0 means no baseline yet. The first non-empty scan becomes "intact" in whatever state
            // the site is then. A site that scans empty keeps no baseline.
            if (record.BaselineFingerprint == 0 && count > 0)
            {
                // Primeira leitura após a construção: torna-se a linha de base do "intacto".
                record.BaselineFingerprint = fingerprint;
                record.BaselineCount = count;
                Changed = true;
            }

            // With 10 expected this needs fewer than 8.0 present. When no structures are expected,
            // missing parts never apply.
            bool missingParts = record.ExpectedStructures > 0
                && structures < record.ExpectedStructures * DamagedStructureRatio;
            bool worn = record.HealthRatio < DamagedHealthRatio;
            // Damaged wins over Modified, and Modified needs an existing baseline.
            if (missingParts || worn) record.Condition = LocationCondition.Damaged;
            else if (record.BaselineFingerprint != 0 && fingerprint != record.BaselineFingerprint)
                record.Condition = LocationCondition.Modified;
            else record.Condition = LocationCondition.Intact;

            // Condition is already stored, so ineligible sites still show it. The first failing
            // rule below decides availability.
            if (!record.HasProxy)
            {
                SetAvailability(record, LocationAvailability.NoOriginalData, proxyProblem);
                return;
            }
            if (player && _config.ProtectPlayerBuildings.Value)
            {
                // Regra deliberada de segurança: um local que contenha estruturas ou
                // itens de jogadores é tratado inteiro como do jogador e nunca alterado.
                SetAvailability(record, LocationAvailability.PlayerContent,
                    "Contém objetos de jogadores (local protegido inteiro)");
                return;
            }
            // The banner check uses the footprint radius, which can be wider than the exterior
            // radius.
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

        // ------------------------------------------------------------------

        private static void SetAvailability(LocationRecord record, LocationAvailability availability, string reason)
        {
            record.Availability = availability;
            // A null reason is stored as empty, so Reason is never null.
            record.Reason = reason ?? string.Empty;
        }

        private static string FindProxy(LocationRecord record, List<ZDO> zdos)
        {
            record.HasProxy = false;
            // This is a squared distance, so only proxies within 6 m horizontally are accepted.
            // Best shrinks with each match, so the nearest proxy wins, and on ties the later one
            // wins.
            float best = 6f * 6f;
            int matching = 0;
            bool withoutSeed = false;
            foreach (ZDO zdo in zdos)
            {
                if (zdo == null || zdo.GetPrefab() != GameApi.PrefabLocationProxy) continue;
                // The proxy must carry this location's hash. Proxies of neighbouring sites are
                // ignored.
                if (zdo.GetInt(GameApi.KeyLocation, 0) != record.LocationHash) continue;
                int seed;
                // A matching proxy with no seed is skipped, but it decides which message is
                // returned.
                if (!zdo.GetInt(GameApi.KeySeed, out seed)) { withoutSeed = true; continue; }
                Vector3 p = zdo.GetPosition();
                float dx = p.x - record.Position.x, dz = p.z - record.Position.z;
                float d = dx * dx + dz * dz;
                if (d > best) continue;
                matching++;
                best = d;
                record.HasProxy = true;
                record.ProxyPosition = p;
                record.ProxyRotation = GenerationRotation(zdo.GetRotation());
                record.Seed = seed;
            }
            if (record.HasProxy) return null;
            return withoutSeed
                ? "LocationProxy sem seed gravada: sem dados originais"
                : "LocationProxy não encontrado: sem seed/rotação originais";
        }

        /// <summary>
        /// Reconstrói a rotação de geração: yaw da rotação armazenada (inclinação do
        /// terreno descartada); sem yaw recuperável, mantém a rotação armazenada.
        /// </summary>
        private static Quaternion GenerationRotation(Quaternion stored)
        {
            // The Euler angles are in degrees. Only yaw is kept when it can be recovered.
            Vector3 euler = stored.eulerAngles;
            float yaw;
            return RotationMath.TryRecoverGenerationYaw(euler.x, euler.y, euler.z, out yaw)
                ? Quaternion.Euler(0f, yaw, 0f)
                : stored;
        }

        private static int StateHash(ZDO zdo, ObjectInfo info)
        {
            switch (info.Class)
            {
                case ElementClass.Containers:
                    // Any change to a container's item string changes its hash.
                    return zdo.GetString(GameApi.KeyItems, string.Empty).GetStableHashCode();
                case ElementClass.Resources:
                    // Resources only contribute whether they have been picked.
                    return zdo.GetBool(GameApi.KeyPicked) ? 1 : 0;
                case ElementClass.Structures:
                    // Structures without WearNTear health contribute 0. Otherwise, for example,
                    // 87% health gives 9 and 84% gives 8.
                    if (info.MaxHealth <= 0f) return 0;
                    // Saúde discretizada em 10% para não gerar assinatura nova a cada golpe.
                    return Mathf.RoundToInt(Mathf.Clamp01(
                        zdo.GetFloat(GameApi.KeyHealth, info.MaxHealth) / info.MaxHealth) * 10f);
                default:
                    return 0;
            }
        }

        private static long Mix(int prefab, Vector3 p, int state)
        {
            // Quantiza posição em 0.5 m: micro-movimentos de física não mudam a assinatura.
            ulong h = 0xCBF29CE484222325UL;
            // These are the 64-bit FNV-1a offset basis and prime. The finisher below uses the
            // MurmurHash3 fmix64 multiplier.
            h = (h ^ (uint)prefab) * 0x100000001B3UL;
            // Positions are doubled and rounded. For example, x = 10.2 gives 20 and x = 10.3 gives
            // 21. Negative values are reinterpreted as uint.
            h = (h ^ (uint)Mathf.RoundToInt(p.x * 2f)) * 0x100000001B3UL;
            h = (h ^ (uint)Mathf.RoundToInt(p.y * 2f)) * 0x100000001B3UL;
            h = (h ^ (uint)Mathf.RoundToInt(p.z * 2f)) * 0x100000001B3UL;
            h = (h ^ (uint)state) * 0x100000001B3UL;
            // Avalanche final; as parcelas são somadas, então a ordem dos objetos não importa.
            ulong z = (h ^ (h >> 33)) * 0xFF51AFD7ED558CCDUL;
            // The full 64-bit range maps onto long, and negative results are normal.
            return unchecked((long)(z ^ (z >> 33)));
        }
    }
}
