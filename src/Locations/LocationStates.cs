/*
 * The states a scan gives a location: where an object lies relative to it, how it looks, whether
 * it may be restored, and what the scheduler is doing with it. The Texts table names the condition
 * and availability values in its cond.* and avail.* keys.
 */
namespace ValheimLocationRestorer.Locations
{
    internal enum AreaRegion
    {
        Outside,
        Exterior,
        Interior
    }

    internal enum LocationCondition
    {
        Unknown,
        Intact,
        Modified,
        Damaged
    }

    internal enum LocationAvailability
    {
        Unknown,
        NotGenerated,
        NoOriginalData,
        Excluded,
        Protected,
        PlayerContent,
        CategoryDisabled,
        Eligible
    }

    internal enum LocationActivity
    {
        Unknown,
        Idle,
        Queued,
        Restoring,
        Deferred
    }
}
