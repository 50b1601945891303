/*
 * Holds a fixed catalogue of sample filter queries, each paired with a display description, a set
 * of search keywords and a category label. The static list is built once when the type is first
 * used, in source order. Entries with the same category sit next to each other, so reading the
 * list in order yields the categories as contiguous groups. Nothing here runs a query; the strings
 * are only data for whatever code reads the list.
 */
using System.Collections.Generic;

namespace IV_Play.Classes
{
    /// <summary>
    /// A plain data holder with settable properties and no validation, so callers may build partial
    /// instances.
    /// </summary>
    public class FilterExample
    {
        /// <summary>
        /// The literal query text, which may contain embedded double quotes as in the IN and LIKE
        /// examples. Case is kept as written, for example "Year &gt;= \"1995\" noclones" starts
        /// with a capital.
        /// </summary>
        public string? Query { get; set; }
        /// <summary>
        /// Every library entry ends its description with the query repeated in parentheses, for
        /// example "Simple terms (pacman midway working)", so the two must be edited together to
        /// stay consistent.
        /// </summary>
        public string? Description { get; set; }
        /// <summary>
        /// Keywords can be multi-word phrases such as "no softlist" or "hard drive", and can hold
        /// terms absent from the query, for example "nintendo" for "snes zelda". All library
        /// keywords are lowercase even where the query is not.
        /// </summary>
        public string[]? Keywords { get; set; }
        /// <summary>
        /// The label that groups entries. Several labels spell the ampersand doubled ("Date
        /// &amp;&amp; Decade Examples"), so any comparison or grouping must use that exact doubled
        /// text.
        /// </summary>
        public string? Category { get; set; }
    }

    /// <summary>
    /// A static class, so the catalogue cannot be instantiated and is reached only through the
    /// shared field below.
    /// </summary>
    public static class FilterExamples
    {
        /// <summary>
        /// Readonly only stops the field being pointed at a different list; the List itself stays
        /// mutable, so any code can add, remove or reorder entries for every later reader. All four
        /// properties are set on each entry here, even though the type allows nulls.
        /// </summary>
        public static readonly List<FilterExample> Library = new()
        {
            new FilterExample { Category = "General Natural Language", Query = "pacman midway working", Description = "Simple terms (pacman midway working)", Keywords = new[] { "pacman", "midway", "working" } },
            new FilterExample { Category = "General Natural Language", Query = "snes zelda", Description = "System + Keyword (snes zelda)", Keywords = new[] { "snes", "zelda", "nintendo" } },
            new FilterExample { Category = "General Natural Language", Query = "nonworking parents", Description = "Non-working parent games (nonworking parents)", Keywords = new[] { "nonworking", "parents" } },

            new FilterExample { Category = "Content Type Filters", Query = "machines only", Description = "Show only machines (machines only)", Keywords = new[] { "machines", "no softlist" } },
            new FilterExample { Category = "Content Type Filters", Query = "software only", Description = "Show only software items (software only)", Keywords = new[] { "softlist", "software", "no machines" } },
            new FilterExample { Category = "Content Type Filters", Query = "softlist devices", Description = "Show only machines that have a softlist (softlist devices)", Keywords = new[] { "softlist", "devices", "systems" } },
            new FilterExample { Category = "Content Type Filters", Query = "arcade only", Description = "Show only coin-op arcade video games (arcade only)", Keywords = new[] { "arcade", "only", "video", "coin-op" } },

            new FilterExample { Category = "F1 Toggle Overrides", Query = "pacman clones", Description = "Find 'pacman' & override 'Show Clones' (pacman clones)", Keywords = new[] { "clones", "override" } },
            new FilterExample { Category = "F1 Toggle Overrides", Query = "pacman all", Description = "Find 'pacman' & override all toggles (pacman all)", Keywords = new[] { "all", "override" } },

            new FilterExample { Category = "Date && Decade Examples", Query = "1982", Description = "Finds games from year 1982 (1982)", Keywords = new[] { "year", "1982" } },
            new FilterExample { Category = "Date && Decade Examples", Query = "79-82", Description = "Finds games from 1979 to 1982 (79-82)", Keywords = new[] { "year", "range", "79-82" } },

            new FilterExample { Category = "Hardware && Display Examples", Query = "vector", Description = "Hardware: Vector graphics games (vector)", Keywords = new[] { "vector", "graphics" } },
            new FilterExample { Category = "Hardware && Display Examples", Query = "chd games", Description = "Hardware: Games with CHD/CD-ROMs (chd games)", Keywords = new[] { "chd", "cdrom", "hard drive" } },
            new FilterExample { Category = "Hardware && Display Examples", Query = "vertical", Description = "Display: Vertically oriented games (vertical)", Keywords = new[] { "vertical", "orientation", "portrait" } },
            new FilterExample { Category = "Hardware && Display Examples", Query = "cps2", Description = "Hardware: Short source name search (cps2)", Keywords = new[] { "cps2", "hardware", "sourcefile" } },

            new FilterExample { Category = "Control Type Examples", Query = "8-way", Description = "Controls: 8-way joystick games (8-way)", Keywords = new[] { "8-way", "joystick", "controls" } },
            new FilterExample { Category = "Control Type Examples", Query = "6 buttons", Description = "Controls: 6-button fighting games (6 buttons)", Keywords = new[] { "6 buttons", "fighting", "street fighter" } },
            new FilterExample { Category = "Control Type Examples", Query = "lightgun", Description = "Controls: Lightgun games (lightgun)", Keywords = new[] { "lightgun", "gun" } },

            new FilterExample { Category = "Special Diagnostic Filters", Query = "working clones of nonworking parents", Description = "Diagnostic: Working clones of non-working parents (working clones of nonworking parents)", Keywords = new[] { "working", "clones", "nonworking", "parents", "diagnostic" } },
            new FilterExample { Category = "Special Diagnostic Filters", Query = "nonworking parents with working clones", Description = "Diagnostic: Non-working parents with working clones (nonworking parents with working clones)", Keywords = new[] { "nonworking", "parents", "working", "clones", "diagnostic" } },

            new FilterExample { Category = "Advanced Syntax Examples", Query = "year:1986", Description = "Field: Games from a specific year (year:1986)", Keywords = new[] { "year", ":" } },
            new FilterExample { Category = "Advanced Syntax Examples", Query = "manufacturer IN (\"Taito\", \"Irem\")", Description = "Advanced: Find from a list (manufacturer IN (\"Taito\", \"Irem\"))", Keywords = new[] { "manufacturer", "in", "taito", "irem" } },
            new FilterExample { Category = "Advanced Syntax Examples", Query = "description NOT LIKE \"%bootleg%\"", Description = "Exclusion: Hide bootlegs (description NOT LIKE \"%bootleg%\")", Keywords = new[] { "bootleg", "exclude", "not like" } },

            new FilterExample { Category = "Hybrid Queries (Mixed Syntax)", Query = "Year >= \"1995\" noclones", Description = "Hybrid: Parent games from 1995 or later (Year >= \"1995\" noclones)", Keywords = new[] { "year", ">=", "1995", "noclones", "parents" } },
            new FilterExample { Category = "Hybrid Queries (Mixed Syntax)", Query = "description LIKE \"%puzzle%\" nonworking parents", Description = "Hybrid: Non-working parent puzzle games (description LIKE \"%puzzle%\" nonworking parents)", Keywords = new[] { "description", "like", "puzzle", "nonworking", "parents" } }
        };
    }
}
