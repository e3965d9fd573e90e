/*
 * Cached result of a location prefab analysis, read by the scanner to classify a location, size
 * its area and decide which nearby objects belong to it.
 */
using System.Collections.Generic;
using ValheimLocationRestorer.Logic;

namespace ValheimLocationRestorer.Locations
{
    // Resultado cacheado da análise estática dos prefabs de um local: classificação,
    // áreas e os sets de prefab que a varredura e a restauração consultam sem precisar
    // abrir cada prefab de novo. Valid + Error indicam quando a análise não foi possível.
    internal sealed class LocationAnalysis
    {
        public string PrefabName;
        public int LocationHash;
        /// <summary>
        /// Starts true; when it is false, Error holds the reason.
        /// </summary>
        public bool Valid = true;
        public string Error;

        public bool HasInterior;
        public bool HasDungeonGenerator;
        public bool ApplyRandomDamage;

        public float ExteriorRadius;
        public float InteriorRadius;

        public bool Excluded;
        public string ExclusionReason;

        public LocationCategory Category;

        // Estimativa de quantas estruturas o local deveria ter, para comparar com a
        // contagem das presentes na varredura.
        public int ExpectedStructures;

        /// <summary>
        /// On the surface, the scanner counts an object only when its prefab is in OwnedPrefabs;
        /// StructurePrefabs decides which counted objects feed the structure count and health.
        /// </summary>
        public readonly HashSet<int> OwnedPrefabs = new HashSet<int>();
        public readonly HashSet<int> CreaturePrefabs = new HashSet<int>();
        public readonly HashSet<int> StructurePrefabs = new HashSet<int>();
        public int NetworkedChildCount;
    }
}
