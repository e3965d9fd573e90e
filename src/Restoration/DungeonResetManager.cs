/*
 * Identifies locations that have an underground interior and checks whether any player is inside
 * one before a reset. Each query re-runs the analyzer on the record's location and uses the
 * analysis's HasInterior flag.
 */
namespace ValheimLocationRestorer.Restoration
{
    internal sealed class DungeonResetManager
    {
        private readonly ValheimLocationRestorer.Locations.PrefabAnalyzer _analyzer;
        private readonly ValheimLocationRestorer.Safety.SafetyManager _safety;
        public DungeonResetManager(ValheimLocationRestorer.Locations.PrefabAnalyzer analyzer, ValheimLocationRestorer.Safety.SafetyManager safety)
        {
            _analyzer = analyzer;
            _safety = safety;
        }
        public bool IsDungeon(ValheimLocationRestorer.Locations.LocationRecord record)
        {
            // A null record passes a null location to the analyzer rather than failing here.
            ValheimLocationRestorer.Locations.LocationAnalysis analysis = _analyzer.Analyze(record != null ? record.Location : null);
            return analysis != null && analysis.HasInterior;
        }
        /// <summary>
        /// Returns null when the reset may proceed, otherwise a message explaining why not.
        /// </summary>
        public string Check(ValheimLocationRestorer.Locations.LocationRecord record)
        {
            if (record == null)
            {
                return "Local não encontrado.";
            }
            if (!IsDungeon(record))
            {
                return "O local não possui interior de masmorra.";
            }
            return null;
        }
        public bool PlayersInside(ValheimLocationRestorer.Locations.LocationRecord record)
        {
            // Short-circuits, so the player scan runs only for locations with an interior.
            return IsDungeon(record) && _safety.AnyPlayerInsideInterior(record.Zone);
        }
        /// <summary>
        /// The record is not used. Every automatic plan uses the configured mode with
        /// ElementClass.All and both flags set to true.
        /// </summary>
        public RestorationPlan AutomaticPlanFor(ValheimLocationRestorer.Locations.LocationRecord record, RestorationMode configuredMode)
        {
            return RestorationPlan.Create(configuredMode, ValheimLocationRestorer.Logic.ElementClass.All, true, true);
        }
    }
}
