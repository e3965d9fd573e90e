using System.Collections.Generic;
using UnityEngine;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Locations;

namespace ValheimLocationRestorer.Safety
{
    /// <summary>
    /// Porteiro de segurança. Decide se uma restauração é permitida AGORA, se um local pode ser
    /// removido, e se algum objeto deve ser poupado.
    /// </summary>
    internal sealed class SafetyManager
    {
        private readonly ConfigurationManager _config;
        private readonly PrefabAnalyzer _analyzer;
        private readonly List<Vector3> _players = new List<Vector3>();

        private float _averageFrame = 0.016f;

        public SafetyManager(ConfigurationManager config, PrefabAnalyzer analyzer)
        {
            _config = config;
            _analyzer = analyzer;
        }

        /// <summary>Atualiza a amostra de desempenho.</summary>
        public void SampleFrame(float unscaledDeltaTime)
        {
            // Exponential moving average: each frame moves it 5% toward the new sample, clamped to
            // 1 s so one long stall cannot dominate. From 0.016 s, a 0.5 s frame gives 0.016 +
            // 0.05 × 0.484 ≈ 0.040 s.
            _averageFrame = Mathf.Lerp(_averageFrame, Mathf.Min(unscaledDeltaTime, 1f), 0.05f);
        }

        /// <summary>
        /// Busy once the smoothed frame time exceeds 100 ms, that is, under 10 frames per second.
        /// </summary>
        public bool ServerBusy => _averageFrame > 0.100f;

        public float AverageFrameMs => _averageFrame * 1000f;

        public bool IsLocationExcluded(LocationAnalysis analysis, out string reason)
        {
            // Without an analysis the location is treated as excluded, so it is never removed.
            if (analysis == null) { reason = "Análise indisponível"; return true; }
            reason = analysis.ExclusionReason;
            return analysis.Excluded;
        }

        /// <summary>
        /// Um objeto que NUNCA pode ser apagado, mesmo que pertença à estrutura de um local:
        /// o que os jogadores construíram, lápides, itens caídos, animais domesticados,
        /// o jogador em si, objetos de sistema, progressos de boss e prefabs desconhecidos.
        /// </summary>
        public bool IsProtectedObject(ZDO zdo, out string reason)
        {
            int prefab = zdo.GetPrefab();
            ObjectInfo info = _analyzer.GetObjectInfo(prefab);

            // Checks run in order and the first match sets the reason. Unknown prefabs come last,
            // so known unprotected objects fall through to false.
            if (prefab == GameApi.PrefabPlayer) { reason = "Jogador"; return true; }
            if (prefab == GameApi.PrefabTombstone || info.IsTombstone) { reason = "Lápide de jogador"; return true; }
            if (prefab == GameApi.PrefabLocationProxy || prefab == GameApi.PrefabZoneCtrl || prefab == GameApi.PrefabTerrainCompiler)
            {
                reason = "Objeto de sistema"; return true;
            }
            if (GameApi.IsPlayerCreated(zdo)) { reason = "Construído/colocado por jogador"; return true; }
            if (GameApi.IsTamed(zdo)) { reason = "Animal domesticado"; return true; }
            if (info.IsItemDrop) { reason = "Item solto"; return true; }
            if (info.IsGuarded) { reason = "Objeto de progressão de boss"; return true; }

            // An unknown prefab is kept rather than deleted.
            if (!info.Known)
            {
                reason = "Prefab desconhecido (mod removido?)";
                return true;
            }

            reason = null;
            return false;
        }

        /// <summary>Lápides, objetos criados por jogador e animais domesticados contam como conteúdo de jogador.</summary>
        public bool IsPlayerContent(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();
            return prefab == GameApi.PrefabTombstone
                || _analyzer.GetObjectInfo(prefab).IsTombstone
                || GameApi.IsPlayerCreated(zdo)
                || GameApi.IsTamed(zdo);
        }

        /// <summary>Há jogador fora de interiores dentro do raio (medido no plano horizontal)?</summary>
        public bool AnyPlayerOnSurfaceNear(Vector3 center, float radius)
        {
            GameApi.GetPlayerPositions(_players);
            // Squared distance avoids a square root. Height is ignored, so a player above or below
            // the centre still counts.
            float r2 = radius * radius;
            foreach (Vector3 pos in _players)
            {
                // Players in interiors are left to AnyPlayerInsideInterior.
                if (GameApi.IsInterior(pos)) continue;
                float dx = pos.x - center.x, dz = pos.z - center.z;
                if (dx * dx + dz * dz <= r2) return true;
            }

            return false;
        }

        public bool AnyPlayerInsideInterior(Vector2s zone)
        {
            GameApi.GetPlayerPositions(_players);
            foreach (Vector3 pos in _players)
            {
                if (!GameApi.IsInterior(pos)) continue;
                Vector2s z = GameApi.GetZone(pos);
                // Matches the 3×3 block of zones around the given one. For zone (5,5), interior
                // players in zones 4 to 6 on both axes count.
                if (Mathf.Abs(z.x - zone.x) <= 1 && Mathf.Abs(z.y - zone.y) <= 1) return true;
            }

            return false;
        }

        public int ConnectedPlayerCount()
        {
            GameApi.GetPlayerPositions(_players);
            return _players.Count;
        }
    }
}
