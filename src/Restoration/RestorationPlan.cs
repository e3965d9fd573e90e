/*
 * Describes what one restoration should touch: the mode, the element classes, the exterior and
 * interior scope, and flags the scheduler reads to tell automatic, forced and recovery work apart.
 * Create derives the defaults from the mode, and CycleSummary holds the per-cycle counts the
 * scheduler fills in.
 */
using ValheimLocationRestorer.Logic;

namespace ValheimLocationRestorer.Restoration
{
    /// <summary>Plano: nasce do modo e pode ser ajustado antes de executar.</summary>
    internal sealed class RestorationPlan
    {
        public RestorationMode Mode;
        public ElementClass Classes = ElementClass.All;
        public bool Exterior = true;
        public bool Interior = true;
        public bool Automatic;
        public bool Force;
        public bool Recovery;
        /// <summary>
        /// -1 marks a plan that belongs to no cycle; the scheduler compares this value with the id
        /// of the open cycle.
        /// </summary>
        public int CycleId = -1;
        public string RequestedBy = "-";
        public long RequesterPeer;

        /// <summary>
        /// Starts with both Exterior and Interior true, and only Dungeon and Custom change the
        /// scope. Custom is the only mode that uses the extra arguments, and a mode not listed
        /// keeps all classes and both scopes.
        /// </summary>
        public static RestorationPlan Create(RestorationMode mode, ElementClass customClasses = ElementClass.All,
            bool customExterior = true, bool customInterior = true)
        {
            RestorationPlan plan = new RestorationPlan { Mode = mode };
            switch (mode)
            {
                case RestorationMode.Complete:
                    plan.Classes = ElementClass.All;
                    break;
                case RestorationMode.Structural:
                    plan.Classes = ElementClass.Structures | ElementClass.Doors;
                    break;
                case RestorationMode.Dungeon:
                    plan.Classes = ElementClass.All;
                    plan.Exterior = false;
                    plan.Interior = true;
                    break;
                case RestorationMode.Custom:
                    plan.Classes = customClasses;
                    plan.Exterior = customExterior;
                    plan.Interior = customInterior;
                    break;
            }
            return plan;
        }

        public static string ModeName(RestorationMode mode)
        {
            switch (mode)
            {
                case RestorationMode.Complete: return "A-Completa";
                case RestorationMode.Structural: return "B-Estrutural";
                case RestorationMode.Dungeon: return "C-Masmorra";
                case RestorationMode.Custom: return "D-Personalizada";
                default: return mode.ToString();
            }
        }

        public string Describe()
        {
            // Example: Exterior true and Interior false gives "exterior"; both true give
            // "exterior+interior"; both false leave the scope empty.
            string scope = (Exterior ? "exterior" : "") + (Exterior && Interior ? "+" : "") + (Interior ? "interior" : "");
            return ModeName(Mode) + " [" + Classes.ToString() + "] " + scope
                + (Automatic ? " (automática)" : "") + (Recovery ? " (recuperação)" : "");
        }
    }

    internal sealed class CycleSummary
    {
        public int CycleId;
        /// <summary>
        /// Fixed at cycle start. Deferred can rise and fall again as retried locations reach a
        /// final outcome.
        /// </summary>
        public int Total;
        public int Restored;
        public int Skipped;
        public int Deferred;
        public int Failed;
        public override string ToString()
        {
            return string.Format("ciclo {0}: {1} restaurado(s), {2} ignorado(s), {3} adiado(s), {4} falha(s) de {5}",
                CycleId, Restored, Skipped, Deferred, Failed, Total);
        }
    }
}
