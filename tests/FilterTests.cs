using IV_Play;
using IV_Play.Data.Models;

namespace IV_Play.Tests
{
    /// <summary>
    /// The filter language: NaturalLanguageParser.Translate then FilterExpressionParser.Parse,
    /// compiled and run over rows as BuildGameLists does.
    /// </summary>
    public class FilterRuleTests
    {
        private static readonly List<Machine> Machines = new()
        {
            new Machine { Name = "puckman", Description = "Puck Man (Japan set 1)", Manufacturer = "Namco", Year = "1980", SourceFile = "pacman/pacman.cpp", Working = true, CloneOf = null },
            new Machine { Name = "pacman", Description = "Pac-Man (Midway)", Manufacturer = "Namco (Midway license)", Year = "1980", SourceFile = "pacman/pacman.cpp", Working = true, CloneOf = "puckman" },
            new Machine { Name = "robotron", Description = "Robotron: 2084", Manufacturer = "Williams / Vid Kidz", Year = "1982", SourceFile = "midway/williams.cpp", Working = true, CloneOf = "" },
            new Machine { Name = "sfa2", Description = "Street Fighter Alpha 2", Manufacturer = "Capcom", Year = "1996", SourceFile = "capcom/cps2.cpp", Working = true, CloneOf = "" },
            new Machine { Name = "pbobble", Description = "Puzzle \"Bobble\"", Manufacturer = "Taito", Year = "1994", SourceFile = "taito/taito_b.cpp", Working = false, CloneOf = "" },
            new Machine { Name = "pacmanbl", Description = "Pac-Man (bootleg)", Manufacturer = "bootleg", Year = "19??", SourceFile = "pacman/pacman.cpp", Working = false, CloneOf = "puckman" },
        };

        private static string Run(string filter)
        {
            var predicate = FilterExpressionParser.Parse<Machine>(NaturalLanguageParser.Translate(filter)).Compile();
            return string.Join(",", Machines.Where(predicate).Select(m => m.Name));
        }

        [Theory]
        // comparison operators; text without case, numbers as numbers, null as empty
        [InlineData("name = PUCKMAN", "puckman")]
        [InlineData("name != puckman", "pacman,robotron,sfa2,pbobble,pacmanbl")]
        [InlineData("Year < 1982", "puckman,pacman")]
        [InlineData("Year <= 1982", "puckman,pacman,robotron")]
        [InlineData("Year > \"1982\"", "sfa2,pbobble,pacmanbl")]
        [InlineData("Year >= 1995", "sfa2,pacmanbl")]
        [InlineData("CloneOf = \"\"", "puckman,robotron,sfa2,pbobble")]
        [InlineData("manufacturer:midway", "pacman")]
        [InlineData("IsWorking = false", "pbobble,pacmanbl")]
        [InlineData("working:no", "pbobble,pacmanbl")]
        // LIKE: % any run, _ one character, the whole value, no case
        [InlineData("description LIKE \"pac%\"", "pacman,pacmanbl")]
        [InlineData("description LIKE \"pac\"", "")]
        [InlineData("name LIKE \"p_ckman\"", "puckman")]
        [InlineData("description NOT LIKE \"%BOOTLEG%\"", "puckman,pacman,robotron,sfa2,pbobble")]
        // IN and NOT IN
        [InlineData("manufacturer IN (\"Taito\", \"capcom\")", "sfa2,pbobble")]
        [InlineData("manufacturer NOT IN (\"namco\", bootleg)", "pacman,robotron,sfa2,pbobble")]
        // quoting: spaces, escaped quotes
        [InlineData("\"vid kidz\"", "robotron")]
        [InlineData("description = \"Puzzle \\\"Bobble\\\"\"", "pbobble")]
        // precedence NOT > AND > OR, and brackets
        [InlineData("sfa2 OR pac AND nonworking", "sfa2,pacmanbl")]
        [InlineData("(sfa2 OR pac) AND nonworking", "pacmanbl")]
        [InlineData("NOT pac AND working", "puckman,robotron,sfa2")]
        [InlineData("NOT (pac OR man)", "robotron,sfa2,pbobble")]
        // plain words: each must be found; years, ranges and flags
        [InlineData("pacman midway working", "pacman")]
        [InlineData("1982", "robotron")]
        [InlineData("79-82", "puckman,pacman,robotron")]
        [InlineData("1979-1981", "puckman,pacman")]
        [InlineData("nonworking parents", "pbobble")]
        [InlineData("Year >= \"1995\" noclones", "sfa2")]
        [InlineData("year:1994", "pbobble")]
        [InlineData("cps2.cpp", "sfa2")]
        [InlineData("special_filter:override_all", "puckman,pacman,robotron,sfa2,pbobble,pacmanbl")]
        public void Filter_selects_the_rows_it_describes(string filter, string expected)
        {
            Assert.Equal(expected, Run(filter));
        }

        [Theory]
        [InlineData("year >=", "")]
        [InlineData("description LIKE \"%bootleg", "\"%bootleg")]
        [InlineData("manufacturer IN (\"Taito\", \"Irem\"", "")]
        [InlineData("colour = red", "colour")]
        [InlineData("IsWorking = maybe", "maybe")]
        [InlineData("(pacman", "")]
        [InlineData("pacman )", ")")]
        [InlineData("= 5", "=")]
        [InlineData("special_filter:bogus", "special_filter:bogus")]
        public void A_filter_that_does_not_parse_names_its_failed_token(string filter, string failedToken)
        {
            var ex = Assert.Throws<FilterParseException>(() => FilterExpressionParser.Parse<Machine>(NaturalLanguageParser.Translate(filter)));
            Assert.Equal(failedToken, ex.FailedToken);
        }

        [Fact]
        public void Translate_writes_the_flags_the_list_builders_look_for()
        {
            Assert.Equal("", NaturalLanguageParser.Translate("  "));
            Assert.Equal("\"pacman\" AND IsWorking = true", NaturalLanguageParser.Translate("pacman working only"));
            Assert.Equal("IsWorking = false AND CloneOf = \"\"", NaturalLanguageParser.Translate("isworking=false cloneof=\"\""));
            Assert.Equal("\"pacman\" AND special_filter:override_clones", NaturalLanguageParser.Translate("pacman clones"));
            Assert.Equal("special_filter:arcade_only", NaturalLanguageParser.Translate("arcade only"));
        }

        [Fact]
        public void Software_rows_take_the_same_filters()
        {
            var items = new[]
            {
                new SoftlistIndexItem { Name = "smb", Title = "Super Mario Bros.", Year = "1985", SupportedString = "yes" },
                new SoftlistIndexItem { Name = "smbe", Title = "Super Mario Bros. (Europe)", Year = "1987", CloneOf = "smb", SupportedString = "yes" },
                new SoftlistIndexItem { Name = "ftaerobi", Title = "Family Trainer", Year = "1987", SupportedString = "no" },
            };
            string RunItems(string filter)
            {
                var predicate = FilterExpressionParser.Parse<SoftlistIndexItem>(NaturalLanguageParser.Translate(filter)).Compile();
                return string.Join(",", items.Where(predicate).Select(i => i.Name));
            }

            // The builders' own clauses; Machine has Working, software IsWorking.
            Assert.Equal("smb", RunItems("(IsWorking = true) AND ((CloneOf = \"\") AND (mario))"));
            Assert.Equal("smbe,ftaerobi", RunItems("1987"));
            // Fields that only machines have never match software.
            Assert.Equal("", RunItems("vector OR special_filter:screens_2 OR softlist devices"));
        }
    }
}
