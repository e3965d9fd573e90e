using System.Collections.Generic;
using UnityEngine;
using ValheimLocationRestorer.Locations;

namespace ValheimLocationRestorer.Restoration
{
    /// <summary>
    /// Uma restauração em curso.
    /// </summary>
    internal sealed class RestorationJob
    {
        /// <summary>
        /// The "N" format is 32 hex digits without hyphens, and the first 12 make a short id.
        /// </summary>
        public readonly string Id = System.Guid.NewGuid().ToString("N").Substring(0, 12);
        public LocationRecord Record;
        public RestorationPlan Plan;

        public JobPhase Phase;
        public LocationAnalysis Analysis;
        public LocationArea Area;

        public readonly Queue<ZDO> ToRemove = new Queue<ZDO>();
        public readonly Dictionary<int, List<Vector3>> Kept = new Dictionary<int, List<Vector3>>();
        public readonly Queue<ZDO> NewObjects = new Queue<ZDO>();
        public readonly List<ZDO> ExteriorCandidates = new List<ZDO>();
        public readonly Queue<ZDO> Replaced = new Queue<ZDO>();

        public int Removed;
        public int Spawned;
        public int Discarded;
        public int Duplicates;
        public int Collapsed;
        public int Attempts;
        public int SpawnWaits = 0;
        public bool LoadedZone = false;
        public string Message = string.Empty;

        public System.Action ReleasePrefab = null;

        /// <summary>
        /// Relies on JobPhase order: Done and every phase declared after it count as finished.
        /// </summary>
        public bool Finished => Phase >= JobPhase.Done;
    }
}
