/*
 * The kinds of location the rules sort prefabs into, and the element classes a restoration plan
 * selects. Both are saved and sent as integers, so new values go at the end.
 */
using System;

namespace ValheimLocationRestorer.Logic
{
    /// <summary>
    /// Same order as the category-rules template written by PrefabAnalyzer.LoadUserRules.
    /// </summary>
    public enum LocationCategory
    {
        Dungeons,
        Ruins,
        AbandonedBuildings,
        Villages,
        Fortifications,
        Monuments,
        CoastalStructures,
        DamagedLocations,
        Unclassified
    }

    /// <summary>
    /// Flags, so a plan can combine classes; All holds the seven classes and None selects nothing.
    /// </summary>
    [Flags]
    public enum ElementClass
    {
        None = 0,
        Structures = 1,
        Doors = 2,
        Containers = 4,
        Creatures = 8,
        Resources = 16,
        DungeonLayout = 32,
        Other = 64,
        All = Structures | Doors | Containers | Creatures | Resources | DungeonLayout | Other
    }
}
