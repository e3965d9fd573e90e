/*
 * Maps English and Portuguese element-class names to ElementClass values, ignoring case. It parses
 * a delimited list of those names into one value combined with bitwise OR. Unknown names do not
 * stop parsing: they are gathered into a comma-separated error string, and the known names are
 * still combined.
 */
using System;
using System.Collections.Generic;

namespace ValheimLocationRestorer.Logic
{
    public static class ElementClassNames
    {
        /// <summary>
        /// Keys compare ordinally ignoring case, so "PORTAS" matches. Accents are not folded, which
        /// is why "baus" and "baús" are separate keys.
        /// </summary>
        private static readonly Dictionary<string, ElementClass> ByName =
            new Dictionary<string, ElementClass>(StringComparer.OrdinalIgnoreCase)
            {
                {"Structures", ElementClass.Structures}, {"estruturas", ElementClass.Structures},
                {"Doors", ElementClass.Doors}, {"portas", ElementClass.Doors},
                {"Containers", ElementClass.Containers}, {"chests", ElementClass.Containers},
                {"baus", ElementClass.Containers}, {"baús", ElementClass.Containers},
                {"Creatures", ElementClass.Creatures}, {"criaturas", ElementClass.Creatures},
                {"inimigos", ElementClass.Creatures},
                {"Resources", ElementClass.Resources}, {"recursos", ElementClass.Resources},
                {"Layout", ElementClass.DungeonLayout}, {"dungeonlayout", ElementClass.DungeonLayout},
                {"Other", ElementClass.Other}, {"outros", ElementClass.Other},
                {"All", ElementClass.All}, {"tudo", ElementClass.All},
            };

        /// <summary>Interpreta "Structures,Doors" ou "Structures|Doors". Desconhecidos voltam em <paramref name="error"/>.</summary>
        public static ElementClass Parse(string text, out string error)
        {
            error = null;
            // Blank or null input returns None and leaves the error null.
            if (string.IsNullOrWhiteSpace(text)) return ElementClass.None;
            ElementClass result = ElementClass.None;
            // Comma, pipe and plus all separate names, so "Doors+portas|Resources" yields Doors
            // combined with Resources.
            foreach (string part in text.Split(',', '|', '+'))
            {
                string name = part.Trim();
                // Empty pieces from doubled or trailing separators are skipped without raising an
                // error.
                if (name.Length == 0) continue;
                ElementClass value;
                // Example: "Doors, Foo, Bar" returns Doors with the error "Foo, Bar". A null error
                // means every name was recognised.
                if (ByName.TryGetValue(name, out value)) result |= value;
                else error = (error == null ? "" : error + ", ") + name;
            }
            return result;
        }
    }
}
