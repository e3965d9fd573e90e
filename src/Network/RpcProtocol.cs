using System.Collections.Generic;

namespace ValheimLocationRestorer.Network
{
    /// <summary>Sent first in every request; each handler reads the fields its Request wrote.</summary>
    internal enum RequestType
    {
        Status,
        List,
        History,
        Banners,
        Rescan,
        Restore
    }

    /// <summary>Sent first in every response.</summary>
    internal enum ResponseType
    {
        Text,
        LocationPage,
        HistoryPage
    }

    /// <summary>
    /// One page of the location list as the client receives it. Page is 0-based and clamped by the
    /// server. Total is the match count before paging.
    /// </summary>
    internal sealed class LocationPage
    {
        public int Page;
        public int TotalPages;
        public int Total;
        public readonly List<LocationRow> Rows = new List<LocationRow>();
    }

    /// <summary>
    /// One page of formatted history lines. Page is 0-based.
    /// </summary>
    internal sealed class HistoryPage
    {
        public int Page;
        public int TotalPages;
        public readonly List<string> Lines = new List<string>();
    }
}
