/*
 * Holds the mutable state of one restoration run: its target, plan and current phase, the queues
 * of objects still to process, and counters and timings for reporting. The class has no logic
 * apart from deriving Finished from the phase order.
 */
namespace ValheimLocationRestorer.Restoration
{
    internal sealed class RestorationJob
    {
        /// <summary>
        /// First 12 hex digits of a new GUID, giving a short identifier.
        /// </summary>
        public readonly string Id = System.Guid.NewGuid().ToString("N").Substring(0, 12);
        public ValheimLocationRestorer.Locations.LocationRecord Record;
        public RestorationPlan Plan;
        public JobPhase Phase;
        public ValheimLocationRestorer.Locations.LocationAnalysis Analysis;
        public ValheimLocationRestorer.Locations.LocationArea Area;
        public readonly System.Collections.Generic.Queue<ZDO> ToRemove = new System.Collections.Generic.Queue<ZDO>();
        /// <summary>
        /// Maps an int key to the list of positions recorded for it.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<UnityEngine.Vector3>> Kept = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<UnityEngine.Vector3>>();
        public readonly System.Collections.Generic.Queue<ZDO> NewObjects = new System.Collections.Generic.Queue<ZDO>();
        public readonly System.Collections.Generic.List<ZDO> ExteriorCandidates = new System.Collections.Generic.List<ZDO>();
        public readonly System.Collections.Generic.Queue<ZDO> Replaced = new System.Collections.Generic.Queue<ZDO>();
        public int Removed;
        public int Spawned;
        public int Discarded;
        public int Duplicates;
        public int Collapsed;
        public int Attempts;
        public int SpawnWaits;
        public string Message = string.Empty;
        public bool LoadedZone;
        public ValheimLocationRestorer.Core.LocationPreload Preload;
        public double SpawnMs;
        public double SlowestStepMs;
        public JobPhase SlowestStep;
        /// <summary>
        /// Relies on enum ordering, so Done and every phase declared after it count as
        /// finished.
        /// </summary>
        public bool Finished { get { return Phase >= JobPhase.Done; } }
    }
}
