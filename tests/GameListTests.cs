/*
 * Tests the game list's keyboard and mouse navigation, favourites, the softlist view, view modes
 * and text overlays in the running program. Run writes the favourites file, starts MainForm
 * through TestEnvironment, waits for the start-up selection, and then hands the form and its list
 * to the test's steps. Key simulates a WM_KEYDOWN, while TestEnvironment.PressKey goes through the
 * form. Rows reads the list row by row with the private GetNodeAtRow. MainRows is the unfiltered
 * main block that several tests compare against.
 */
using System.Reflection;
using IV_Play;
using IV_Play.Classes;
using IV_Play.Data.Models;

namespace IV_Play.Tests
{
    /// <summary>
    /// The game list as MainForm joins it: the program runs on the stand-in emulator's catalogue
    /// (TestEnvironment.RunMainForm) and each test drives the list with the keys and clicks a user
    /// gives it, then reads the rows and the selection back.
    /// </summary>
    public class GameListTests : IDisposable
    {
        private readonly TestEnvironment _env = new TestEnvironment();

        public void Dispose() => _env.Dispose();

        /// <summary>Starts the program with these favourites and runs the steps on its list.</summary>
        private void Run(Func<MainForm, GameList, Task> steps, params string[] favourites)
        {
            // Written before the program starts, so it loads these favourites; no arguments gives
            // an empty file and no favourites block.
            File.WriteAllLines(_env.FavoritesPath, favourites);
            _env.RunMainForm(async form =>
            {
                // The start-up selection (last_game) is made after the splash closes.
                await TestEnvironment.WaitUntil(() => form.GetGameListControl().SelectedGame != null);
                // The steps run only after the start-up selection exists, so SelectedGame is never
                // null at their start.
                await steps(form, form.GetGameListControl());
            }, timeoutSeconds: 300);
        }

        /// <summary>
        /// A key without modifiers as Windows hands it to the focused list: dialog keys first
        /// (the list, then the main window's shortcuts), the rest to the list's OnKeyDown.
        /// </summary>
        private static void Key(GameList list, Keys key)
        {
            // WM_KEYDOWN with the key code as wParam and no repeat or scan data in lParam.
            var m = Message.Create(list.Handle, 0x0100 /* WM_KEYDOWN */, (IntPtr)(int)key, IntPtr.Zero);
            // PreProcessMessage returns true when the key was taken as a dialog key or shortcut;
            // otherwise the message goes to the window procedure and so reaches OnKeyDown.
            if (!list.PreProcessMessage(ref m)) list.SendMessage(m.Msg, m.WParam, m.LParam);
        }

        /// <summary>
        /// Sends only a button-down message: 0x0201 for the left button or 0x0204 for the right,
        /// with the matching MK_ flag as wParam. lParam packs y in the high word and x in the low
        /// word, e.g. x 10, y 50 gives (50 &lt;&lt; 16) | 10.
        /// </summary>
        private static void Click(GameList list, MouseButtons button, int x, int y) =>
            list.SendMessage(button == MouseButtons.Left ? 0x0201 : 0x0204, (IntPtr)(button == MouseButtons.Left ? 1 : 2), (IntPtr)((y << 16) | x));

        /// <summary>
        /// Calls the private GetNodeAtRow, which maps a visible row index to its Game.
        /// </summary>
        private static Game Row(GameList list, int row) =>
            (Game)typeof(GameList).GetMethod("GetNodeAtRow", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new object[] { row });

        /// <summary>The rows as "name" (machines) or "system/name" (software), favourites marked with *.</summary>
        private static string Rows(GameList list) => string.Join(",", Enumerable.Range(0, list.Count).Select(i =>
        {
            var g = Row(list, i);
            // An empty SystemName marks a machine; software is shown as system/name.
            return (string.IsNullOrEmpty(g.SystemName) ? g.Name : g.SystemName + "/" + g.Name) + (g.IsFavoriteList ? "*" : "");
        }));

        /// <summary>
        /// The main block in display order with no favourites and no filter.
        /// </summary>
        private const string MainRows = "asteroid,a2600,a2600p,dkong,kidniki,kinst,lethalen,mslug,neogeo,nes,dendy,puckman,pacmanbl,pacman,punchout,pbobble,bublbust,robotron,sheriff,sfa2,sf2,snes";

        [Fact]
        public void List_and_grid_follow_keys_clicks_and_letter_jumps()
        {
            Run(async (form, list) =>
            {
                // With no favourites, row 0 is asteroid.
                list.SelectAndCenterGame(Row(list, 0));
                Key(list, Keys.Down);
                Key(list, Keys.Down);
                // Two Downs from row 0 land on row 2.
                Assert.Equal("a2600p", list.SelectedGame.Name);
                Key(list, Keys.PageDown);
                // PageDown moves list.Rows rows and stops at the last row; with 10 rows per page,
                // row 2 goes to row 12.
                Assert.Equal(Math.Min(2 + list.Rows, list.Count - 1), list.SelectedRow);
                Key(list, Keys.End);
                Assert.Equal("snes", list.SelectedGame.Name);
                Key(list, Keys.Home);
                Assert.Equal("asteroid", list.SelectedGame.Name);

                // Letter jumps go from group to group.
                Key(list, Keys.Right);
                // Right jumps to the next letter group: every row from asteroid to a2600p shares a
                // group, so the jump lands on dkong.
                Assert.Equal("dkong", list.SelectedGame.Name);
                Key(list, Keys.Right);
                Assert.Equal("kidniki", list.SelectedGame.Name);
                Key(list, Keys.Left);
                Assert.Equal("dkong", list.SelectedGame.Name);

                // A click picks the row under the pointer.
                list.SelectAndCenterGame(Row(list, 0));
                // Lets the centring scroll settle, so row 0 is at the top before the click is
                // placed.
                await Task.Delay(100);
                // The y value is the middle of the third row from the top, so the click picks row
                // 2.
                Click(list, MouseButtons.Left, 10, 2 * list.RowHeight + list.RowHeight / 2);
                Assert.Equal("a2600p", list.SelectedGame.Name);

                // In the grid, Right steps one cell and Down one grid row.
                list.CycleViewMode(1);
                // Two steps from the regular list reach the grid, the same order the Tab test
                // below walks.
                list.CycleViewMode(1);
                await Task.Delay(300);
                Assert.True(list.GridViewMode);
                // The private column count, which sets how far Down moves in the grid.
                int columns = (int)typeof(GameList).GetField("_gridColumns", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(list);
                list.SelectAndCenterGame(Row(list, 0));
                Key(list, Keys.Right);
                Assert.Equal(1, list.SelectedRow);
                Key(list, Keys.Down);
                // Down from cell 1 moves a whole grid row, to 1 + columns.
                Assert.Equal(1 + columns, list.SelectedRow);
            });
        }

        [Fact]
        public void Home_and_End_stop_at_the_favourites_boundary_first()
        {
            Run(async (form, list) =>
            {
                // The favourites file lists sf2 before pacman, yet the block shows pacman first,
                // so the favourites follow list order, not file order.
                Assert.Equal("pacman*,sf2*," + MainRows, Rows(list));
                list.SelectAndCenterGame(Row(list, 0));
                Key(list, Keys.End);
                // The first End stops on the last favourite; only a second End reaches the last
                // row of the list.
                Assert.Equal(1, list.SelectedRow);
                Key(list, Keys.End);
                Assert.Equal(list.Count - 1, list.SelectedRow);
                Key(list, Keys.Home);
                // Home from the last row stops on the first main row (row 2) first, then on row 0.
                Assert.Equal(2, list.SelectedRow);
                Key(list, Keys.Home);
                Assert.Equal(0, list.SelectedRow);

                // Up and down, and letter jumps, cross between the two blocks.
                Key(list, Keys.Down);
                Key(list, Keys.Down);
                Assert.Equal(2, list.SelectedRow);
                Key(list, Keys.Up);
                Assert.Equal(1, list.SelectedRow);
                // A letter jump from the last favourite crosses into the main block.
                Key(list, Keys.Right);
                Assert.Equal(2, list.SelectedRow);
                Key(list, Keys.Left);
                Assert.Equal(1, list.SelectedRow);
                await Task.CompletedTask;
            }, "sf2", "pacman");
        }

        [Fact]
        public void Favourites_stand_above_the_games_in_the_mode_Alt_D_cycles_to()
        {
            Run(async (form, list) =>
            {
                // Favourites and games: the favourite copies come first, numbered on into the games.
                Assert.Equal("pacman*,sf2*,nes/smb*," + MainRows, Rows(list));
                // Each row's Index equals its position, so numbering runs on from the favourites
                // into the games.
                Assert.Equal(Enumerable.Range(0, list.Count), Enumerable.Range(0, list.Count).Select(i => Row(list, i).Index));
                Assert.Equal(3, list.FavoritesCount);

                // A search shows no favourites block (include_favorites_in_filter is off).
                list.Filter = "street";
                // "street" matches only sfa2 and sf2, and with include_favorites_in_filter off
                // there is no favourite copy of sf2.
                await TestEnvironment.WaitUntil(() => list.Count == 2);
                Assert.Equal("sfa2,sf2", Rows(list));
                list.Filter = "";
                await TestEnvironment.WaitUntil(() => list.Count > 2);

                // Alt+D steps FavoritesAndGames, then Favorites, then Games, then back; each wait
                // checks the mode and the rows it gives.
                TestEnvironment.PressKey(form, Keys.Alt | Keys.D);
                await TestEnvironment.WaitUntil(() => list.FavoritesMode == FavoritesMode.Favorites && list.Count == 3);
                Assert.Equal("pacman*,sf2*,nes/smb*", Rows(list));
                TestEnvironment.PressKey(form, Keys.Alt | Keys.D);
                await TestEnvironment.WaitUntil(() => list.FavoritesMode == FavoritesMode.Games && list.FavoritesCount == 0);
                Assert.Equal(MainRows, Rows(list));

                // Refiltering keeps a software row selected (it is found again by system/name).
                list.Filter = "smb";
                // Two rows in Games mode; row 1 is smbe.
                await TestEnvironment.WaitUntil(() => list.Count == 2);
                list.SelectAndCenterGame(Row(list, 1));
                Assert.Equal("smbe", list.SelectedGame.Name);
                TestEnvironment.PressKey(form, Keys.Alt | Keys.D);
                await TestEnvironment.WaitUntil(() => list.FavoritesMode == FavoritesMode.FavoritesAndGames);
                await Task.Delay(300);
                // Switching mode rebuilds the list, and the selection is found again; ?. keeps a
                // lost selection a plain assertion failure instead of a null dereference.
                Assert.Equal("smbe", list.SelectedGame?.Name);
            }, "sf2", "pacman", "nes/smb");
        }

        [Fact]
        public void Softlist_view_groups_clones_under_their_parent_and_Escape_leaves_it()
        {
            // A title that merely holds the letters "pal" has no PAL tag: the NTSC machine lists it.
            string nes = Path.Combine(_env.EmulatorDir, "hash", "nes.xml");
            // Renames a title in this environment's copy of nes.xml before the program starts, so
            // a title containing "pal" must still count as NTSC software for the nes machine.
            File.WriteAllText(nes, File.ReadAllText(nes).Replace("Aerobics Studio", "Palace Aerobics"));
            Run(async (form, list) =>
            {
                list.SelectAndCenterGame(list.GetGameByName("nes"));
                // Enter on a machine that has a softlist opens its software view.
                Key(list, Keys.Enter);
                await TestEnvironment.WaitUntil(() => list.IsInSoftlistView && list.Count > 0);
                // Favourites first; then by the parent's title, each parent above its clones.
                Assert.Equal("nes/smb*,nes/ftaerobi,nes/zelda,nes/smb,nes/smbe", Rows(list));

                // Leaving the softlist view returns to the machine list with the host machine
                // selected.
                Key(list, Keys.Escape);
                await TestEnvironment.WaitUntil(() => !list.IsInSoftlistView);
                Assert.Equal("nes", list.SelectedGame.Name);

                // A search shows software on several hosts as one family row; Enter opens it.
                list.Filter = "smb";
                await TestEnvironment.WaitUntil(() => list.Count == 2);
                // In a search, row 1 groups smbe from several hosts into one family row.
                list.SelectAndCenterGame(Row(list, 1));
                Assert.True(list.SelectedGame.IsFamilyGroup);
                Key(list, Keys.Enter);
                // Enter on the family row replaces it with one row per host, sorted by system and
                // then name.
                await TestEnvironment.WaitUntil(() => list.Count > 0 && !Row(list, 0).IsFamilyGroup);
                Assert.Equal("dendy/smb,dendy/smbe,nes/smb,nes/smbe", Rows(list));

                Key(list, Keys.Escape);
                // Escape goes back to the search, keeping both the filter and the family row's
                // selection.
                await TestEnvironment.WaitUntil(() => list.Count == 2 && Row(list, 0).IsFamilyGroup);
                Assert.Equal("smb", list.Filter);
                Assert.Equal("smbe", list.SelectedGame.Name);
            }, "nes/smb");
        }

        [Fact]
        public void Ctrl_R_selects_random_games()
        {
            Run(async (form, list) =>
            {
                var picked = new HashSet<string>();
                // Thirty presses with more than three distinct picks; the pick is random, so the
                // test depends on chance, though a failure is very unlikely.
                for (int i = 0; i < 30; i++)
                {
                    TestEnvironment.PressKey(form, Keys.Control | Keys.R);
                    picked.Add(list.SelectedGame.Name);
                }
                Assert.True(picked.Count > 3);
                await Task.CompletedTask;
            });
        }

        [Fact]
        public void Tab_Shift_Tab_and_right_click_cycle_the_view_modes_and_keep_the_selection()
        {
            Run(async (form, list) =>
            {
                list.SelectAndCenterGame(list.GetGameByName("mslug"));
                // Names the view: grid (with -noart when art_type is 0), large when icon_size_mode
                // is 1, otherwise regular.
                string View() => list.GridViewMode ? "grid" + (SettingsManager.art_type == 0 ? "-noart" : "") : SettingsManager.icon_size_mode == 1 ? "large" : "regular";
                var seen = new List<string> { View() };
                // Expected walk: Tab goes regular to large, Tab goes to grid, a right click goes
                // to grid without art, Tab wraps to regular, and Shift+Tab steps back to grid
                // without art.
                foreach (var press in new Action[]
                {
                    () => TestEnvironment.PressKey(form, Keys.Tab),
                    () => TestEnvironment.PressKey(form, Keys.Tab),
                    () => Click(list, MouseButtons.Right, 10, 10),
                    () => TestEnvironment.PressKey(form, Keys.Tab),
                    () => TestEnvironment.PressKey(form, Keys.Shift | Keys.Tab),
                })
                {
                    press();
                    await Task.Delay(200);
                    seen.Add(View());
                    // The selection must survive every view change.
                    Assert.Equal("mslug", list.SelectedGame.Name);
                }
                Assert.Equal("regular,large,grid,grid-noart,regular,grid-noart", string.Join(",", seen));
            });
        }

        [Fact]
        public void Alt_I_steps_the_icon_size_preset_and_the_rows_follow()
        {
            Run(async (form, list) =>
            {
                int before = list.RowHeight;
                // The current regular icon size, used to find its place among the presets.
                float regular = SettingsManager.icon_size_regular;
                TestEnvironment.PressKey(form, Keys.Alt | Keys.I);
                var presets = SettingsManager.IconScalingPresets.Values.Select(p => p.regular).ToList();
                Assert.Equal(presets[(presets.IndexOf(regular) + 1) % presets.Count], SettingsManager.icon_size_regular);
                Assert.NotEqual(before, list.RowHeight);
                await Task.CompletedTask;
            });
        }

        [Fact]
        public void Ctrl_Shift_C_copies_the_filtered_list_favourites_first()
        {
            // Set before the program starts, so the filtered view includes a favourites block.
            SettingsManager.include_favorites_in_filter = true;
            Run(async (form, list) =>
            {
                list.Filter = "street";
                // Three rows: the favourite copy of sf2, then sfa2 and sf2 from the main block.
                await TestEnvironment.WaitUntil(() => list.Count == 3);
                TestEnvironment.PressKey(form, Keys.Control | Keys.Shift | Keys.C);
                // The clipboard holds a tab-separated header and then the rows in view order, so
                // sf2 appears twice. Splitting on both line endings keeps the check independent of
                // which one was written.
                Assert.Equal(new[]
                {
                    "Name\tDescription\tYear\tManufacturer",
                    "sf2\tStreet Fighter II: The World Warrior (World 910522)\t1991\tCapcom",
                    "sfa2\tStreet Fighter Alpha 2 (Europe 960229)\t1996\tCapcom",
                    "sf2\tStreet Fighter II: The World Warrior (World 910522)\t1991\tCapcom",
                }, Clipboard.GetText().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
            }, "sf2");
        }

        [Fact]
        public void Tilde_shows_the_DAT_overlay_and_a_DAT_art_type_shows_the_text_view()
        {
            Run(async (form, list) =>
            {
                // The list's single Panel holds one RichTextBox, used by both the DAT overlay and
                // the text art view.
                var text = list.Controls.OfType<Panel>().Single().Controls.OfType<RichTextBox>().Single();
                list.SelectAndCenterGame(list.GetGameByName("pacman"));
                Key(list, Keys.Oemtilde);
                Assert.True(list.IsDatOverlayActive);
                // The clone pacman shows the mameinfo entry found through its parent puckman.
                Assert.Contains("Romset: puckman is the parent", text.Text); // mameinfo.dat, by the parent's entry
                // With the overlay up, Tab switches the overlay's source instead of cycling the
                // view mode.
                Key(list, Keys.Tab);
                Assert.Contains("Puck Man (c) 1980 Namco.", text.Text); // history.xml
                // A right click while the overlay shows is the overlay's; the view mode stays.
                Click(list, MouseButtons.Right, 10, 10);
                await Task.Delay(200);
                // icon_size_mode is still 0 (regular) after the right click, and the overlay still
                // shows.
                Assert.Equal(0, SettingsManager.icon_size_mode);
                Assert.True(list.IsDatOverlayActive);
                Key(list, Keys.Oemtilde);
                Assert.False(list.IsDatOverlayActive);

                // Finds which art type index is the history.xml text source.
                int history = SettingsManager.ArtPaths.FindIndex(p => p.EndsWith("history.xml"));
                list.SelectAndCenterGame(list.GetGameByName("sf2"));
                // Picking that art type shows the text panel with sf2's history entry.
                list.SwitchArtAndFocus(history);
                await TestEnvironment.WaitUntil(() => text.Parent.Visible && text.Text.Contains("Street Fighter II: The World Warrior (c) 1991"));
                // Art type 1 is expected to hide the panel again.
                list.SwitchArtAndFocus(1);
                await TestEnvironment.WaitUntil(() => !text.Parent.Visible);
            });
        }

        [Fact]
        public void F2_and_F3_open_and_close_the_log_and_config_overlays()
        {
            Run(async (form, list) =>
            {
                // A snapshot of the open forms, so the overlays found later are only the ones
                // opened after it.
                var before = Application.OpenForms.Cast<Form>().ToList();
                // Returns null when no newly opened visible form holds a RichTextBox, which is how
                // a closed overlay is detected.
                RichTextBox Overlay() => Application.OpenForms.Cast<Form>().Except(before).Where(f => f.Visible)
                    .SelectMany(f => f.Controls.OfType<RichTextBox>()).SingleOrDefault();

                TestEnvironment.PressKey(form, Keys.F2);
                // The log overlay shows entries tagged "[GL]".
                Assert.Contains("[GL]", Overlay().Text);
                TestEnvironment.PressKey(form, Keys.F2);
                Assert.Null(Overlay());

                TestEnvironment.PressKey(form, Keys.F3);
                // The config overlay shows the settings file's text; line endings are normalised
                // on both sides before comparing.
                Assert.Equal(File.ReadAllText(SettingsManager.ConfigPath).Replace("\r\n", "\n"), Overlay().Text.Replace("\r\n", "\n"));
                TestEnvironment.PressKey(form, Keys.F3);
                Assert.Null(Overlay());
                await Task.CompletedTask;
            });
        }

        [Fact]
        public void F10_runs_the_verification_tests_to_a_report_with_a_line_per_check()
        {
            Run(async (form, list) =>
            {
                TestEnvironment.PressKey(form, Keys.F10);
                // A longer limit, because the verification tests run many checks.
                await TestEnvironment.WaitUntil(() => Application.OpenForms.OfType<IV_Play.Forms.BVTResultsForm>().Any(), 240);
                var results = Application.OpenForms.OfType<IV_Play.Forms.BVTResultsForm>().Single();
                string report = results.Controls.OfType<RichTextBox>().Single().Text;
                results.Close();

                var checks = report.Split('\n').Where(l => l.StartsWith("[PASS]") || l.StartsWith("[FAIL]")).ToList();
                // Expects 26 fixed checks plus one per library example outside the "Hybrid Queries
                // (Mixed Syntax)" category, so adding such an example adds a report line.
                Assert.Equal(26 + FilterExamples.Library.Count(e => e.Category != "Hybrid Queries (Mixed Syntax)"), checks.Count);
                Assert.Empty(checks.Where(l => l.StartsWith("[FAIL]")));
                Assert.Contains("Overall Status: PASS", report);
            });
        }
    }
}
