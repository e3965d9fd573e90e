using UnityEngine;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Locations;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Safety;

namespace ValheimLocationRestorer.Restoration
{
    /// <summary>
    /// Regras próprias de masmorra (locais com interior).
    /// </summary>
    internal sealed class DungeonResetManager
    {
        private readonly PrefabAnalyzer _analyzer;
        private readonly SafetyManager _safety;

        public DungeonResetManager(PrefabAnalyzer analyzer, SafetyManager safety)
        {
            _analyzer = analyzer;
            _safety = safety;
        }

        /// <summary>É uma masmorra? Critério: local com interior.</summary>
        public bool IsDungeon(LocationRecord record)
        {
            // A null record passes a null location. Only a non-null analysis with an interior
            // counts as a dungeon.
            LocationAnalysis analysis = _analyzer.Analyze(record?.Location);
            return analysis != null && analysis.HasInterior;
        }

        /// <summary>
        /// Returns null when the record can be reset as a dungeon, otherwise the reason it cannot.
        /// </summary>
        public string Check(LocationRecord record)
        {
            if (record == null) return "Local não encontrado.";
            return !IsDungeon(record)
                ? "O local não possui interior de masmorra."
                : null;
        }

        public bool PlayersInside(LocationRecord record)
        {
            // Non-dungeons return false without reading player positions.
            return IsDungeon(record) && _safety.AnyPlayerInsideInterior(record.Zone);
        }

        /// <summary>
        /// Plano de restauração automática: todas as classes de elementos, incluindo o exterior
        /// e os itens protegidos.
        /// </summary>
        public RestorationPlan AutomaticPlanFor(LocationRecord record, RestorationMode configuredMode)
        {
            // The plan depends only on the configured mode, with every element class, exterior and
            // guarded objects included.
            return RestorationPlan.Create(configuredMode, ElementClass.All,
                includeExterior: true, includeGuarded: true);
        }
    }
}
