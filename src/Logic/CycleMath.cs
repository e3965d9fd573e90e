/*
 * Computes restore-cycle days from world day numbers. A target day is counted inclusively from the
 * cycle start, and the warning window ends the day before that target. Out-of-range settings are
 * clamped rather than rejected.
 */
using System;

namespace ValheimLocationRestorer.Logic
{
    /// <summary>Calendário do ciclo de restauração baseado em dias do mundo.</summary>
    public static class CycleMath
    {
        public static int SafeInterval(int interval)
        {
            // Intervals of zero or less become 1, so a cycle always spans at least one day.
            return Math.Max(1, interval);
        }

        /// <summary>Dia de execução: inclui o próprio dia de início.</summary>
        public static int TargetDay(int cycleStartDay, int interval)
        {
            // Example: start day 10 with interval 3 gives day 12, covering days 10, 11 and 12;
            // interval 0 gives day 10 itself.
            return cycleStartDay + SafeInterval(interval) - 1;
        }

        public static int WarningDay(int targetDay, int warningDays)
        {
            // Negative warning counts clamp to 0, so the warning day then equals the target day.
            return targetDay - Math.Max(0, warningDays);
        }

        /// <summary>Após executar no dia D, o próximo ciclo começa em D+1.</summary>
        public static int NextCycleStartDay(int executionDay)
        {
            return executionDay + 1;
        }

        public static bool IsDue(int currentDay, int targetDay)
        {
            return currentDay >= targetDay;
        }

        public static bool ShouldWarn(int currentDay, int targetDay, int warningDays, bool alreadyWarned)
        {
            if (alreadyWarned || warningDays <= 0) return false;
            int start = WarningDay(targetDay, warningDays);
            // The window is half-open. With target 12 and 2 warning days, days 10 and 11 warn, and
            // day 12 does not because it is due.
            return currentDay >= start && currentDay < targetDay;
        }

        public static int DaysUntil(int currentDay, int targetDay)
        {
            return Math.Max(0, targetDay - currentDay);
        }

        public static bool CooldownElapsed(int lastRestoredDay, int currentDay, int cooldownDays)
        {
            // A negative last day means no earlier restore, so the cooldown never blocks it.
            if (lastRestoredDay < 0) return true;
            return currentDay - lastRestoredDay >= Math.Max(0, cooldownDays);
        }
    }
}
