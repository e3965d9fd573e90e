/*
 * Decides what a restoration may touch and when it may run, based on the location's analysis, each
 * object's prefab information, the players' positions and a smoothed frame time. Exclusion and
 * per-object protection checks return a reason string so the caller can report why something was
 * skipped. Every player query passes the single shared _players buffer to
 * GameApi.GetPlayerPositions before reading it, so the class holds no player state between calls
 * and is not meant for concurrent use.
 */
namespace ValheimLocationRestorer.Safety
{
    internal sealed class SafetyManager
    {
        private readonly ValheimLocationRestorer.Configuration.ConfigurationManager _config;
        private readonly ValheimLocationRestorer.Locations.PrefabAnalyzer _analyzer;
        private readonly System.Collections.Generic.List<UnityEngine.Vector3> _players = new System.Collections.Generic.List<UnityEngine.Vector3>();
        /// <summary>
        /// Exponential moving average of the frame time in seconds, starting at 16 ms.
        /// </summary>
        private float _averageFrame = 0.016f;
        public SafetyManager(ValheimLocationRestorer.Configuration.ConfigurationManager config, ValheimLocationRestorer.Locations.PrefabAnalyzer analyzer)
        {
            _config = config;
            _analyzer = analyzer;
        }
        /// <summary>
        /// Each sample is capped at one second, so one long hitch cannot saturate the average, and
        /// it moves the average 5% toward the sample. For example, average 0.016 with a sample of
        /// 0.5 gives 0.016 + 0.05 × 0.484 ≈ 0.040.
        /// </summary>
        public void SampleFrame(float unscaledDeltaTime)
        {
            _averageFrame = UnityEngine.Mathf.Lerp(_averageFrame, UnityEngine.Mathf.Min(unscaledDeltaTime, 1f), 0.05f);
        }
        /// <summary>
        /// True when the smoothed frame time is above 100 ms. A single capped 1 s spike from 0.016
        /// only reaches about 0.066, so busy requires sustained load.
        /// </summary>
        public bool ServerBusy { get { return _averageFrame > 0.1f; } }
        public float AverageFrameMs { get { return _averageFrame * 1000f; } }
        /// <summary>
        /// A missing analysis counts as excluded, with its own reason, so an unanalysed location is
        /// never restored.
        /// </summary>
        public bool IsLocationExcluded(ValheimLocationRestorer.Locations.LocationAnalysis analysis, out string reason)
        {
            if (analysis == null)
            {
                reason = "Análise indisponível";
                return true;
            }
            reason = analysis.ExclusionReason;
            return analysis.Excluded;
        }
        /// <summary>
        /// The checks run in a fixed order and the first match supplies the reason. The
        /// unknown-prefab check comes last, so the more specific reasons win. reason is null only
        /// when the method returns false.
        /// </summary>
        public bool IsProtectedObject(ZDO zdo, out string reason)
        {
            int prefab = zdo.GetPrefab();
            ValheimLocationRestorer.Locations.ObjectInfo info = _analyzer.GetObjectInfo(prefab);
            if (prefab == ValheimLocationRestorer.Core.GameApi.PrefabPlayer)
            {
                reason = "Jogador";
                return true;
            }
            if (prefab == ValheimLocationRestorer.Core.GameApi.PrefabTombstone || info.IsTombstone)
            {
                reason = "Lápide de jogador";
                return true;
            }
            if (prefab == ValheimLocationRestorer.Core.GameApi.PrefabLocationProxy || prefab == ValheimLocationRestorer.Core.GameApi.PrefabZoneCtrl || prefab == ValheimLocationRestorer.Core.GameApi.PrefabTerrainCompiler)
            {
                reason = "Objeto de sistema";
                return true;
            }
            if (ValheimLocationRestorer.Core.GameApi.IsPlayerCreated(zdo))
            {
                reason = "Construído/colocado por jogador";
                return true;
            }
            if (ValheimLocationRestorer.Core.GameApi.IsTamed(zdo))
            {
                reason = "Animal domesticado";
                return true;
            }
            if (info.IsItemDrop)
            {
                reason = "Item solto";
                return true;
            }
            if (info.IsGuarded)
            {
                reason = "Objeto de progressão de boss";
                return true;
            }
            if (!info.Known)
            {
                reason = "Prefab desconhecido (mod removido?)";
                return true;
            }
            reason = null;
            return false;
        }
        /// <summary>
        /// Covers only graves, player-built or placed objects and tamed animals. System objects,
        /// loose items, guarded items and unknown prefabs are not counted here, unlike in
        /// IsProtectedObject.
        /// </summary>
        public bool IsPlayerContent(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();
            return prefab == ValheimLocationRestorer.Core.GameApi.PrefabTombstone || _analyzer.GetObjectInfo(prefab).IsTombstone || ValheimLocationRestorer.Core.GameApi.IsPlayerCreated(zdo) || ValheimLocationRestorer.Core.GameApi.IsTamed(zdo);
        }
        /// <summary>
        /// Players inside interiors are ignored. Distance is horizontal (x and z only) and compared
        /// squared to avoid a square root: with radius 10, dx 6 and dz 8 give 100 ≤ 100, which
        /// counts.
        /// </summary>
        public bool AnyPlayerOnSurfaceNear(UnityEngine.Vector3 center, float radius)
        {
            ValheimLocationRestorer.Core.GameApi.GetPlayerPositions(_players);
            float radiusSquared = radius * radius;
            foreach (UnityEngine.Vector3 position in _players)
            {
                if (!ValheimLocationRestorer.Core.GameApi.IsInterior(position))
                {
                    float dx = position.x - center.x;
                    float dz = position.z - center.z;
                    if (dx * dx + dz * dz <= radiusSquared)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Only interior players count, and a match is any zone within one step on both axes, a 3×3
        /// block around the given zone.
        /// </summary>
        public bool AnyPlayerInsideInterior(Vector2s zone)
        {
            ValheimLocationRestorer.Core.GameApi.GetPlayerPositions(_players);
            foreach (UnityEngine.Vector3 position in _players)
            {
                if (ValheimLocationRestorer.Core.GameApi.IsInterior(position))
                {
                    Vector2s playerZone = ValheimLocationRestorer.Core.GameApi.GetZone(position);
                    if (UnityEngine.Mathf.Abs(playerZone.x - zone.x) <= 1 && UnityEngine.Mathf.Abs(playerZone.y - zone.y) <= 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Unlike the checks above, this counts players both on the surface and inside interiors.
        /// </summary>
        public bool AnyPlayerWithinZones(Vector2s zone, int zones)
        {
            ValheimLocationRestorer.Core.GameApi.GetPlayerPositions(_players);
            foreach (UnityEngine.Vector3 position in _players)
            {
                Vector2s playerZone = ValheimLocationRestorer.Core.GameApi.GetZone(position);
                if (ValheimLocationRestorer.Logic.PacingRules.WithinZones(playerZone.x, playerZone.y, zone.x, zone.y, zones))
                {
                    return true;
                }
            }
            return false;
        }
        public int ConnectedPlayerCount()
        {
            ValheimLocationRestorer.Core.GameApi.GetPlayerPositions(_players);
            return _players.Count;
        }
    }
}
