/*
 * The four restoration modes and the phases a job passes through. Phases are compared by their
 * order: Done and everything after it end a job.
 */
namespace ValheimLocationRestorer.Restoration
{
    internal enum RestorationMode
    {
        Complete,
        Structural,
        Dungeon,
        Custom
    }

    internal enum JobPhase
    {
        Validate,
        Load,
        Prepare,
        Remove,
        Spawn,
        PostFilter,
        Finalize,
        Done,
        Skipped,
        Deferred,
        Failed
    }
}
