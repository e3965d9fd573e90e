namespace ValheimLocationRestorer.History
{
    /// <summary>Outcome written in each history entry, as text.</summary>
    internal enum HistoryResult
    {
        Success,
        Failed,
        Skipped,
        Deferred,
        Info
    }
}
