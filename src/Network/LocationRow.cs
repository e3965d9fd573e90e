/*
 * Carries one location row between server and client. Write puts the fields into a ZPackage in a
 * fixed order and Read takes them back in that same order, so the two must change together.
 */
using UnityEngine;

namespace ValheimLocationRestorer.Network
{
    /// <summary>Uma linha da lista paginada (12 por página).</summary>
    internal sealed class LocationRow
    {
        public string Id;
        public string Name;
        public int Category;
        public string Biome;
        public Vector3 Position;
        public float Distance;
        public int Condition;
        public int Availability;
        public string Reason;
        public int Activity;
        public int LastRestoredDay;
        public bool HasInterior;

        public void Write(ZPackage pkg)
        {
            // Null strings go out as empty, so a row that has been read back holds "" and never
            // null.
            pkg.Write(Id ?? string.Empty);
            pkg.Write(Name ?? string.Empty);
            pkg.Write(Category);
            pkg.Write(Biome ?? string.Empty);
            pkg.Write(Position);
            pkg.Write(Distance);
            pkg.Write(Condition);
            pkg.Write(Availability);
            pkg.Write(Reason ?? string.Empty);
            pkg.Write(Activity);
            pkg.Write(LastRestoredDay);
            pkg.Write(HasInterior);
        }

        /// <summary>
        /// An object initializer assigns its members in the order written, which keeps these reads
        /// in step with Write.
        /// </summary>
        public static LocationRow Read(ZPackage pkg) { return new LocationRow {
            Id = pkg.ReadString(), Name = pkg.ReadString(), Category = pkg.ReadInt(), Biome = pkg.ReadString(),
            Position = pkg.ReadVector3(), Distance = pkg.ReadSingle(), Condition = pkg.ReadInt(),
            Availability = pkg.ReadInt(), Reason = pkg.ReadString(), Activity = pkg.ReadInt(),
            LastRestoredDay = pkg.ReadInt(), HasInterior = pkg.ReadBool() }; }
    }
}
