/*
 * Plain serializable records for the saved world state: cycle progress, per-location results,
 * banners and a job journal. Public fields with defaults let a field-based serializer write and
 * read them, and -1 marks a day or cycle that has not been set.
 */
using System;
using System.Collections.Generic;

namespace ValheimLocationRestorer.Persistence
{
    [Serializable]
    public class WorldStateDto
    {
        public int version = 1;
        public string worldName;
        public long worldUid;
        public long savedUtcTicks;
        public bool discoverySeeded;
        public CycleStateDto cycle = new CycleStateDto();
        public List<LocationStateDto> locations = new List<LocationStateDto>();
        public List<BannerDto> banners = new List<BannerDto>();
    }

    [Serializable]
    public class CycleStateDto
    {
        public bool initialized;
        public int cycleId = 1;
        public int cycleStartDay = -1;
        public int lastSeenDay = -1;
        public int warningSentCycle = -1;
        public int executingCycle = -1;
        public int executionDay = -1;
        public int lastCompletedCycle = -1;
        public int pendingDueSinceDay = -1;
    }

    [Serializable]
    public class LocationStateDto
    {
        public string id;
        public long baselineFingerprint;
        public int fingerprintVersion;
        public bool discovered;
        public int baselineCount;
        public string lastResult;
        public int lastRestoredDay = -1;
        public int lastRestoredCycle = -1;
    }

    /// <summary>
    /// Holds the same fields as BannerEntry except SeenThisScan; BannerProtectionManager.Load and
    /// Export copy values between the two.
    /// </summary>
    [Serializable]
    public class BannerDto
    {
        public string prefab;
        public float x;
        public float y;
        public float z;
        public long creator;
        public int firstSeenDay;
        public int missingScans;
    }

    [Serializable]
    public class JournalDto
    {
        public string jobId;
        public string locationId;
        /// <summary>
        /// Mode and classes are stored as integers and phase as text, so this record holds no enum
        /// types.
        /// </summary>
        public int mode;
        public int classes;
        public bool exterior;
        public bool interior;
        public bool automatic;
        public bool force;
        public int cycleId;
        public string requestedBy;
        public string phase;
        public int attempts;
        public long startedUtcTicks;
    }
}
