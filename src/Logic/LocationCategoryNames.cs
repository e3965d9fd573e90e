/*
 * Lists the location categories that may be restored and gives Portuguese and English display
 * labels for them. Both label methods handle the same eight categories. Any other value falls to
 * an unclassified label.
 */
namespace ValheimLocationRestorer.Logic
{
    public static class LocationCategoryNames
    {
        /// <summary>
        /// A category added here also needs a case in both label methods; otherwise it is labelled
        /// as unclassified.
        /// </summary>
        public static readonly LocationCategory[] Restorable =
        {
            LocationCategory.Dungeons, LocationCategory.Ruins, LocationCategory.AbandonedBuildings,
            LocationCategory.Villages, LocationCategory.Fortifications, LocationCategory.Monuments,
            LocationCategory.CoastalStructures, LocationCategory.DamagedLocations
        };

        public static string Portuguese(LocationCategory category)
        {
            switch (category)
            {
                case LocationCategory.Dungeons: return "Masmorras";
                case LocationCategory.Ruins: return "Ruínas";
                case LocationCategory.AbandonedBuildings: return "Cabanas/Abandonadas";
                case LocationCategory.Villages: return "Aldeias/Acampamentos";
                case LocationCategory.Fortifications: return "Fortificações";
                case LocationCategory.Monuments: return "Monumentos";
                case LocationCategory.CoastalStructures: return "Costeiras";
                case LocationCategory.DamagedLocations: return "Danificadas";
                // The default covers every value without its own case, so the method never returns
                // null.
                default: return "Não classificado";
            }
        }

        public static string English(LocationCategory category)
        {
            switch (category)
            {
                case LocationCategory.Dungeons: return "Dungeons";
                case LocationCategory.Ruins: return "Ruins";
                // The English labels are short forms and do not mirror the Portuguese wording word
                // for word. Comparisons should therefore use the enum value, not the label text.
                case LocationCategory.AbandonedBuildings: return "Abandoned";
                case LocationCategory.Villages: return "Villages/Camps";
                case LocationCategory.Fortifications: return "Fortifications";
                case LocationCategory.Monuments: return "Monuments";
                case LocationCategory.CoastalStructures: return "Coastal";
                case LocationCategory.DamagedLocations: return "Damaged";
                default: return "Unclassified";
            }
        }
    }
}
