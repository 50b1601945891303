/*
 * Tests the filter language from the query text to the rows it selects.
 * NaturalLanguageParser.Translate rewrites loose words into an expression string, and
 * FilterExpressionParser.Parse turns that string into an expression tree over a row type.
 * Compiling the tree gives a predicate that picks rows. FilterRuleTests runs that chain directly
 * over a few in-memory machines and software items. FilterJobTests instead starts the program
 * through TestEnvironment, sets GameList.Filter as the main window does, and reads the list's
 * private game lists back by reflection. xUnit makes a new FilterJobTests instance per test and
 * disposes it, so each test gets its own environment.
 */
using System.Reflection;
using IV_Play;
using IV_Play.Classes;
using IV_Play.Data.Models;

namespace IV_Play.Tests
{
    /// <summary>
    /// The filter language: NaturalLanguageParser.Translate then FilterExpressionParser.Parse,
    /// compiled and run over rows as BuildGameLists does.
    /// </summary>
    public class FilterRuleTests
    {
        /// <summary>
        /// The rows cover these edge cases: a parent (puckman) with two clones, CloneOf null on one
        /// row and "" on others, an unparsed year "19??", a description holding double quotes, and
        /// two non-working rows. Where keeps source order, so every expected string lists names in
        /// this declaration order.
        /// </summary>
        private static readonly List<Machine> Machines = new()
        {
            new Machine { Name = "puckman", Description = "Puck Man (Japan set 1)", Manufacturer = "Namco", Year = "1980", SourceFile = "pacman/pacman.cpp", Working = true, CloneOf = null },
            new Machine { Name = "pacman", Description = "Pac-Man (Midway)", Manufacturer = "Namco (Midway license)", Year = "1980", SourceFile = "pacman/pacman.cpp", Working = true, CloneOf = "puckman" },
            new Machine { Name = "robotron", Description = "Robotron: 2084", Manufacturer = "Williams / Vid Kidz", Year = "1982", SourceFile = "midway/williams.cpp", Working = true, CloneOf = "" },
            new Machine { Name = "sfa2", Description = "Street Fighter Alpha 2", Manufacturer = "Capcom", Year = "1996", SourceFile = "capcom/cps2.cpp", Working = true, CloneOf = "" },
            new Machine { Name = "pbobble", Description = "Puzzle \"Bobble\"", Manufacturer = "Taito", Year = "1994", SourceFile = "taito/taito_b.cpp", Working = false, CloneOf = "" },
            new Machine { Name = "pacmanbl", Description = "Pac-Man (bootleg)", Manufacturer = "bootleg", Year = "19??", SourceFile = "pacman/pacman.cpp", Working = false, CloneOf = "puckman" },
        };

        /// <summary>
        /// Returns the matching names joined by commas, or "" when nothing matches. Translate runs
        /// before Parse, so words such as "working" already stand as field clauses when parsing
        /// starts.
        /// </summary>
        private static string Run(string filter)
        {
            // Parse throws FilterParseException on bad input, before Compile is reached; Compile
            // turns the tree into a delegate that Where can call.
            var predicate = FilterExpressionParser.Parse<Machine>(NaturalLanguageParser.Translate(filter)).Compile();
            return string.Join(",", Machines.Where(predicate).Select(m => m.Name));
        }

        /// <summary>
        /// Each case pairs a query with the names it must select. "manufacturer:midway" selects
        /// only pacman, not robotron, whose source file path holds "midway", so field:value looks
        /// at that field alone. The year cases put "19??" above 1995 and not below 1982, and a
        /// quoted "1982" still compares as a number.
        /// </summary>
        [Theory]
        // comparison operators; text without case, numbers as numbers
        [InlineData("name = PUCKMAN", "puckman")]
        [InlineData("name != puckman", "pacman,robotron,sfa2,pbobble,pacmanbl")]
        [InlineData("Year < 1982", "puckman,pacman")]
        [InlineData("Year <= 1982", "puckman,pacman,robotron")]
        [InlineData("Year > \"1982\"", "sfa2,pbobble,pacmanbl")]
        [InlineData("Year >= 1995", "sfa2,pacmanbl")]
        [InlineData("manufacturer:midway", "pacman")]
        [InlineData("IsWorking = false", "pbobble,pacmanbl")]
        // LIKE: % any run, _ one character, the whole value, no case
        [InlineData("name LIKE \"p_cman\"", "pacman")]
        [InlineData("description NOT LIKE \"%BOOTLEG%\"", "puckman,pacman,robotron,sfa2,pbobble")]
        // IN
        [InlineData("manufacturer IN (\"Taito\", \"capcom\")", "sfa2,pbobble")]
        // quoting: spaces, escaped quotes
        [InlineData("\"vid kidz\"", "robotron")]
        [InlineData("description = \"Puzzle \\\"Bobble\\\"\"", "pbobble")]
        // precedence NOT > AND > OR, and brackets
        [InlineData("sfa2 OR pac AND nonworking", "sfa2,pacmanbl")]
        [InlineData("(sfa2 OR pac) AND nonworking", "pacmanbl")]
        [InlineData("NOT pac AND working", "puckman,robotron,sfa2")]
        // four-digit year ranges and source files with their extension (the library has the other forms)
        [InlineData("1979-1981", "puckman,pacman")]
        [InlineData("cps2.cpp", "sfa2")]
        public void Filter_selects_the_rows_it_describes(string filter, string expected)
        {
            // The comparison is on the joined string, so both the names and their order must
            // match.
            Assert.Equal(expected, Run(filter));
        }

        /// <summary>
        /// Each case is a bad filter and the token the exception must report. A missing operand or
        /// an unclosed bracket reports "" (input ran out). An unterminated quote reports the text
        /// from the quote on. An unknown field reports the field name, a value that is not a
        /// boolean reports the value, and a stray ")" or "=" reports itself.
        /// </summary>
        [Theory]
        [InlineData("year >=", "")]
        [InlineData("description LIKE \"%bootleg", "\"%bootleg")]
        [InlineData("colour = red", "colour")]
        [InlineData("IsWorking = maybe", "maybe")]
        [InlineData("(pacman", "")]
        [InlineData("pacman )", ")")]
        [InlineData("= 5", "=")]
        [InlineData("special_filter:bogus", "special_filter:bogus")]
        public void A_filter_that_does_not_parse_names_its_failed_token(string filter, string failedToken)
        {
            // Translate sits inside the lambda as well, so the failure may come from either stage;
            // it must still be a FilterParseException.
            var ex = Assert.Throws<FilterParseException>(() => FilterExpressionParser.Parse<Machine>(NaturalLanguageParser.Translate(filter)));
            Assert.Equal(failedToken, ex.FailedToken);
        }

        [Fact]
        public void Translate_writes_the_flags_the_list_builders_look_for()
        {
            // Input that is only whitespace translates to an empty expression.
            Assert.Equal("", NaturalLanguageParser.Translate("  "));
            // A bare word becomes a quoted free-text term, "working only" becomes IsWorking =
            // true, and the two are joined with AND.
            Assert.Equal("\"pacman\" AND IsWorking = true", NaturalLanguageParser.Translate("pacman working only"));
            // Adjacent field=value pairs are spaced out and joined with AND, and an empty quoted
            // value stays "".
            Assert.Equal("IsWorking = false AND CloneOf = \"\"", NaturalLanguageParser.Translate("isworking=false cloneof=\"\""));
        }

        [Fact]
        public void Software_rows_take_the_same_filters()
        {
            // A parent, a clone of it, and an item whose SupportedString differs; these are enough
            // to tell the working, clone and text clauses apart.
            var items = new[]
            {
                new SoftlistIndexItem { Name = "smb", Title = "Super Mario Bros.", Year = "1985", SupportedString = "yes" },
                new SoftlistIndexItem { Name = "smbe", Title = "Super Mario Bros. (Europe)", Year = "1987", CloneOf = "smb", SupportedString = "yes" },
                new SoftlistIndexItem { Name = "ftaerobi", Title = "Family Trainer", Year = "1987", SupportedString = "no" },
            };
            // Same steps as Run, but with SoftlistIndexItem as the row type.
            string RunItems(string filter)
            {
                var predicate = FilterExpressionParser.Parse<SoftlistIndexItem>(NaturalLanguageParser.Translate(filter)).Compile();
                return string.Join(",", items.Where(predicate).Select(i => i.Name));
            }

            // The builders' own clauses; Machine has Working, software IsWorking.
            Assert.Equal("smb", RunItems("(IsWorking = true) AND ((CloneOf = \"\") AND (mario))"));
            // Fields that only machines have never match software.
            Assert.Equal("", RunItems("vector OR special_filter:screens_2 OR softlist devices"));
        }
    }

    /// <summary>
    /// Filtering on the stand-in emulator's catalogue, through GameList.Filter as MainForm sets it.
    /// </summary>
    public class FilterJobTests : IDisposable
    {
        /// <summary>
        /// Created per test instance and released by Dispose, so settings and files written by one
        /// test do not leak into the next.
        /// </summary>
        private readonly TestEnvironment _env = new TestEnvironment();

        public void Dispose() => _env.Dispose();

        /// <summary>
        /// The rows in view: machines by name, software as list/name.
        /// </summary>
        private static string Rows(GameList list)
        {
            // Reads GameList's private _favoriteGameList and _mainGameList by reflection. Renaming
            // either field, or changing its type from List<Game>, breaks this helper at run time
            // rather than at compile time.
            IEnumerable<Game> Field(string name) =>
                (List<Game>)typeof(GameList).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(list);
            // The favourite and main rows are concatenated and sorted ordinally, so on-screen
            // order does not matter. A game in both lists appears twice. Software is written
            // list/name, so it cannot be mistaken for a machine with the same name.
            return string.Join(",", Field("_favoriteGameList").Concat(Field("_mainGameList"))
                .Select(g => g.OriginalSoftlistItem != null ? g.SoftlistName + "/" + g.Name : g.Name)
                .OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void Every_library_example_gives_the_rows_it_describes()
        {
            // Every software row in the catalogue, reused by the queries that match all software.
            const string allSoftware = "a2600/combat,a2600/combatp,a2600/dragonst,a2600/pitfall,a2600/scharger,nes/ftaerobi,nes/smb,nes/smbe,nes/zelda,snes/smw,snes/zelda3";
            // Maps each library query to its expected rows. The values need not be sorted, because
            // the loop sorts them before comparing. "1982" matches software years as well as
            // machines, and "machines only" is the same set with every list/name row gone.
            var expected = new Dictionary<string, string>
            {
                { "pacman midway working", "pacman" },
                { "snes zelda", "snes/zelda3" },
                { "nonworking parents", "nes/ftaerobi,pbobble,taf_l7" },
                { "machines only", "a2600,a2600p,asteroid,bublbust,dendy,dkong,kidniki,kinst,lethalen,mslug,neogeo,nes,pacman,pacmanbl,pbobble,puckman,punchout,robotron,sf2,sfa2,sheriff,snes" },
                { "software only", allSoftware },
                { "softlist devices", "a2600,a2600p,dendy,nes,snes" },
                { "arcade only", "asteroid,bublbust,dkong,kidniki,kinst,lethalen,mslug,pacman,pacmanbl,pbobble,puckman,punchout,robotron,sf2,sfa2,sheriff" },
                { "pacman clones", "pacman,pacmanbl" },
                { "pacman all", "pacman,pacmanbl" },
                { "1982", "a2600/dragonst,a2600/pitfall,a2600/scharger,robotron" },
                { "79-82", "a2600/dragonst,a2600/pitfall,a2600/scharger,asteroid,dkong,pacman,puckman,robotron,sheriff" },
                { "vector", "asteroid" },
                { "chd games", "kinst" },
                { "vertical", "dkong,pacman,pacmanbl,puckman,sheriff" },
                { "cps2", "sfa2" },
                { "8-way", "a2600,a2600p,bublbust,dendy,kidniki,kinst,mslug,neogeo,nes,pbobble,robotron,sf2,sfa2,snes" },
                { "6 buttons", "kinst,sf2,sfa2" },
                { "lightgun", "lethalen" },
                { "working clones of nonworking parents", "bublbust" },
                { "nonworking parents with working clones", "pbobble" },
                { "year:1986", "kidniki" },
                { "manufacturer IN (\"Taito\", \"Irem\")", "bublbust,kidniki,pbobble" },
                { "description NOT LIKE \"%bootleg%\"", "a2600,a2600p,asteroid,bublbust,dendy,dkong,kidniki,kinst,lethalen,mslug,neogeo,nes,pacman,pbobble,puckman,punchout,robotron,sf2,sfa2,sheriff,snes,taf_l7," + allSoftware },
                { "Year >= \"1995\" noclones", "mslug,sfa2" },
                { "description LIKE \"%puzzle%\" nonworking parents", "pbobble" },
            };
            // The keys must equal the library's queries exactly, so adding, renaming or removing
            // an example in FilterExamples.Library fails here first. Without this check,
            // expected[example.Query] below would throw KeyNotFoundException.
            Assert.Equal(expected.Keys.OrderBy(k => k), FilterExamples.Library.Select(e => e.Query).OrderBy(k => k));

            // Failures are collected instead of asserted inside the callback, so one run reports
            // every wrong example and the assert runs after RunMainForm returns.
            var wrong = new List<string>();
            _env.RunMainForm(form =>
            {
                var list = form.GetGameListControl();
                foreach (var example in FilterExamples.Library)
                {
                    // The override examples show what they override: both hide toggles on.
                    SettingsManager.hide_clones = SettingsManager.hide_nonworking = example.Category == "F1 Toggle Overrides";
                    // Setting Filter rebuilds the lists synchronously, since Rows is read straight
                    // after with no wait.
                    list.Filter = example.Query;
                    string rows = Rows(list);
                    // The expected names are sorted the same ordinal way Rows sorts, so the two
                    // joined strings are comparable.
                    if (rows != string.Join(",", expected[example.Query].Split(',').OrderBy(n => n, StringComparer.Ordinal)))
                        wrong.Add($"{example.Query} => {rows}");
                }
                // Without its override the same query hides the clones.
                SettingsManager.hide_clones = true;
                // hide_clones is now on and no override applies, so an empty result means every
                // row that "pacman" matches in this catalogue is a clone.
                list.Filter = "pacman";
                if (Rows(list) != "") wrong.Add("pacman (hide clones) => " + Rows(list));
                // The callback does all its work synchronously, so it returns an already-completed
                // task.
                return Task.CompletedTask;
            });
            // The message lists each failing query with the rows it actually gave.
            Assert.True(wrong.Count == 0, string.Join("\n", wrong));
        }

        /// <summary>
        /// Depth-first walk that yields every descendant control, each one before its children.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

        [Fact]
        public void CtrlF_opens_the_dialog_with_the_filter_and_OK_sets_the_picked_example()
        {
            // Both values are written by the timer's tick while the dialog is open and checked
            // after RunMainForm returns.
            string shownWith = null;
            string[] history = null;
            _env.RunMainForm(form =>
            {
                var list = form.GetGameListControl();
                list.Filter = "pacman";
                // The timer's ticks run from the message loop, so they can act on the dialog while
                // the key press is still being handled. The assertions right after PressKey expect
                // the dialog to be closed and its choice applied by the time PressKey returns.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    // Ticks that fire before the dialog opens do nothing.
                    var dialog = Application.OpenForms.OfType<FilterDialog>().FirstOrDefault();
                    if (dialog == null) return;
                    // The timer stops before the OK click, so later ticks cannot act on the dialog
                    // again.
                    timer.Stop();
                    // Single expects exactly one text box, one list box and one tree view in the
                    // dialog; adding another of any kind makes this throw.
                    shownWith = AllControls(dialog).OfType<TextBox>().Single().Text;
                    history = AllControls(dialog).OfType<ListBox>().Single().Items.Cast<string>().ToArray();
                    var tree = AllControls(dialog).OfType<TreeView>().Single();
                    // Examples sit on the tree's second level, under the category nodes, each with
                    // its FilterExample in Tag.
                    tree.SelectedNode = tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>())
                        .Single(n => ((FilterExample)n.Tag).Query == "vector");
                    AllControls(dialog).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                };
                timer.Start();
                // PressKey returns true when the key was handled.
                Assert.True(TestEnvironment.PressKey(form, Keys.Control | Keys.F));
                Assert.Equal("vector", list.Filter);
                Assert.Equal("asteroid", Rows(list));
                return Task.CompletedTask;
            });
            // The dialog opened with the current filter in its text box, and that filter also
            // appears in its history list.
            Assert.Equal("pacman", shownWith);
            Assert.Contains("pacman", history);
        }

        [Fact]
        public void Esc_and_AltLeft_clear_the_filter()
        {
            _env.RunMainForm(form =>
            {
                var list = form.GetGameListControl();
                // Taken before any filter is set, as the baseline each key must restore.
                string all = Rows(list);
                // Each key starts from the same filtered state, so each is checked on its own.
                foreach (var key in new[] { Keys.Escape, Keys.Alt | Keys.Left })
                {
                    list.Filter = "vector";
                    Assert.Equal("asteroid", Rows(list));
                    Assert.True(TestEnvironment.PressKey(form, key));
                    Assert.Equal("", list.Filter);
                    Assert.Equal(all, Rows(list));
                }
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void Typing_selects_the_first_description_that_starts_with_the_typed_text()
        {
            _env.RunMainForm(async form =>
            {
                var list = form.GetGameListControl();
                // Calls the protected OnKeyDown directly by reflection, bypassing the form's
                // shortcut handling.
                var onKeyDown = typeof(GameList).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
                void Type(string text)
                {
                    // Upper-casing the character gives the Keys value for a letter key, because
                    // Keys.A to Keys.Z share their values with 'A' to 'Z'.
                    foreach (char c in text)
                        onKeyDown.Invoke(list, new object[] { new KeyEventArgs((Keys)char.ToUpperInvariant(c)) });
                }

                Type("pac");
                // The three letters build one search string, so the selection lands on a
                // description that begins "Pac-Man".
                Assert.StartsWith("Pac-Man", list.SelectedGame.Description);
                // After search_timeout ms a key starts a new search.
                await Task.Delay(SettingsManager.search_timeout + 100);
                Type("sh");
                Assert.Equal("sheriff", list.SelectedGame.Name);
            });
        }
    }
}
