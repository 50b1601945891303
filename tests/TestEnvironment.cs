using System.Reflection;
using System.Text.RegularExpressions;
using IV_Play;

namespace IV_Play.Tests
{
    /// <summary>
    /// The program's files for one test: a temp copy of the stand-in emulator (stubs/emulator/bin),
    /// a temp data folder (asset_directory: database, caches, log), and a settings file beside the
    /// program (Application.StartupPath, which under the xunit console is the runner's folder)
    /// that pairs the two. Dispose puts back whatever settings, favourites and custom lists stood
    /// there before and removes the temp folders.
    /// </summary>
    public sealed class TestEnvironment : IDisposable
    {
        public string EmulatorDir { get; }
        public string EmulatorExe { get; }
        public string DataDir { get; }
        public string ConfigPath { get; } = Path.Combine(Application.StartupPath, "IV-Play.cfg");
        public string FavoritesPath { get; } = Path.Combine(Application.StartupPath, "Favorites.ini");
        public string CustomListPath { get; } = Path.Combine(Application.StartupPath, "IV-Play.Custom.ini");

        private readonly string _root;
        private readonly Dictionary<string, byte[]> _saved = new Dictionary<string, byte[]>();

        /// <summary>
        /// Writes the settings file (MAME_EXE, asset_directory and the given "key=value" lines),
        /// with no favourites or custom lists, and loads it as Program.Main does.
        /// </summary>
        public TestEnvironment(params string[] settings)
        {
            _root = Path.Combine(Path.GetTempPath(), "ivtest-" + Guid.NewGuid().ToString("N"));
            EmulatorDir = Path.Combine(_root, "emulator");
            DataDir = Path.Combine(_root, "data");
            Directory.CreateDirectory(DataDir);
            CopyDirectory(Path.Combine(RepoRoot, "stubs", "emulator", "bin"), EmulatorDir);
            EmulatorExe = Path.Combine(EmulatorDir, "emulator.exe");
            // What an earlier ./build.sh run left beside the stand-in is not this test's.
            File.Delete(Path.Combine(EmulatorDir, "launch.log"));
            if (Directory.Exists(Path.Combine(EmulatorDir, "inp"))) Directory.Delete(Path.Combine(EmulatorDir, "inp"), true);

            foreach (var path in new[] { ConfigPath, FavoritesPath, CustomListPath })
            {
                _saved[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
                File.Delete(path);
            }

            var lines = new List<string> { "MAME_EXE=" + EmulatorExe, "asset_directory=" + DataDir };
            lines.AddRange(settings);
            File.WriteAllLines(ConfigPath, lines);
            // The settings are static: a setting that an earlier test changed and this file does
            // not name would otherwise carry over.
            SettingsManager.ResetToDefaults();
            SettingsManager.ReloadFromFile();
            ShortcutManager.LoadFromSettings();
            // The background list too: it would still name the pictures of an earlier test's copy.
            BackgroundManager.Initialize();
        }

        /// <summary>The checkout's root, found upwards from the test assembly.</summary>
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location));
                while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                    dir = dir.Parent;
                return dir?.FullName ?? throw new DirectoryNotFoundException("stubs/ not found above the test assembly");
            }
        }

        /// <summary>The lines the stand-in logged for each launch it got.</summary>
        public string[] LaunchLog
        {
            get
            {
                string path = Path.Combine(EmulatorDir, "launch.log");
                return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            }
        }

        /// <summary>
        /// Runs the main window as Program.Main does, on the test run's UI thread, waits until the
        /// list is ready (the splash has been closed), runs the steps there, then closes the window
        /// (which saves the settings as the program does on exit).
        /// </summary>
        public void RunMainForm(Func<MainForm, Task> steps, bool coldStart = true, int timeoutSeconds = 120)
        {
            Exception failure = null;
            var closed = new ManualResetEventSlim();
            int summariesBefore = SystemSummariesLogged();
            UiThread.BeginInvoke((Action)(() =>
            {
                try
                {
                    var splash = new SplashForm();
                    splash.Show();
                    var form = new MainForm(splash, coldStart, coldStart, coldStart);
                    Program.MainForm = form;
                    form.FormClosed += (s, e) => closed.Set();
                    // Application.Exit (factory reset) disposes the window without FormClosed under Mono.
                    form.Disposed += (s, e) => closed.Set();
                    form.Shown += async (s, e) =>
                    {
                        try
                        {
                            await WaitUntil(() => splash.IsDisposed, timeoutSeconds);
                            // The start ends with background work (DAT scan, favourites audit)
                            // that writes the settings file and Favorites.ini and then logs the
                            // system summary; the steps wait for it, so none of it lands in the
                            // next test's files.
                            await WaitUntil(() => SystemSummariesLogged() > summariesBefore, timeoutSeconds);
                            await steps(form);
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                        finally
                        {
                            if (!form.IsDisposed) form.Close();
                        }
                    };
                    form.Show();
                }
                catch (Exception ex)
                {
                    failure = ex;
                    closed.Set();
                }
            }));
            if (!closed.Wait(TimeSpan.FromSeconds(timeoutSeconds + 30)))
                throw new TimeoutException("The main window did not close.");
            if (failure != null)
                throw new Exception("Step failed: " + failure.Message, failure);
        }

        private static int SystemSummariesLogged()
        {
            Logger.FlushNow();
            try
            {
                return File.Exists(Logger.LogFilePath) ? Regex.Matches(File.ReadAllText(Logger.LogFilePath), "--- System Information ---|Failed to log system hardware").Count : 0;
            }
            catch (IOException)
            {
                return -1;
            }
        }

        private static Control _uiThread;

        /// <summary>
        /// One UI thread for the whole test run: under Mono every await continuation of Windows
        /// Forms goes to the first UI thread that used it, so each main window runs on this one.
        /// </summary>
        private static Control UiThread
        {
            get
            {
                lock (typeof(TestEnvironment))
                {
                    if (_uiThread == null)
                    {
                        var ready = new ManualResetEventSlim();
                        var thread = new Thread(() =>
                        {
                            _uiThread = new Control();
                            _ = _uiThread.Handle;
                            ready.Set();
                            Application.Run();
                        }) { IsBackground = true };
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start();
                        ready.Wait();
                    }
                    return _uiThread;
                }
            }
        }

        /// <summary>Waits, letting the UI thread run, until the condition holds.</summary>
        public static async Task WaitUntil(Func<bool> condition, int timeoutSeconds = 30)
        {
            var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
            while (!condition())
            {
                if (DateTime.Now > deadline) throw new TimeoutException("Condition not met in time.");
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// A key press as the focused list gets it: GameList's key handling first, then the main
        /// window's shortcuts.
        /// </summary>
        public static bool PressKey(MainForm form, Keys keys)
        {
            var method = typeof(Control).GetMethod("ProcessDialogKey", BindingFlags.Instance | BindingFlags.NonPublic);
            return (bool)method.Invoke(form.GetGameListControl(), new object[] { keys });
        }

        public void Dispose()
        {
            foreach (var pair in _saved)
            {
                if (pair.Value != null) File.WriteAllBytes(pair.Key, pair.Value);
                else File.Delete(pair.Key);
            }
            try { Directory.Delete(_root, true); } catch { }
        }

        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(source))
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
        }
    }
}
