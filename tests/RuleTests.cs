/*
 * Unit tests for the standalone rules the jobs use: category and exclusion matching, cycle,
 * rotation, geometry, pacing and priority math, JSON round-trips, atomic state storage and history
 * retention. Each test calls static helpers or small objects directly, with no `Game`, and checks
 * exact values at and around the edges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.History;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Persistence;
using Xunit;

namespace Tests
{
    /// <summary>The pure rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// A DTO with a public array field, used to check that `MiniJson` round-trips arrays of
        /// ints.
        /// </summary>
        public class DaysDto { public int[] days; }

        [Fact]
        public void CategoryRulesTakeTheFirstMatchAndUserRulesWin()
        {
            CategoryRules rules = new CategoryRules();
            // The built-in rules map names to categories. A true third flag makes `StoneHouse1` a
            // dungeon, and a true fourth flag makes a plain name a damaged location. A name that
            // matches nothing is `Unclassified`.
            Assert.Equal(LocationCategory.Ruins, rules.Classify("StoneHouse1", false, false, false));
            Assert.Equal(LocationCategory.Fortifications, rules.Classify("GuardTower2", false, false, false));
            Assert.Equal(LocationCategory.DamagedLocations, rules.Classify("DestroyedTower", false, false, false));
            Assert.Equal(LocationCategory.Dungeons, rules.Classify("StoneHouse1", false, true, false));
            Assert.Equal(LocationCategory.DamagedLocations, rules.Classify("Meadow", false, false, true));
            Assert.Equal(LocationCategory.Unclassified, rules.Classify("Meadow", false, false, false));
            // The user rule wins even with the second flag set, and `stone?ouse*` matches
            // `StoneHouse1` despite the case difference in the first letter.
            rules.SetUserRules(new[] { new CategoryRules.Rule("stone?ouse*", LocationCategory.Monuments) });
            Assert.Equal(LocationCategory.Monuments, rules.Classify("StoneHouse1", true, false, false));
            Assert.True(Wildcard.Match("StoneTower1", "*Tower*"));
            // `*` matches the empty string, an empty pattern does not match `a`, and `*Tower?`
            // needs one more character after `Tower`.
            Assert.True(Wildcard.Match("", "*"));
            Assert.False(Wildcard.Match("a", ""));
            Assert.False(Wildcard.Match("Tower", "*Tower?"));
        }

        [Fact]
        public void UserRuleParsingReportsEachBadLine()
        {
            List<string> errors = new List<string>();
            // Comment and blank lines are skipped, and the category name is matched without regard
            // to case (`ruins`). Every other bad line is reported with its 1-based number, so only
            // `A*` becomes a rule.
            List<CategoryRules.Rule> rules = CategoryRules.Parse(new[] { "# nota", "", "A*=ruins", "=Ruins", "B*=", "C*=Castles", "D*=99", "E*" }, errors);
            Assert.Equal(LocationCategory.Ruins, Assert.Single(rules).Category);
            Assert.Equal(new[] { "linha 4: '=Ruins'", "linha 5: 'B*='", "linha 6: categoria desconhecida 'Castles'",
                "linha 7: categoria desconhecida '99'", "linha 8: 'E*'" }, errors);
        }

        [Fact]
        public void ExclusionNamesPutBossesFirst()
        {
            // `BossTrader` gets the boss reason from `*Boss*`, and each reason names its pattern
            // in parentheses. A null name or a plain dungeon name is not excluded.
            Assert.True(ExclusionRules.IsExcludedName("BossTrader", out string reason));
            Assert.Equal("Local de boss/progressão (*Boss*)", reason);
            Assert.True(ExclusionRules.IsExcludedName("Vendor_BlackForest", out reason));
            Assert.Equal("Mercador/missão (Vendor_*)", reason);
            Assert.False(ExclusionRules.IsExcludedName(null, out _));
            Assert.False(ExclusionRules.IsExcludedName("Crypt2", out _));
        }

        [Fact]
        public void CycleMathCountsTheStartDayAndWarnsBeforeTheTarget()
        {
            // `TargetDay` counts the start day as day one: starting on day 10 with a 3-day
            // interval targets day 12, and a zero interval targets day 10 itself. A warning fires
            // 2 days before the target only if none was sent and the window is not 0.
            // `CooldownElapsed` treats -1 as never restored, and needs 15 - 5 = 10 full days
            // against a 10-day minimum.
            Assert.Equal(12, CycleMath.TargetDay(10, 3));
            Assert.Equal(10, CycleMath.TargetDay(10, 0));
            Assert.True(CycleMath.ShouldWarn(10, 12, 2, false));
            Assert.False(CycleMath.ShouldWarn(12, 12, 2, false));
            Assert.False(CycleMath.ShouldWarn(11, 12, 2, true));
            Assert.False(CycleMath.ShouldWarn(11, 12, 0, false));
            Assert.True(CycleMath.IsDue(13, 12));
            Assert.True(CycleMath.CooldownElapsed(-1, 0, 10));
            Assert.False(CycleMath.CooldownElapsed(5, 14, 10));
            Assert.True(CycleMath.CooldownElapsed(5, 15, 10));
        }

        [Fact]
        public void RotationMathRecoversOnlyFlatYawsOnTheGrid()
        {
            // A yaw of 45.3 recovers to 45, and 337.6 recovers to 337.5, both multiples of 22.5. A
            // nonzero third angle fails, and 40 fails while leaving 40 in `yaw`. `DeltaAngle`
            // measures 20 across the 0/360 wrap, and `Normalize` maps -22.5 to 337.5.
            Assert.True(RotationMath.TryRecoverGenerationYaw(0f, 45.3f, 0f, out float yaw));
            Assert.Equal(45f, yaw);
            Assert.True(RotationMath.TryRecoverGenerationYaw(359.8f, 337.6f, 0f, out yaw));
            Assert.Equal(337.5f, yaw);
            Assert.False(RotationMath.TryRecoverGenerationYaw(0f, 45f, 1f, out yaw));
            Assert.False(RotationMath.TryRecoverGenerationYaw(0f, 40f, 0f, out yaw));
            Assert.Equal(40f, yaw);
            Assert.Equal(20f, RotationMath.DeltaAngle(350f, 10f));
            Assert.Equal(337.5f, RotationMath.Normalize(-22.5f));
            Assert.Equal(33.5f, RotationMath.SaveRoundTrip(33.7f));
        }

        [Fact]
        public void ProtectionGeometryIncludesEdgesAndPartialOverlap()
        {
            // The point (3, 4) lies exactly 5 from the origin and counts as inside, so edges are
            // included. The same pair of circles counts as protected only when the final flag is
            // true.
            Assert.True(ProtectionGeometry.PointInCircle(3f, 4f, 0f, 0f, 5f));
            Assert.False(ProtectionGeometry.IsLocationProtected(0f, 0f, 20f, 60f, 0f, 50f, false));
            Assert.True(ProtectionGeometry.IsLocationProtected(0f, 0f, 20f, 60f, 0f, 50f, true));
            Assert.False(ProtectionGeometry.CirclesIntersect(0f, 0f, -5f, 11f, 0f, 10f));
            // Only the pair (3, 4) contributes, so the unpaired x of 100 leaves the radius at 5.
            // With null arrays the result falls back to the minimum of 2.
            Assert.Equal(5f, ProtectionGeometry.FootprintRadius(0f, 0f, new[] { 3f, 100f }, new[] { 4f }, 2f));
            Assert.Equal(2f, ProtectionGeometry.FootprintRadius(0f, 0f, null, null, 2f));
        }

        [Fact]
        public void MiniJsonRoundTripsStateAndRejectsMalformedText()
        {
            // The world name holds a quote and a newline, and the uid is `long.MaxValue`, to check
            // escaping and full 64-bit integers.
            WorldStateDto state = new WorldStateDto { worldName = "Mundo \"1\"\n", worldUid = long.MaxValue, discoverySeeded = true };
            state.locations.Add(new LocationStateDto { id = "Ruin@1,-2", baselineFingerprint = -42L, lastResult = "OK dia 3" });
            state.banners.Add(new BannerDto { prefab = "piece_banner01", x = 1.5f, z = -3.25f });
            WorldStateDto back = MiniJson.Deserialize<WorldStateDto>(MiniJson.Serialize(state));
            Assert.Equal(state.worldName, back.worldName);
            Assert.Equal(long.MaxValue, back.worldUid);
            Assert.True(back.discoverySeeded);
            Assert.Equal(-42L, back.locations[0].baselineFingerprint);
            // Fields that were never set, such as `lastRestoredDay` and `cycle.cycleId`, come back
            // as -1 and 1 after the round trip.
            Assert.Equal(-1, back.locations[0].lastRestoredDay);
            Assert.Equal(-3.25f, back.banners[0].z);
            Assert.Equal(1, back.cycle.cycleId);
            Assert.Equal(new[] { 3, 17 }, MiniJson.Deserialize<DaysDto>(MiniJson.Serialize(new DaysDto { days = new[] { 3, 17 } })).days);
            // Text after the closing brace and an unterminated string both throw
            // `FormatException`. A top-level array gives null instead.
            Assert.Throws<FormatException>(() => MiniJson.Deserialize<WorldStateDto>("{\"worldName\": \"x\"} extra"));
            Assert.Throws<FormatException>(() => MiniJson.Deserialize<WorldStateDto>("{\"worldName\": \"x"));
            Assert.Null(MiniJson.Deserialize<WorldStateDto>("[1, 2]"));
        }

        [Fact]
        public void ElementClassNamesParseAliasesAndReportUnknownNames()
        {
            // Names may be split by `|`, `+` or commas, and are matched without case. The
            // localized alias `baús` maps to Containers and `estruturas` to Structures. Empty
            // items are skipped, unknown names are joined into the error text, and blank input
            // gives `None` with no error.
            Assert.Equal(ElementClass.Structures | ElementClass.Doors | ElementClass.Containers, ElementClassNames.Parse("Structures|doors+baús", out string error));
            Assert.Null(error);
            Assert.Equal(ElementClass.Structures, ElementClassNames.Parse("estruturas, janelas,, x", out error));
            Assert.Equal("janelas, x", error);
            Assert.Equal(ElementClass.None, ElementClassNames.Parse(" ", out error));
            Assert.Null(error);
        }

        [Fact]
        public void PacingQueueDiscoveryAndConditionRules()
        {
            // Budget is refused both when the first count reaches the second and when the third
            // value equals the fourth with a nonzero count. `NextAutomaticStart` gives 105 with
            // the smaller third argument and 120 with the larger. `WithinZones` accepts offsets of
            // 2 and -2 for a range of 2 and rejects an offset of 3.
            Assert.True(PacingRules.HasBudget(0, 5, 100d, 3d));
            Assert.False(PacingRules.HasBudget(1, 5, 3d, 3d));
            Assert.False(PacingRules.HasBudget(5, 5, 0d, 3d));
            Assert.Equal(17.5f, PacingRules.SizedPause(5f, 250));
            Assert.Equal(120f, PacingRules.NextAutomaticStart(100f, 5f, 1000d, 20f));
            Assert.Equal(105f, PacingRules.NextAutomaticStart(100f, 5f, 100d, 20f));
            Assert.True(PacingRules.WithinZones(0, 0, 2, -2, 2));
            Assert.False(PacingRules.WithinZones(0, 0, 3, 0, 2));

            // `ClassOf` orders (true, true) first, then (false, false), then (true, false). The
            // nearest squared distance to (3, 4) is 25, and with no players it is
            // `float.MaxValue`.
            Assert.Equal(new[] { 0, 1, 2 }, new[] { QueuePriority.ClassOf(true, true), QueuePriority.ClassOf(false, false), QueuePriority.ClassOf(true, false) });
            Assert.Equal(25f, QueuePriority.NearestPlayerDistanceSq(0f, 0f, new[] { 3f, 10f }, new[] { 4f, 0f }));
            Assert.Equal(float.MaxValue, QueuePriority.NearestPlayerDistanceSq(0f, 0f, new float[0], new float[0]));
            // `Compare` ranks by class first, even over a much larger distance, then by nearer
            // distance, and breaks a full tie by the smaller third argument (5 before 6).
            Assert.True(QueuePriority.Compare(1, 900f, 5, 2, 1f, 0) < 0);
            Assert.True(QueuePriority.Compare(2, 1f, 5, 2, 4f, 0) < 0);
            Assert.True(QueuePriority.Compare(2, 4f, 5, 2, 4f, 6) < 0);

            // `ZoneRange` gives 2 for a 40 m radius with 64-unit zones and still 1 for radius 0.
            // `IsWithin` accepts a distance of 40 and rejects 41.
            Assert.Equal(2, DiscoveryRules.ZoneRange(40f, 64f));
            Assert.Equal(1, DiscoveryRules.ZoneRange(0f, 64f));
            Assert.True(DiscoveryRules.IsWithin(30f, 40f, 40f, 10f));
            Assert.False(DiscoveryRules.IsWithin(30f, 41f, 40f, 10f));

            // Full health falls in bucket 10 and 0.31 in bucket 3. `EffectiveHealth` gives 1 for
            // 0.5 and 0.6 for 0.3.
            Assert.Equal(10, ConditionRules.HealthBucket(1f));
            Assert.Equal(3, ConditionRules.HealthBucket(0.31f));
            Assert.Equal(1f, ConditionRules.EffectiveHealth(0.5f));
            Assert.Equal(0.6f, ConditionRules.EffectiveHealth(0.3f), 5);
        }

        [Fact]
        public void StoreWritesAtomicallyAndFallsBackToTheBackup()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory("mod-test").FullName, "state.json");
            // The second write must leave no `.tmp` file behind and must keep the previous
            // contents, so that a corrupted main file falls back to `antes`. When the backup is
            // empty as well, the read returns null.
            Assert.True(WorldStateStore.WriteAtomic(path, MiniJson.Serialize(new WorldStateDto { worldName = "antes" })));
            Assert.True(WorldStateStore.WriteAtomic(path, MiniJson.Serialize(new WorldStateDto { worldName = "depois" })));
            Assert.False(File.Exists(path + ".tmp"));
            Assert.Equal("depois", WorldStateStore.ReadJson<WorldStateDto>(path).worldName);
            File.WriteAllText(path, "{ corrompido");
            Assert.Equal("antes", WorldStateStore.ReadJson<WorldStateDto>(path).worldName);
            File.WriteAllText(path + ".bak", "");
            Assert.Null(WorldStateStore.ReadJson<WorldStateDto>(path));
        }

        [Fact]
        public void HistoryFiltersByResultAndKeepsTheNewest()
        {
            // Builds the history manager over a real config file, so each setting can be flipped
            // between calls.
            ConfigurationManager config = new ConfigurationManager(new ConfigFile(Path.Combine(Directory.CreateTempSubdirectory("mod-test").FullName, "mod.cfg")));
            HistoryManager history = new HistoryManager(config, new WorldStateStore());
            // With both failure and success recording off, only the `Info` entry is kept.
            config.RecordFailedOperations.Value = false;
            config.RecordSuccessfulOperations.Value = false;
            history.Record(HistoryResult.Skipped, "a", "A", "m", "ignorado");
            history.Record(HistoryResult.Deferred, "a", "A", "m", "adiado");
            history.Record(HistoryResult.Success, "a", "A", "m", "ok");
            history.Record(HistoryResult.Info, "a", "A", "m", "info");
            Assert.Equal("info", Assert.Single(history.Entries).detail);
            // With a cap of 10, twelve records keep the newest ten, with the latest at index 0.
            // Once history is disabled, new records are dropped.
            config.MaximumHistoryEntries.Value = 10;
            for (int i = 0; i < 12; i++) history.Record(HistoryResult.Info, "a", "A", "m", "n" + i);
            Assert.Equal(10, history.Entries.Count);
            Assert.Equal("n11", history.Entries[0].detail);
            config.EnableHistory.Value = false;
            history.Record(HistoryResult.Info, "a", "A", "m", "desligado");
            Assert.Equal("n11", history.Entries[0].detail);
        }
    }
}
