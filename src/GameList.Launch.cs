using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using IV_Play.Classes;
using IV_Play.Data.Models;

namespace IV_Play
{
    public partial class GameList : UserControl
    {
        /// <summary>
        /// Launches the selected item launchCount times, or opens its family or software list
        /// instead. Family groups and plain machines with a software list (no Shift, no SystemName,
        /// not already in the softlist view) are redirected before any launch checks run, so the
        /// visibility and executable checks never apply to them.
        /// </summary>
        private async void StartGame(int launchCount)
        {
            LogDebug($"StartGame() called for game: '{SelectedGame?.Name ?? "null"}' with launchCount: {launchCount}");

            if (SelectedGame != null && SelectedGame.IsFamilyGroup)
            {
                LogDebug($"[StartGame] Intercepted Family Group: {SelectedGame.FamilyKey}. Entering Drill-Down.");
                await EnterFamilyView(SelectedGame);
                return;
            }

            // Holding Shift skips the software list and launches the machine itself.
            bool isShiftPressed = (Control.ModifierKeys & Keys.Shift) == Keys.Shift;

            // A software list cannot be entered more than once, so a multi-launch request on such
            // a machine falls back to a single launch, which the next check then turns into
            // opening the list.
            if (launchCount > 1 && !IsInSoftlistView && SelectedGame != null &&
                !SelectedGame.IsArcadeGame && SelectedGame.HasSoftList && !isShiftPressed && string.IsNullOrEmpty(SelectedGame.SystemName))
            {
                ShowToast("Multi-launch is not supported for entering a software list.", Color.OrangeRed);
                launchCount = 1;
            }

            if (launchCount == 1 && !IsInSoftlistView && SelectedGame != null &&
                !SelectedGame.IsArcadeGame && SelectedGame.HasSoftList && !isShiftPressed && string.IsNullOrEmpty(SelectedGame.SystemName))
            {
                EnterSoftlistView(SelectedGame);
                return;
            }

            LogDebug("StartGame: Is not a softlist machine or multi-launch is requested. Proceeding to launch machine.");

            if (SelectedGame == null || Parent == null || !Parent.Visible)
            {
                LogDebug("StartGame() aborted: SelectedGame is null or parent is not visible.");
                return;
            }

            if (launchCount > 1 && !SettingsManager.AllowConcurrentInstances)
            {
                ShowToast("Multi-launch is disabled (AllowConcurrentInstances=false).", Color.OrangeRed);
                Logger.WriteToLog($"[ProcMgr] Multi-launch prevented for game={SelectedGame.Name}. Concurrent instances disabled.");
                return;
            }

            (TopLevelControl as MainForm)?.NotifyGameLaunching();

            // Run the launch process in a loop
            // Use the SettingsManager directly
            string mameExePath = SettingsManager.MAME_EXE;
            // GetDirectoryName returns null or empty for an empty or root path, which the
            // following check rejects along with a missing file.
            string mameWorkingDir = Path.GetDirectoryName(mameExePath);

            if (string.IsNullOrEmpty(mameExePath) || !File.Exists(mameExePath) ||
                string.IsNullOrEmpty(mameWorkingDir) || !Directory.Exists(mameWorkingDir))
            {
                MessageBox.Show($"MAME executable or its directory not found. Please check your settings.\nPath: {mameExePath}",
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.WriteToLog($"Launch Error: MAME executable or working directory not found. Path: {mameExePath}");
                return;
            }

            List<ActiveMameProcess> launchedProcesses = new List<ActiveMameProcess>();

            for (int i = 0; i < launchCount; i++)
            {
                string finalArguments = "";
                string recordSnapshot = null;
                string playbackName = null;

                if (SettingsManager.record_player)
                {
                    LogDebug("[RecordPlayer] Feature is enabled.");

                    // Use the same name for snapshot and record to ensure they are linked.
                    // MAME automatically appends ".inp" to the record/playback filename.
                    string baseName = SelectedGame.Name;
                    // Software items are named as system_software, so the same title on two
                    // systems does not share one input file.
                    if (IsInSoftlistView || !string.IsNullOrEmpty(SelectedGame.SystemName))
                    {
                        // For softlist items, the file is usually "system_softwareName"
                        baseName = $"{SelectedGame.ParentSystemName}_{SelectedGame.Name}";
                    }
                    playbackName = baseName;
                    recordSnapshot = playbackName;

                    // Check for both forms of naming combined name from current code for checking
                    string expectedPlaybackPath = Path.Combine(mameWorkingDir, "inp", $"{playbackName}.inp");
                    // Both the path with ".inp" and the bare name are checked, since either may
                    // exist in the inp folder.
                    string pathWithoutExt = Path.Combine(mameWorkingDir, "inp", playbackName);

                    bool isControlPressed = (Control.ModifierKeys & Keys.Control) == Keys.Control;
                    // Playback is only offered to the first instance and only while Control is
                    // held; every other instance records.
                    if (i == 0 && isControlPressed)
                    {
                        LogDebug($"[RecordPlayer] Control key pressed: {isControlPressed}");
                        LogDebug($"[RecordPlayer] Checking for playback file at: {expectedPlaybackPath}");
                        LogDebug($"[RecordPlayer] OR at: {pathWithoutExt}");

                        if (File.Exists(expectedPlaybackPath) || File.Exists(pathWithoutExt))
                        {
                            LogDebug("[RecordPlayer] Playback file found. Setting -playback argument.");
                            // MAME automatically appends .inp
                            finalArguments = $"-playback \"{playbackName}\"";
                            // When playing back, clear the playbackName so it is not passed on to the launch.
                            playbackName = null;
                        }
                        else
                        {
                            LogDebug("[RecordPlayer] Playback file not found. Launching normally (will record).");
                        }
                    }

                    // Only build the -record argument if we are NOT playing back
                    if (string.IsNullOrEmpty(finalArguments))
                    {
                        // For multi-launch, we MUST use unique names to avoid file lock conflicts
                        if (launchCount > 1)
                        {
                            // Milliseconds are included because all instances of one multi-launch
                            // start within the same second; the instance number keeps the names
                            // distinct even then, e.g. "pacman-20240101-120000-123-inst2".
                            string uniqueStamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
                            recordSnapshot = $"{playbackName}-{uniqueStamp}-inst{i + 1}";
                            LogDebug($"[RecordPlayer] Multi-launching. Appending unique name: {recordSnapshot}");
                        }
                        else if (MameProcessManager.IsRecordingNameActive(playbackName))
                        {
                            // Existing single-launch logic -> append timestamp
                            string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                            // A plain timestamp suffices here because only one instance is started
                            // and it only clashes with an already running recording of the same
                            // name.
                            recordSnapshot = $"{playbackName}-{timestamp}";
                            LogDebug($"[RecordPlayer] Game '{playbackName}' is already running. Appending timestamp: {recordSnapshot}");
                        }
                        else
                        {
                            LogDebug("[RecordPlayer] Setting -record argument for default launch.");
                        }

                        // MAME automatically appends .inp
                        finalArguments = $"-record \"{recordSnapshot}\"";
                    }
                }


                // Build game-specific arguments
                string gameArgs;
                // Simple logic: if we are in the softlist view, build the command directly.
                // Otherwise, use the game's own properties.
                if (IsInSoftlistView && _currentSystemProvider != null)
                {
                    // The system itself was chosen inside its own software list, so it is launched
                    // bare without any software argument.
                    if (string.IsNullOrEmpty(SelectedGame.SystemName) && SelectedGame.Name.Equals(_currentSystemProvider.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        gameArgs = SelectedGame.Name;
                    }
                    else
                    {
                        // This logic now correctly handles software that requires media.
                        string systemName = _currentSystemProvider.Name;
                        string softwareName = SelectedGame.Name;

                        // Look up the software in our pre-built cache.
                        var softwareItem = _originalSoftwareList.FirstOrDefault(s => s.Name == softwareName);

                        // Software that needs another item in a slot passes that item after the
                        // system name, followed by the software on the slot named by the last part
                        // of its interface, e.g. interface "a_b" gives "-b".
                        string requiredMedia = softwareItem?.RequiredSoftware;

                        if (!string.IsNullOrEmpty(requiredMedia))
                        {
                            // With no interface, or one ending in "_", no switch is found and the
                            // software is passed without a slot switch.
                            string mediaSwitch = softwareItem?.Interface?.Split('_').LastOrDefault();
                            if (!string.IsNullOrEmpty(mediaSwitch))
                            {
                                // The command needs to be explicit about which media slot to use.
                                gameArgs = $"{systemName} {requiredMedia} -{mediaSwitch} \"{softwareName}\"";
                            }
                            else
                            {
                                // This is the fallback. Log this case for debugging.
                                gameArgs = $"{systemName} {requiredMedia} \"{softwareName}\"";
                                LogDebug($"[StartGame] Software '{softwareName}' requires '{requiredMedia}' but no media switch was found.");
                            }
                        }
                        else
                        {
                            // This is for software that doesn't need media (like a compilation).
                            gameArgs = $"{systemName} \"{softwareName}\"";
                        }
                    }
                }
                else if (!IsInSoftlistView && !string.IsNullOrEmpty(SelectedGame.SystemName))
                {
                    // If we are on the main list but the item has SystemName, it's a resolved softlist item
                    // We must launch it as a software item on that system.
                    string systemName = SelectedGame.ParentSystemName;
                    string softwareName = SelectedGame.Name;
                    string requiredMedia = SelectedGame.RequiredSoftware;

                    if (!string.IsNullOrEmpty(requiredMedia))
                    {
                        string mediaSwitch = SelectedGame.Interface?.Split('_').LastOrDefault();
                        if (!string.IsNullOrEmpty(mediaSwitch))
                        {
                            gameArgs = $"{systemName} {requiredMedia} -{mediaSwitch} \"{softwareName}\"";
                        }
                        else
                        {
                            gameArgs = $"{systemName} {requiredMedia} \"{softwareName}\"";
                            LogDebug($"[StartGame] (Proxy) Software '{softwareName}' requires '{requiredMedia}' but no media switch was found.");
                        }
                    }
                    else
                    {
                        gameArgs = $"{systemName} \"{softwareName}\"";
                    }
                }
                else
                {
                    // This is the standard launch for any other game.
                    gameArgs = SelectedGame.Name;
                }

                // Multi-launch audio configuration
                string audioSwitch = "";
                if (launchCount > 1)
                {
                    // Instance 1 (index 0) gets audio, all others are muted
                    audioSwitch = (i == 0) ? "-sound wasapi" : "-sound none";
                    gameArgs += $" {audioSwitch}";
                    LogDebug($"[StartGame] Instance {i + 1}: Using {audioSwitch}");
                }

                // Multi-launch: Always force windowed mode for tiling
                if (launchCount > 1)
                {
                    // Ensure standard Windows input providers are used so MAME doesn't fight over devices.
                    gameArgs += " -keyboardprovider win32 -joystickprovider dinput";

                    // Every instance of a multi-launch is windowed and not maximized so the
                    // windows can sit side by side.
                    gameArgs += $" -window -nomaximize";
                    LogDebug($"[StartGame] Instance {i + 1}: Forcing -window -nomaximize for tiling.");

                    // Explicitly handle mouse input:
                    // First instance gets mouse input (win32 provider for reliability)
                    // Subsequent instances disable mouse to prevent conflicts
                    if (i == 0)
                    {
                        gameArgs += " -mouseprovider win32";
                    }
                    else
                    {
                        gameArgs += " -nomouse";
                    }
                }

                ActiveMameProcess launchResult = MameProcessManager.LaunchGame(SelectedGame, gameArgs, finalArguments, playbackName);

                // A null result ends the loop, so instances already started keep running and later
                // ones are not started.
                if (launchResult == null)
                {
                    // Launch failed (e.g. safety block), stop multi-launching
                    if (launchCount > 1)
                    {
                        ShowToast($"Launch failed for instance {i + 1}. Stopping.", Color.OrangeRed);
                    }
                    break;
                }

                Process proc = launchResult.Process;
                // Each started process sets the running state; an instance exiting clears it once
                // no other instance still runs.
                if (proc != null)
                {
                    // Notify MainForm so it can set UI focus and play sounds
                    MainForm.Instance?.SetGameRunningState(true);

                    // Ensure state clears when the process exits
                    proc.EnableRaisingEvents = true;
                    // Exited is raised off the UI thread, so the state change is marshalled with
                    // BeginInvoke.
                    proc.Exited += (s, e) =>
                    {
                        // Ensure running state cleared when process exits
                        MainForm.Instance?.BeginInvoke(new MethodInvoker(() => { if (!MameProcessManager.IsMameRunning()) MainForm.Instance.SetGameRunningState(false); }));
                    };

                    // If process already exited quickly (rare), ensure running false
                    if (proc.HasExited)
                        MainForm.Instance?.SetGameRunningState(false);
                }

                // Processes with a null Process are still kept, so the window wait below receives
                // them as they are.
                launchedProcesses.Add(launchResult);
            }

            // If we just launched multiple games, we MUST wait for them all to be
            // fully launched (have a window handle) before we try to tile them.
            if (launchedProcesses.Count > 1)
            {
                // Wait for all processes to get their window handles concurrently
                await Task.WhenAll(launchedProcesses.Select((p, index) =>
                {
                    // Each wait runs on the thread pool so the instances are awaited together
                    // rather than one after another.
                    return Task.Run(async () =>
                    {
                        IntPtr handle = await WindowTiler.WaitForWindowHandle(p.Process);
                        if (handle != IntPtr.Zero)
                        {
                            // Prioritize the first launched window
                            if (index == 0)
                            {
                                await WindowTiler.FocusWindow(handle);
                            }
                        }
                    });
                }));

                // Bring the first launched window to the front once all are ready
                ActiveMameProcess firstProcess = launchedProcesses.FirstOrDefault();
                // The first window is focused again after all waits finish, since later windows
                // appearing may have taken the foreground after its first focus.
                if (firstProcess != null)
                {
                    IntPtr firstHandle = await WindowTiler.WaitForWindowHandle(firstProcess.Process);
                    if (firstHandle != IntPtr.Zero)
                    {
                        await WindowTiler.FocusWindow(firstHandle);
                    }
                }
            }
        }

        private struct POINT { public int X, Y; }

    }
}
