/*
 * Sorts a location prefab into a LocationCategory from its name and two features of its prefab.
 * Classify reads the user rules set through SetUserRules, then the interior and generator flags,
 * then the fixed DefaultRules, then the random-damage flag. Each pattern is tested with
 * Wildcard.Match, and within a list the first match decides, so line order settles overlaps. Parse
 * turns "pattern = category" text into rules and reports bad lines by their number; installing the
 * result is left to SetUserRules.
 */
using System;
using System.Collections.Generic;

namespace ValheimLocationRestorer.Logic
{
    public sealed class CategoryRules
    {
        /// <summary>
        /// Tried top to bottom and the first match wins, so where patterns overlap the earlier line
        /// decides. "GuardTower01" meets *GuardTower* before *Tower* and is a Fortification.
        /// "StoneHouse2" meets StoneHouse* before *House* and is a Ruin, while "WoodHouse2" falls
        /// through to AbandonedBuildings. Matching ignores case.
        /// </summary>
        public static readonly Rule[] DefaultRules =
        {
            new Rule("Crypt*",                  LocationCategory.Dungeons),
            new Rule("SunkenCrypt*",            LocationCategory.Dungeons),
            new Rule("TrollCave*",              LocationCategory.Dungeons),
            new Rule("MountainCave*",           LocationCategory.Dungeons),
            new Rule("*DvergrTownEntrance*",    LocationCategory.Dungeons),
            new Rule("*Dungeon*",               LocationCategory.Dungeons),

            new Rule("GoblinCamp*",             LocationCategory.Villages),
            new Rule("*Camp*",                  LocationCategory.Villages),
            new Rule("*Village*",               LocationCategory.Villages),
            new Rule("*Settlement*",            LocationCategory.Villages),

            new Rule("*Fort*",                  LocationCategory.Fortifications),
            new Rule("*GuardTower*",            LocationCategory.Fortifications),
            new Rule("*WatchTower*",            LocationCategory.Fortifications),
            new Rule("*Palisade*",              LocationCategory.Fortifications),
            new Rule("*Gate*",                  LocationCategory.Fortifications),
            new Rule("*Barricade*",             LocationCategory.Fortifications),

            new Rule("*ShipWreck*",             LocationCategory.CoastalStructures),
            new Rule("*Harbour*",               LocationCategory.CoastalStructures),
            new Rule("*Harbor*",                LocationCategory.CoastalStructures),
            new Rule("*Dock*",                  LocationCategory.CoastalStructures),
            new Rule("*Pier*",                  LocationCategory.CoastalStructures),
            new Rule("*Coast*",                 LocationCategory.CoastalStructures),
            new Rule("*ShipSetting*",           LocationCategory.CoastalStructures),

            new Rule("*Destroyed*",             LocationCategory.DamagedLocations),
            new Rule("*Burned*",                LocationCategory.DamagedLocations),
            new Rule("*Broken*",                LocationCategory.DamagedLocations),
            new Rule("*Damaged*",               LocationCategory.DamagedLocations),
            new Rule("*Collapsed*",             LocationCategory.DamagedLocations),

            new Rule("*Ruin*",                  LocationCategory.Ruins),
            new Rule("StoneTower*",             LocationCategory.Ruins),
            new Rule("*Tower*",                 LocationCategory.Ruins),
            new Rule("*Wall*",                  LocationCategory.Ruins),

            new Rule("StoneHouse*",             LocationCategory.Ruins),

            new Rule("WoodHouse*",              LocationCategory.AbandonedBuildings),
            new Rule("*Cabin*",                 LocationCategory.AbandonedBuildings),
            new Rule("*House*",                 LocationCategory.AbandonedBuildings),
            new Rule("*Hut*",                   LocationCategory.AbandonedBuildings),
            new Rule("*Farm*",                  LocationCategory.AbandonedBuildings),
            new Rule("*Shelter*",               LocationCategory.AbandonedBuildings),
            new Rule("*Hovel*",                 LocationCategory.AbandonedBuildings),

            new Rule("*StoneHenge*",            LocationCategory.Monuments),
            new Rule("*Dolmen*",                LocationCategory.Monuments),
            new Rule("*Monument*",              LocationCategory.Monuments),
            new Rule("*Statue*",                LocationCategory.Monuments),
            new Rule("*StoneCircle*",           LocationCategory.Monuments),
            new Rule("*Grave*",                 LocationCategory.Monuments),
            new Rule("Runestone*",              LocationCategory.Monuments),
            new Rule("*Giant*",                 LocationCategory.Monuments),
            new Rule("*Skull*",                 LocationCategory.Monuments),
        };

        /// <summary>Regras do utilizador; <see cref="DefaultRules"/> é fixo.</summary>
        public IReadOnlyList<Rule> UserRules => _userRules;

        /// <summary>
        /// Replaces the user rules rather than adding to them; null or an empty sequence leaves
        /// none, and Classify then goes straight to the interior check.
        /// </summary>
        public void SetUserRules(IEnumerable<Rule> rules)
        {
            _userRules.Clear(); if (rules != null) _userRules.AddRange(rules);
        }

        /// <summary>
        /// Kept in the given order, which is the order Classify tries them; UserRules exposes it as
        /// a read-only view.
        /// </summary>
        private readonly List<Rule> _userRules = new List<Rule>();

        /// <summary>Classifica o prefab: primeiro as regras do utilizador, depois interior/gerador de dungeon, depois as
        /// regras embutidas e, por fim, dano aleatório.</summary>
        public LocationCategory Classify(string prefabName, bool hasInterior, bool hasDungeonGenerator, bool applyRandomDamage)
        {
            // A null or empty name gives Unclassified before any other check, even for a prefab
            // with an interior.
            if (string.IsNullOrEmpty(prefabName)) return LocationCategory.Unclassified;

            // User rules come before the interior check, so a user rule can place an interior
            // location in a category other than Dungeons.
            foreach (var rule in _userRules)
                if (Wildcard.Match(prefabName, rule.Pattern)) return rule.Category;

            // Interior or generator wins over every built-in name: an interior prefab named
            // "WoodHouse1" comes out as Dungeons, not AbandonedBuildings.
            if (hasInterior || hasDungeonGenerator) return LocationCategory.Dungeons;

            foreach (var rule in DefaultRules)
                if (Wildcard.Match(prefabName, rule.Pattern)) return rule.Category;

            // Reached only when no name rule matched: a damaged prefab named "WoodHouse1" stays
            // AbandonedBuildings, while one named "Foo" becomes DamagedLocations.
            if (applyRandomDamage) return LocationCategory.DamagedLocations;

            return LocationCategory.Unclassified;
        }

        // Aceita "padrão = categoria", com * e ?; linhas vazias e começadas por '#' são ignoradas.

        public static List<Rule> Parse(IEnumerable<string> lines, List<string> errors)
        {
            // number counts every line read, blank and '#' lines included, so an error's number is
            // the line's 1-based place in the input.
            var rules = new List<Rule>(); int number = 0;
            foreach (string line in lines) {
                // A null line counts as empty and is skipped like a blank one.
                string text = (line ?? string.Empty).Trim(); number++; if (text.Length == 0 || text.StartsWith("#")) continue;
                // Only the first '=' splits. Because text is trimmed, equals > 0 guarantees a
                // non-empty pattern, and an '=' short of the end guarantees a non-empty name. "=
                // Ruins" and "Crypt* =" are both reported and dropped.
                int equals = text.IndexOf('='); if (equals <= 0 || equals == text.Length - 1) { errors?.Add($"linha {number}: '{text}'"); continue; }
                string pattern = text.Substring(0, equals).Trim(), name = text.Substring(equals + 1).Trim();
                // The name parses ignoring case, and Enum.TryParse also accepts digits, so
                // IsDefined is needed to refuse numbers outside the enum: "3" gives Villages but
                // "42" is reported. With errors null, bad lines are dropped silently.
                if (!Enum.TryParse<LocationCategory>(name, true, out var category) || !Enum.IsDefined(typeof(LocationCategory), category))
                    errors?.Add($"linha {number}: categoria desconhecida '{name}'"); else rules.Add(new Rule(pattern, category));
            }
            // Valid rules come back in input order, which becomes their match order once passed to
            // SetUserRules.
            return rules;
        }

        /// <summary>Uma regra: casa do nome do prefab, minúsculas e maiúsculas, com * e ?.</summary>
        public struct Rule
        {
            /// <summary>
            /// Matched with Wildcard.Match against the whole prefab name; a null pattern, as in a
            /// default Rule, never matches.
            /// </summary>
            public string Pattern;
            public LocationCategory Category;

            public Rule(string pattern, LocationCategory category)
            {
                Pattern = pattern;
                Category = category;
            }
        }
    }
}
