/*
 * Holds everything known about one catalog location: its identity, the proxy data found by the
 * scanner, the last scan's condition and fingerprint, and its discovery and restore history.
 * LocationDatabase creates and persists records, while the scanner and the discovery tracker fill
 * and read their fields in place.
 */
using UnityEngine;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;

namespace ValheimLocationRestorer.Locations
{
    // Registro interno de um local do mundo: identidade (PrefabName + Zone), dados
    // originais do LocationProxy, posição do LocationInstance, análise do prefab,
    // estado, impressão digital e histórico de restauração.
    internal sealed class LocationRecord
    {
        // Identidade do local.
        public string Id;
        public string PrefabName;
        /// <summary>
        /// Compared with the location key stored on LocationProxy objects when the scanner looks
        /// for this location's proxy.
        /// </summary>
        public int LocationHash;
        public Vector2s Zone;
        public Vector3 Position;        // LocationInstance.m_position
        public ZoneSystem.ZoneLocation Location;
        public bool Placed;             // LocationInstance.m_placed: o jogo ja gerou o local nesse mundo

        // Dados originais do LocationProxy.
        public bool HasProxy;
        public Vector3 ProxyPosition;
        public Quaternion ProxyRotation = Quaternion.identity;
        public int Seed;                // seed original do proxy

        // Aparencia do mapa.
        public string Biome = "?";

        // Classificacao.
        public LocationCategory Category;

        // Condicao, disponibilidade e atividade.
        public LocationCondition Condition;
        public LocationAvailability Availability;
        public LocationActivity Activity;
        public string Reason = string.Empty;       // diagnostico
        /// <summary>
        /// Stays -1 until the first scan writes Time.time.
        /// </summary>
        public float LastScanTime = -1f;
        public bool Scanned;            // ja foi analisado ao menos uma vez

        // Área estimada.
        public float ExteriorRadius = 20f;
        public float FootprintRadius;   // maior distancia horizontal de um objeto do local ao centro na ultima varredura
        public bool HasInterior;
        public bool HasPlayerContent;

        public bool Discovered;         // o jogador já chegou perto o suficiente pelo menos uma vez
        /// <summary>
        /// Saved baselines recorded under a different value are discarded when the catalog loads.
        /// </summary>
        public const int FingerprintVersion = 1;
        /// <summary>
        /// Zero means there is no baseline yet; the first scan that finds objects sets it.
        /// </summary>
        public long BaselineFingerprint;
        public int BaselineCount;
        // Ultima varredura.
        public long CurrentFingerprint;
        public int CurrentCount;
        // Presença de estruturas e saúde.
        public int ExpectedStructures;  // da análise do prefab
        public int PresentStructures;   // encontradas na última varredura
        public float HealthRatio = 1f;  // média da saúde das presentes

        // Restauração.
        public int LastRestoredDay = -1;
        public int LastRestoredCycle = -1;
        public string LastResult = string.Empty;

        /// <summary>
        /// For example, prefab "Ruin" in zone (3,-5) yields "Ruin@3,-5".
        /// </summary>
        public static string MakeId(string prefabName, Vector2s zone)
        {
            return prefabName + "@" + zone.x + "," + zone.y;
        }

        // Centro: a posição do LocationProxy original quando encontrado, senão a da instância.
        public Vector3 Center { get { return HasProxy ? ProxyPosition : Position; } }
    }
}
