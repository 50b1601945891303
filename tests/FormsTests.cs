/*
 * Tests the settings dialog, the benchmark overlay and the audit results, each opened by its key
 * in the running program. Each test builds its own TestEnvironment, sometimes with extra setting
 * lines, and starts MainForm. Dialog handlers are armed with WhenShown or AnswerYes before the key
 * press, because the form or message box opens while the press is still being handled. The tests
 * then check SettingsManager, ShortcutManager, the list and the files TestEnvironment points to.
 * The benchmark tests read the overlay's text once it holds a "Summary".
 */
using IV_Play;

namespace IV_Play.Tests
{
    /// <summary>
    /// The settings dialog (F1), the benchmark overlay (F9, Ctrl+B) and the audit results (F6), opened by
    /// their keys in the program running on the stand-in emulator.
    /// </summary>
    public class FormsTests
    {
        /// <summary>Once a visible form that matches shows (e.g. inside its modal loop), runs the action on it.</summary>
        private static void WhenShown<T>(Action<T> action, Func<T, bool> match = null) where T : Form
        {
            // Polls every 50 ms from the UI message loop, which keeps running inside a modal
            // dialog's own loop.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // Only visible forms count, optionally narrowed by the predicate, such as a
                // message box's title.
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
                if (form == null) return;
                // The timer is disposed before the action runs, because the action may click a
                // button that runs a nested loop, and no later tick may fire the action again.
                timer.Dispose();
                action(form);
            };
            timer.Start();
        }

        /// <summary>
        /// Recursive walk over every descendant control, each one before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>Presses Yes in the message box that matches, once it shows.</summary>
        private static void AnswerYes(Func<Form, bool> match) =>
            WhenShown<Form>(box => All(box).OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes").PerformClick(), match);

        /// <summary>
        /// Finds the editor whose control Name equals the setting's name, searching all
        /// descendants; Single throws if there is none or more than one.
        /// </summary>
        private static Control Editor(ConfigForm config, string setting) => config.Controls.Find(setting, true).Single();

        /// <summary>
        /// Changes one setting that alters the list (hiding clones) and one key binding, so both
        /// kinds of effect can be checked.
        /// </summary>
        private static void ChangeHideClonesAndAuditKey(ConfigForm config)
        {
            ((CheckBox)Editor(config, "hide_clones")).Checked = true;
            Editor(config, "asset_audit_key").Text = "F12";
        }

        [Fact]
        public void F1_OK_applies_the_changed_settings_and_writes_them_to_the_settings_file()
        {
            // Disposing the environment at the end of the block releases what it set up for this
            // test.
            using (var env = new TestEnvironment())
            {
                env.RunMainForm(async form =>
                {
                    var list = form.GetGameListControl();
                    // The row count beforehand lets the wait below notice the list shrinking once
                    // hide_clones applies.
                    int rows = list.Count;
                    WhenShown<ConfigForm>(config =>
                    {
                        ChangeHideClonesAndAuditKey(config);
                        ((Button)config.AcceptButton).PerformClick();
                    });
                    // The config dialog handler is already armed, so it clicks OK while this press
                    // is being handled.
                    TestEnvironment.PressKey(form, Keys.F1);

                    // A smaller list shows the new settings took effect in the running program,
                    // not just in the dialog.
                    await TestEnvironment.WaitUntil(() => list.Count < rows);
                    // The game is looked up by name, and null is expected because hiding clones
                    // takes pacman out of the list.
                    Assert.Null(list.GetGameByName("pacman"));
                    // The new key replaces the old one rather than being added beside it.
                    Assert.Contains(Keys.F12, ShortcutManager.AssetAuditKeys);
                    Assert.DoesNotContain(Keys.F6, ShortcutManager.AssetAuditKeys);
                    // The settings file holds one key=value line per setting, so whole lines can
                    // be matched.
                    var file = File.ReadAllLines(env.ConfigPath);
                    Assert.Contains("hide_clones=True", file);
                    Assert.Contains("asset_audit_key=F12", file);
                });
            }
        }

        [Fact]
        public void F1_Cancel_leaves_the_settings_and_the_file_as_they_were()
        {
            using (var env = new TestEnvironment())
            {
                env.RunMainForm(async form =>
                {
                    // The whole file text is taken before the dialog opens, to prove Cancel leaves
                    // it byte for byte unchanged.
                    string file = File.ReadAllText(env.ConfigPath);
                    WhenShown<ConfigForm>(config =>
                    {
                        ChangeHideClonesAndAuditKey(config);
                        ((Button)config.CancelButton).PerformClick();
                    });
                    TestEnvironment.PressKey(form, Keys.F1);
                    // Cancel leaves nothing to wait on, so a fixed delay gives the dialog time to
                    // close.
                    await Task.Delay(500);

                    Assert.False(SettingsManager.hide_clones);
                    Assert.Equal("F6", SettingsManager.asset_audit_key);
                    Assert.Equal(file, File.ReadAllText(env.ConfigPath));
                });
            }
        }

        [Fact]
        public void F1_Reset_to_defaults_restores_them_in_memory_and_in_the_file()
        {
            // Starts with two settings away from their defaults, so Reset has something to undo in
            // memory and in the file.
            using (var env = new TestEnvironment("hide_clones=True", "asset_audit_key=F12"))
            {
                env.RunMainForm(async form =>
                {
                    var list = form.GetGameListControl();
                    int rows = list.Count;
                    WhenShown<ConfigForm>(config =>
                    {
                        // Armed while the config dialog shows, so its timer catches the
                        // confirmation box titled "Reset to Defaults" that the button opens.
                        AnswerYes(f => f.Text == "Reset to Defaults");
                        All(config).OfType<Button>().Single(b => b.Text == "Reset to Defaults").PerformClick();
                    });
                    TestEnvironment.PressKey(form, Keys.F1);

                    // The list grows again as clones stop being hidden.
                    await TestEnvironment.WaitUntil(() => list.Count > rows);
                    Assert.False(SettingsManager.hide_clones);
                    Assert.Contains(Keys.F6, ShortcutManager.AssetAuditKeys);
                    var file = File.ReadAllLines(env.ConfigPath);
                    Assert.Contains("hide_clones=False", file);
                    Assert.Contains("asset_audit_key=F6", file);
                    // Resetting keeps the emulator path in the file, along with the defaults.
                    Assert.Contains("MAME_EXE=" + env.EmulatorExe, file);
                });
            }
        }

        /// <summary>The text of the benchmark overlay once its summary stands, then closes it.</summary>
        private static async Task<string> BenchmarkReport()
        {
            // Waits first for the overlay to open, then for its summary with a longer limit,
            // because the benchmark runs take time.
            await TestEnvironment.WaitUntil(() => Application.OpenForms.OfType<BenchmarkOverlayForm>().Any());
            var overlay = Application.OpenForms.OfType<BenchmarkOverlayForm>().Single();
            var text = overlay.Controls.OfType<RichTextBox>().Single();
            await TestEnvironment.WaitUntil(() => text.Text.Contains("Summary"), 60);
            string report = text.Text;
            overlay.Close();
            return report;
        }

        [Fact]
        public void F9_benchmarks_each_game_of_the_list_and_sums_them_up()
        {
            // The game list has a space after a comma and a name the catalogue lacks. The report
            // still numbers three entries, gives the unknown one no result with exit code 5, and
            // counts 2 of 3 completed.
            using (var env = new TestEnvironment("benchmark_games=dkong, kidniki,nosuchgame", "benchmark_duration=5"))
            {
                env.RunMainForm(async form =>
                {
                    // The confirmation box is answered before F9 is pressed, since it opens while
                    // the press is being handled.
                    AnswerYes(f => f.Text == "Confirm Benchmark");
                    TestEnvironment.PressKey(form, Keys.F9);

                    string report = await BenchmarkReport();
                    // Each finished entry shows its index out of the total, the name, padding
                    // spaces and a percentage with two decimals.
                    Assert.Matches(@"\[1/3\] dkong +\d+\.\d\d%", report);
                    Assert.Matches(@"\[2/3\] kidniki +\d+\.\d\d%", report);
                    Assert.Matches(@"\[3/3\] nosuchgame +no result \(exit code 5\)", report);
                    Assert.Contains("Completed     : 2 of 3", report);
                    Assert.Contains("Cores   : " + Environment.ProcessorCount, report);
                });
            }
        }

        [Fact]
        public void Ctrl_B_benchmarks_the_selected_game()
        {
            // Ctrl+B runs only the selected game, so the report numbers a single entry, 1/1.
            using (var env = new TestEnvironment("benchmark_duration=5"))
            {
                env.RunMainForm(async form =>
                {
                    var list = form.GetGameListControl();
                    list.SelectAndCenterGame(list.GetGameByName("sf2"));
                    TestEnvironment.PressKey(form, Keys.Control | Keys.B);

                    Assert.Matches(@"\[1/1\] sf2 +\d+\.\d\d%", await BenchmarkReport());
                });
            }
        }

        [Fact]
        public void Closing_the_benchmark_overlay_while_it_runs_stops_the_emulator()
        {
            // A very long duration keeps the emulator running when the overlay is closed.
            using (var env = new TestEnvironment("benchmark_duration=1000000"))
            {
                // The emulator processes started from this test's copy of the stand-in
                bool Running() => Directory.GetDirectories("/proc").Any(d =>
                {
                    // Reads the cmdline of every entry under /proc, which is Linux-specific. The
                    // emulator path belongs to this environment's own copy, so only this test's
                    // processes match. Entries that vanish mid-scan or cannot be read count as not
                    // running.
                    try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(env.EmulatorExe); }
                    catch { return false; }
                });

                env.RunMainForm(async form =>
                {
                    var list = form.GetGameListControl();
                    list.SelectAndCenterGame(list.GetGameByName("dkong"));
                    TestEnvironment.PressKey(form, Keys.Control | Keys.B);
                    // The emulator must have started before the overlay is closed, or the final
                    // check would pass trivially.
                    await TestEnvironment.WaitUntil(Running);

                    Application.OpenForms.OfType<BenchmarkOverlayForm>().Single().Close();
                    // Closing the overlay must end the emulator process within the given limit.
                    await TestEnvironment.WaitUntil(() => !Running(), 10);
                });
            }
        }

        [Fact]
        public void F6_shows_the_audit_of_the_missing_and_orphaned_art()
        {
            using (var env = new TestEnvironment())
            {
                // The custom lists file starts with a user section, which the audit must keep
                // intact.
                File.WriteAllLines(env.CustomListPath, new[] { "[Capcom]", "sf2" });
                env.RunMainForm(async form =>
                {
                    // A second audit replaces the first one's section of the custom lists.
                    string report = null;
                    // The audit runs twice, to check that the second run replaces the first run's
                    // section instead of adding another.
                    for (int run = 0; run < 2; run++)
                    {
                        // Cleared on each pass, so the wait sees only this run's report.
                        report = null;
                        WhenShown<AuditResultsForm>(results =>
                        {
                            report = results.Controls.OfType<RichTextBox>().Single().Text;
                            results.Close();
                        });
                        TestEnvironment.PressKey(form, Keys.F6);
                        await TestEnvironment.WaitUntil(() => report != null, 60);
                    }
                    // dkong appears in the part of the report before "Orphan Snaps", where the
                    // missing art is listed.
                    Assert.Contains("dkong", report.Substring(0, report.IndexOf("Orphan Snaps")));
                    Assert.Contains("Orphan Snaps : 1", report);
                    var lists = File.ReadAllLines(env.CustomListPath);
                    // The user's section still holds the first two lines after both audits.
                    Assert.Equal(new[] { "[Capcom]", "sf2" }, lists.Take(2));
                    // Exactly one audit section and one dkong line after two runs show that the
                    // second run replaced the first.
                    Assert.Single(lists, "[Asset Audit Results]");
                    Assert.Single(lists, "dkong");
                });
            }
        }
    }
}
