using IV_Play.Classes;
using IV_Play.Data;
using System.Diagnostics;

namespace IV_Play
{
    public static class Program
    {
        /// <summary>
        /// The main window, for code that has no reference to it (logger, process manager, BVT).
        /// </summary>
        public static Form MainForm;

        /// <summary>
        /// Runs from the first line of Main; the startup profiler logs it once startup has settled.
        /// </summary>
        public static Stopwatch WallClockProfiler;

        /// <summary>
        /// True while a factory reset runs, so MainForm_FormClosing does not save the old settings
        /// over the reset ones.
        /// </summary>
        public static bool IsPerformingReset { get; private set; }

        [STAThread]
        static void Main()
        {
            WallClockProfiler = Stopwatch.StartNew();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Settings first: they give the data folder that the log is written to.
            SettingsManager.ReloadFromFile();
            Logger.Start();
            Application.AddMessageFilter(new BeepSuppressor());

            // Without an emulator there is nothing to list, so one is paired first, as F4 does.
            if (!SettingsManager.MameExeFound())
            {
                using (var openFileDialog = new OpenFileDialog())
                {
                    openFileDialog.Title = "Select MAME Executable";
                    openFileDialog.Filter = "MAME Executables (*.exe)|*.exe|All Files (*.*)|*.*";
                    openFileDialog.RestoreDirectory = true;

                    if (openFileDialog.ShowDialog() != DialogResult.OK)
                    {
                        Logger.WriteToLog("[Program] No MAME executable selected. Exiting.");
                        Logger.Stop();
                        return;
                    }

                    string newMameExe = openFileDialog.FileName;
                    Logger.WriteToLog($"[Program] User paired MAME executable: {newMameExe}");
                    SettingsManager.MAME_EXE = newMameExe;
                    SettingsManager.SetPaths(Path.GetDirectoryName(newMameExe)!, true);
                    SettingsManager.WriteSettingsToFile();
                }
            }

            SettingsManager.ApplyInitialRandomTheme();

            // Any of the three sends MainForm down the cold start path.
            bool needsRebuild = new XmlParser().ShouldRebuildDatabase(SettingsManager.DatabasePath);
            bool needsSoftlistIndexRebuild = !DatabaseManager.Instance.LoadSoftlistIndexCache();
            bool needsAssetRebuild;
            using (var cacheValidator = new AssetCache())
            {
                needsAssetRebuild = !cacheValidator.IsCacheValid(SettingsManager.icons_directory);
            }
            Logger.WriteToLog($"[Program] Rebuild needed: Database={needsRebuild}, Softlists={needsSoftlistIndexRebuild}, Assets={needsAssetRebuild}");

            // The splash runs on a UI thread of its own, so it keeps painting while this thread
            // is busy loading; MainForm closes it through its Invoke when the list is ready.
            // Mono posts the await continuations of every Windows Forms thread to the thread that
            // made the first WindowsFormsSynchronizationContext: that must be this one.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            SplashForm splash = null;
            using (var splashShown = new ManualResetEventSlim())
            {
                var splashThread = new Thread(() =>
                {
                    splash = new SplashForm();
                    splash.Shown += (s, e) => splashShown.Set();
                    Application.Run(splash);
                });
                splashThread.SetApartmentState(ApartmentState.STA);
                splashThread.IsBackground = true;
                splashThread.Start();
                splashShown.Wait();
            }

            MainForm = new MainForm(splash, needsRebuild, needsAssetRebuild, needsSoftlistIndexRebuild);
            Application.Run(MainForm);
        }

        /// <summary>
        /// Factory reset (F8), after MainForm has asked for confirmation: the settings go back to
        /// their defaults, the caches are deleted, favourites and custom lists stay, and the
        /// program starts again.
        /// </summary>
        public static void InitiateFactoryReset()
        {
            Logger.WriteToLog("[Program] Factory reset started.");
            IsPerformingReset = true;

            // ResetToDefaults keeps the emulator pairing, so the new start needs no dialog.
            SettingsManager.ResetToDefaults(MainForm);
            SettingsManager.WriteSettingsToFile();

            // The open archives are released before their caches go.
            ArchiveProvider.Instance.Dispose();

            // The caches are this program's files in its data folder, all named "IV-Play.*".
            // Favorites.ini and the custom lists sit beside the program and are not touched.
            foreach (string file in Directory.GetFiles(SettingsManager.IVPlayDir, "IV-Play.*"))
            {
                if (string.Equals(file, Logger.LogFilePath, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog($"[Program] Factory reset could not delete '{file}': {ex.Message}");
                }
            }
            Logger.WriteToLog("[Program] Factory reset done. Restarting.");
            Logger.Stop();

            // Application.Restart does not work under Mono, so the same program is started again:
            // through the runtime that runs this one when that is Mono, directly otherwise.
            string exePath = Application.ExecutablePath;
            if (Type.GetType("Mono.Runtime") != null)
            {
                Process.Start(Process.GetCurrentProcess().MainModule.FileName, $"\"{exePath}\"");
            }
            else
            {
                Process.Start(exePath);
            }
            Application.Exit();
        }
    }
}
