/*
 * Each test drives a MainForm started through TestEnvironment, which takes optional config lines,
 * runs the form with a callback and disposes the copied emulator folder when the using block ends.
 * Keys go in through TestEnvironment.PressKey, and TestEnvironment.WaitUntil polls a condition so
 * the test can follow work that finishes later. Results are read from the form's title, from the
 * static SettingsManager values, from the files the program writes (config, favourites, custom
 * lists, database and caches) and from env.LaunchLog, which holds one entry per launch of
 * env.EmulatorExe. The save-and-restore test runs the form twice, reloading settings from the file
 * in between.
 */
using System.Text.RegularExpressions;
using IV_Play;
using IV_Play.Data.Models;

namespace IV_Play.Tests
{
    /// <summary>
    /// The main window's jobs, each through MainForm as Program.Main starts it, on a copy of
    /// the stand-in emulator, with keys as the focused list passes them on.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Looks the game up by name and then selects and centres it; software inside a list is
        /// named as machine/software, as in "nes/smb".
        /// </summary>
        private static void Select(GameList list, string name) => list.SelectAndCenterGame(list.GetGameByName(name));

        /// <summary>
        /// Returns null while no open form matches, so callers can poll it until a dialog appears.
        /// </summary>
        private static Form OpenForm(Func<Form, bool> match) => Application.OpenForms.Cast<Form>().FirstOrDefault(match);

        /// <summary>
        /// Walks the control tree depth-first and joins every control's Text with newlines, so an
        /// assertion finds a message whichever label in a dialog holds it.
        /// </summary>
        private static string AllText(Control root) =>
            root.Text + "\n" + string.Join("\n", root.Controls.Cast<Control>().Select(AllText));

        /// <summary>Launches the selected game with Enter and waits until the window is back.</summary>
        private static async Task Launch(MainForm form, Keys keys = Keys.Enter)
        {
            // The caller must already have selected the game this launches.
            TestEnvironment.PressKey(form, keys);
            // Waiting for the hide first keeps the next wait from passing at once on a window that
            // has not yet been hidden; the second argument to each wait is its limit.
            await TestEnvironment.WaitUntil(() => !form.Visible, 10);
            await TestEnvironment.WaitUntil(() => form.Visible, 20);
        }

        [Fact]
        public void Cold_start_lists_the_catalogue_and_titles_the_window_with_the_emulator_and_counts()
        {
            using (var env = new TestEnvironment())
            {
                string title = null;
                env.RunMainForm(form =>
                {
                    // Read inside the callback, while the form still exists; the assertions run
                    // after RunMainForm returns.
                    title = form.Text;
                    Assert.True(form.GetGameListControl().Visible);
                    return Task.CompletedTask;
                });
                // The title ends with the emulator name and version, a bracketed part and the
                // catalogue count, 22 games for this emulator folder.
                Assert.Matches(@"- MAME 0\.1\.0 \(.+\) 22 Games$", title);
                Assert.True(File.Exists(SettingsManager.DatabasePath));
            }
        }

        [Fact]
        public void Esc_closes_and_saves_so_the_warm_start_selects_the_last_game_again()
        {
            using (var env = new TestEnvironment())
            {
                // Kept so the culture can be put back before the callback ends and later code on
                // this thread formats numbers as before.
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                env.RunMainForm(async form =>
                {
                    Select(form.GetGameListControl(), "sheriff");
                    // Saved where the decimal separator is a comma, with a folder name that is not ASCII.
                    System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                    // The non-ASCII text has to survive the write and the read back, checked again
                    // after the warm start.
                    SettingsManager.command_line_switches = "-rompath /home/Jürgen/roms";
                    // Esc first closes the start-up overlays, then the window.
                    for (int i = 0; i < 5 && !form.IsDisposed; i++)
                    {
                        TestEnvironment.PressKey(form, Keys.Escape);
                        await Task.Delay(100);
                    }
                    System.Globalization.CultureInfo.CurrentCulture = culture;
                    // Fewer than five presses must have been enough to close the window.
                    Assert.True(form.IsDisposed);
                });
                var saved = File.ReadAllLines(env.ConfigPath);
                Assert.Contains("last_game=main/sheriff", saved);
                Assert.Contains(saved, l => l.StartsWith("window_width="));
                // Under de-DE the value would format as "0,47"; the file must still hold it with a
                // dot, and the warm start must parse it back as 0.47f.
                Assert.Contains("brightness_threshold=0.47", saved);
                Assert.Contains("command_line_switches=-rompath /home/Jürgen/roms", saved);

                // A cut-off icon atlas cache is not taken as loaded: the warm start rebuilds it.
                string atlas = Path.ChangeExtension(SettingsManager.IconAtlasImagePath, ".bin");
                // The full length is kept so the wait in the second run can tell when the cache
                // has been rebuilt.
                long atlasLength = new FileInfo(atlas).Length;
                // Cuts the file to half its length, for example 1000 bytes to 500.
                using (var file = File.OpenWrite(atlas)) file.SetLength(atlasLength / 2);

                // Makes SettingsManager hold what the file says rather than the values left in
                // memory by the first run.
                SettingsManager.ReloadFromFile();
                string selected = null;
                env.RunMainForm(async form =>
                {
                    selected = form.GetGameListControl().SelectedGame?.Name;
                    // Passes only once the rebuilt cache is back at its full length.
                    await TestEnvironment.WaitUntil(() => File.Exists(atlas) && new FileInfo(atlas).Length == atlasLength);
                }, coldStart: false);
                Assert.Equal("sheriff", selected);
                Assert.Equal(0.47f, SettingsManager.brightness_threshold);
                Assert.Equal("-rompath /home/Jürgen/roms", SettingsManager.command_line_switches);
            }
        }

        [Fact]
        public void Enter_runs_the_selected_game_while_the_window_hides()
        {
            using (var env = new TestEnvironment())
            {
                env.RunMainForm(async form =>
                {
                    // The first launch runs the emulator, which records "dkong" in the launch log.
                    Select(form.GetGameListControl(), "dkong");
                    await Launch(form);

                    // An emulator that writes more to stderr than a pipe holds still runs to its end.
                    SettingsManager.MAME_EXE = "/bin/sh";
                    // Writes 200000 bytes to stderr; Launch only returns once the window shows
                    // again, so the test finishing shows the process ran to its end.
                    SettingsManager.command_line_switches = "-c \"yes warning | head -c 200000 >&2\"";
                    await Launch(form);
                    // Restored before the callback ends so later steps launch the real emulator
                    // with no extra switches.
                    SettingsManager.MAME_EXE = env.EmulatorExe;
                    SettingsManager.command_line_switches = "";
                });
                // The second launch ran /bin/sh rather than env.EmulatorExe, so only the first one
                // is in the log.
                Assert.Equal(new[] { "dkong" }, env.LaunchLog);
            }
        }

        [Fact]
        public void Enter_on_a_console_opens_its_software_list_and_runs_the_chosen_software()
        {
            using (var env = new TestEnvironment())
            {
                env.RunMainForm(async form =>
                {
                    var list = form.GetGameListControl();
                    Select(list, "nes");
                    // On a console machine Enter opens its software list instead of launching.
                    TestEnvironment.PressKey(form, Keys.Enter);
                    await TestEnvironment.WaitUntil(() => list.IsInSoftlistView);
                    Select(list, "nes/smb");
                    await Launch(form);
                });
                // The emulator gets the machine name followed by the software name in quotes.
                Assert.Equal(new[] { "nes \"smb\"" }, env.LaunchLog);
            }
        }

        [Fact]
        public void With_record_player_on_a_launch_records_its_input()
        {
            // Config lines passed to TestEnvironment set the starting settings, here turning on
            // recording.
            using (var env = new TestEnvironment("record_player=True"))
            {
                env.RunMainForm(async form =>
                {
                    Select(form.GetGameListControl(), "pacman");
                    await Launch(form);
                });
                // Recording adds -record with the game name in quotes after the machine name.
                Assert.Equal(new[] { "pacman -record \"pacman\"" }, env.LaunchLog);
                // The input recording lands in the inp folder of the emulator directory, named
                // after the game.
                Assert.True(File.Exists(Path.Combine(env.EmulatorDir, "inp", "pacman.inp")));
            }
        }

        [Fact]
        public void A_machine_the_emulator_cannot_run_shows_its_errors()
        {
            using (var env = new TestEnvironment())
            {
                env.RunMainForm(async form =>
                {
                    Select(form.GetGameListControl(), "kinst");
                    await Launch(form);
                    // The overlay is matched by its type name and may appear after the window is
                    // back.
                    await TestEnvironment.WaitUntil(() => OpenForm(f => f.GetType().Name == "ErrorOverlayForm") != null);
                    var overlay = OpenForm(f => f.GetType().Name == "ErrorOverlayForm");
                    // The text is read before Close so the overlay can be shut without losing what
                    // it said.
                    string text = AllText(overlay);
                    overlay.Close();
                    Assert.Contains("Required files are missing", text);
                });
            }
        }

        [Fact]
        public void Ctrl_D_adds_the_game_to_Favorites_ini()
        {
            using (var env = new TestEnvironment())
            {
                env.RunMainForm(async form =>
                {
                    var list = form.GetGameListControl();
                    Select(list, "kidniki");
                    TestEnvironment.PressKey(form, Keys.Control | Keys.D);
                    // The favourites file must hold exactly the one game name.
                    await TestEnvironment.WaitUntil(() => File.Exists(env.FavoritesPath) && File.ReadAllText(env.FavoritesPath).Trim() == "kidniki");
                    // The title adds the favourites count after the game count.
                    await TestEnvironment.WaitUntil(() => form.Text.EndsWith("22 Games / 1 Favorites"));
                });
            }
        }

        [Fact]
        public void Shift_Delete_pressed_twice_steps_through_Arcade_and_the_custom_lists()
        {
            using (var env = new TestEnvironment())
            {
                // One custom list named Capcom with two games.
                File.WriteAllLines(env.CustomListPath, new[] { "[Capcom]", "sf2", "sfa2" });
                env.RunMainForm(async form =>
                {
                    var list = form.GetGameListControl();
                    // The first press names the list; a second one while its toast shows moves on.
                    foreach (var expected in new[] { "Arcade", "Capcom" })
                    {
                        TestEnvironment.PressKey(form, Keys.Shift | Keys.Delete);
                        TestEnvironment.PressKey(form, Keys.Shift | Keys.Delete);
                        // After the first pair the list is Arcade, after the second it is Capcom.
                        await TestEnvironment.WaitUntil(() => SettingsManager.custom_gamelist == expected);
                        // Waiting out the toast makes the next pair's first press name the list
                        // again instead of moving on.
                        await Task.Delay(list.ToastTimerInterval + 100);
                    }
                    // The Capcom list holds sf2 and sfa2, so the title ends with " 2 Games".
                    await TestEnvironment.WaitUntil(() => form.Text.EndsWith(" 2 Games"));
                });
            }
        }

        [Fact]
        public void Alt_Enter_shows_the_properties_of_the_selected_game()
        {
            using (var env = new TestEnvironment())
            {
                string text = null;
                env.RunMainForm(form =>
                {
                    Select(form.GetGameListControl(), "sfa2");
                    // Every 50 ms the timer looks for a visible PropertiesView; once found it
                    // disposes itself so it fires no more, records the view and closes it.
                    var timer = new System.Windows.Forms.Timer { Interval = 50 };
                    timer.Tick += (s, e) =>
                    {
                        var view = OpenForm(f => f is PropertiesView && f.Visible);
                        if (view == null) return;
                        timer.Dispose();
                        var grid = view.Controls.OfType<DataGridView>().Single();
                        // Each grid row becomes a name=value line after the window title.
                        text = view.Text + "\n" + string.Join("\n", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "=" + r.Cells[1].Value));
                        view.Close();
                    };
                    timer.Start();
                    TestEnvironment.PressKey(form, Keys.Alt | Keys.Enter);
                    return Task.CompletedTask;
                });
                // The title is the game's full description followed by " Properties".
                Assert.StartsWith("Street Fighter Alpha 2 (Europe 960229) Properties\n", text);
                Assert.Contains("\nManufacturer=Capcom\n", text);
                Assert.Contains("\nSource File=capcom/cps2.cpp\n", text);
            }
        }

        [Fact]
        public void Alt_digit_switches_to_that_art_folder()
        {
            using (var env = new TestEnvironment())
            {
                env.RunMainForm(form =>
                {
                    Select(form.GetGameListControl(), "sf2");
                    // The index of the titles folder in the list of art paths.
                    int titles = SettingsManager.ArtPaths.FindIndex(p => p.EndsWith("titles"));
                    // Alt with digit key D0 plus the index picks that folder, so this works for
                    // indices 0 to 9.
                    TestEnvironment.PressKey(form, Keys.Alt | (Keys.D0 + titles));
                    Assert.Equal(titles, SettingsManager.art_type);
                    return Task.CompletedTask;
                });
            }
        }

        [Fact]
        public void Insert_pressed_twice_cycles_the_theme()
        {
            // Random themes are off so the theme starts at Black and each press has a fixed
            // result.
            using (var env = new TestEnvironment("random_dynamic_theme=False", "user_selected_theme=Black"))
            {
                env.RunMainForm(form =>
                {
                    // The first press names the theme; a second one while its toast shows cycles,
                    // Insert backwards.
                    TestEnvironment.PressKey(form, Keys.Insert);
                    // The first press only names the current theme.
                    Assert.Equal("Black", SettingsManager.gamelist_theme);
                    TestEnvironment.PressKey(form, Keys.Insert);
                    // The second press, while the toast shows, moves back from Black to Grayscale
                    // and stores it as the user's choice too.
                    Assert.Equal("Grayscale", SettingsManager.gamelist_theme);
                    Assert.Equal("Grayscale", SettingsManager.user_selected_theme);
                    // Grayscale keeps the default scrollbar thumb and art border colours.
                    Assert.Equal(Color.FromArgb(178, 178, 178).ToArgb(), SettingsManager.scrollbar_thumb_color.ToArgb());
                    Assert.Equal(Color.Black.ToArgb(), SettingsManager.art_border_color.ToArgb());
                    return Task.CompletedTask;
                });
            }
        }

        [Fact]
        public void Ctrl_Shift_L_picks_the_next_command_line_that_the_next_launch_carries()
        {
            using (var env = new TestEnvironment())
            {
                string switches = null;
                env.RunMainForm(async form =>
                {
                    Select(form.GetGameListControl(), "dkong");
                    // Ctrl+Shift+L sets command_line_switches right away from the stored history.
                    TestEnvironment.PressKey(form, Keys.Control | Keys.Shift | Keys.L);
                    switches = SettingsManager.command_line_switches;
                    await Launch(form);
                });
                // The chosen switches are the first entry of the history, which is split on "|".
                Assert.Equal(SettingsManager.command_line_history.Split('|')[0], switches);
                // The launch passes the switches, a space and then the machine name.
                Assert.Equal(new[] { switches + " dkong" }, env.LaunchLog);
            }
        }

        [Fact]
        public void F5_rebuilds_the_catalogue_after_the_emulator_changed()
        {
            using (var env = new TestEnvironment())
            {
                env.RunMainForm(async form =>
                {
                    // Five minutes before now, a time that differs from the one the catalogue was
                    // built against.
                    var changed = DateTime.UtcNow.AddMinutes(-5);
                    File.SetLastWriteTimeUtc(env.EmulatorExe, changed);
                    TestEnvironment.PressKey(form, Keys.F5);
                    // The metadata file records the emulator's write time in ticks once the
                    // rebuild has run; this wait may take up to 60.
                    await TestEnvironment.WaitUntil(() => File.ReadAllText(SettingsManager.DatabaseMetaPath).Contains(changed.Ticks.ToString()), 60);
                    // A second wait, until the parser reports that the database no longer needs a
                    // rebuild.
                    await TestEnvironment.WaitUntil(() => !new IV_Play.Classes.XmlParser().ShouldRebuildDatabase(SettingsManager.DatabasePath));
                    Assert.EndsWith("22 Games", form.Text);
                });
            }
        }

        [Fact]
        public void F11_fills_the_screen_and_Esc_gives_the_window_back()
        {
            using (var env = new TestEnvironment())
            {
                env.RunMainForm(async form =>
                {
                    // The start-up overlays would take the first Esc.
                    foreach (var overlay in Application.OpenForms.Cast<Form>().Where(f => f.Owner == form).ToList()) overlay.Close();
                    // The window's bounds before full screen, compared after Esc.
                    var window = form.Bounds;
                    TestEnvironment.PressKey(form, Keys.F11);
                    // In full screen the form's size equals the bounds of the screen it is on.
                    Assert.Equal(Screen.FromControl(form).Bounds.Size, form.Size);
                    TestEnvironment.PressKey(form, Keys.Escape);
                    await Task.Delay(100);
                    // Esc in full screen gives the window back instead of closing it.
                    Assert.False(form.IsDisposed);
                    Assert.Equal(window, form.Bounds);
                });
            }
        }

        [Fact]
        public void The_start_audits_the_favourites_and_warns_of_solid_archives()
        {
            using (var env = new TestEnvironment())
            {
                // One favourite that exists in the catalogue and one that does not.
                File.WriteAllLines(env.FavoritesPath, new[] { "kidniki", "notagame" });
                env.RunMainForm(async form =>
                {
                    await TestEnvironment.WaitUntil(() => OpenForm(f => f.Text.EndsWith("Favorites Audit")) != null);
                    // The audit lists the unknown name with a leading "*".
                    Assert.Contains("*notagame", AllText(OpenForm(f => f.Text.EndsWith("Favorites Audit"))));
                    // A separate warning names the solid archive titles.7z.
                    Assert.Contains("- titles.7z", AllText(OpenForm(f => f.Text.EndsWith("Archive Warning"))));
                });
                // After the audit the file holds the marked name first and kidniki after it.
                Assert.Equal(new[] { "*notagame", "kidniki" }, File.ReadAllLines(env.FavoritesPath));
            }
        }
        [Fact]
        public void F8_after_Yes_resets_settings_and_caches_keeps_favourites_and_starts_again()
        {
            // A non-empty switch value so the test can see the reset clear it.
            using (var env = new TestEnvironment("command_line_switches=-window"))
            {
                File.WriteAllLines(env.FavoritesPath, new[] { "kidniki" });
                File.WriteAllLines(env.CustomListPath, new[] { "[Capcom]", "sf2" });
                env.RunMainForm(form =>
                {
                    // Every 50 ms the timer looks for the confirmation box; once it is found it
                    // disposes itself and clicks Yes.
                    var timer = new System.Windows.Forms.Timer { Interval = 50 };
                    timer.Tick += (s, e) =>
                    {
                        var box = OpenForm(f => f.Text == "Confirm Factory Reset" && f.Visible);
                        if (box == null) return;
                        timer.Dispose();
                        // "&" is removed because a button's text may carry a mnemonic marker.
                        box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes").PerformClick();
                    };
                    timer.Start();
                    TestEnvironment.PressKey(form, Keys.F8);
                    return Task.CompletedTask;
                });
                // A background save (new DAT files at start) may be replacing the file just now.
                for (int i = 0; i < 100 && !File.Exists(env.ConfigPath); i++) Thread.Sleep(50);
                // After the reset the config file keeps only the emulator path from the old
                // settings.
                var settings = File.ReadAllLines(env.ConfigPath);
                // The switches are back to empty.
                Assert.Contains("command_line_switches=", settings);
                Assert.Contains("MAME_EXE=" + env.EmulatorExe, settings);
                // Closing did not save over the reset (it would store this machine's id).
                Assert.Contains("last_machine_id=", settings);
                // The reset deletes the game database and the software list index cache.
                Assert.False(File.Exists(SettingsManager.DatabasePath));
                Assert.False(File.Exists(SettingsManager.SoftlistIndexCachePath));
                // Favourites and custom lists come through the reset unchanged.
                Assert.Equal(new[] { "kidniki" }, File.ReadAllLines(env.FavoritesPath));
                Assert.Equal(new[] { "[Capcom]", "sf2" }, File.ReadAllLines(env.CustomListPath));
            }
        }
    }
}
