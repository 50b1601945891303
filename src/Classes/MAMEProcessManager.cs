using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace IV_Play.Classes
{
    /// <summary>
    /// A snapshot of one launched emulator process; Pid is 0 until the process has started.
    /// </summary>
    public sealed record ActiveMameProcess
    {
        public int Pid { get; init; } // 0 = not yet started
        public string Game { get; init; }
        public DateTime StartTime { get; init; }
        public string Arguments { get; init; }
        public Process? Process { get; init; }
        public Data.Models.Game? GameListEntry { get; init; }
        public string? RecordingName { get; init; }
    }
    public static class MameProcessManager
    {
        /// <summary>
        /// Keyed by process id. The Exited handler may run on a worker thread, hence a concurrent
        /// dictionary.
        /// </summary>
        private static readonly ConcurrentDictionary<int, ActiveMameProcess> ActiveProcesses = new();

        // For detecting window flags that indicate windowed mode immediately
        private static readonly Regex _windowFlagRegex = new(@"-n?o?window\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static bool IsMameRunning()
        {
            return !ActiveProcesses.IsEmpty;
        }

        /// <summary>
        /// Returns whether a tracked MAME process is running for the given recording
        /// name. The comparison is case-insensitive.
        /// </summary>
        public static bool IsRecordingNameActive(string? recordingName)
        {
            if (string.IsNullOrEmpty(recordingName)) return false;
            return ActiveProcesses.Values.Any(p =>
                p.RecordingName != null
                && p.RecordingName.Equals(recordingName, StringComparison.OrdinalIgnoreCase));
        }




        /// <summary>
        /// Launch MAME with the specified game and arguments.
        /// </summary>
        public static ActiveMameProcess? LaunchGame(Data.Models.Game game, string gameArgument, string recordPlaybackArgument, string gameNameForRecording)
        {
            // Determine if concurrent instances are allowed and whether to force windowed mode
            bool allowConcurrentInstances = SettingsManager.AllowConcurrentInstances;
            bool forceWindowed = SettingsManager.ForceWindowedOnLaunch;
            
            // If concurrent instances are not allowed and another instance is running, prevent launch
            if (!allowConcurrentInstances && IsMameRunning())
            {
                var runningGames = string.Join(", ", ActiveProcesses.Values.Select(p => p.Game));
                Logger.WriteToLog($"[ProcMgr] Concurrent instances disabled; launch prevented for game={game.Name}. Running: {runningGames}");
                
                // Inform the user via a non-blocking toast on the main game list.
                var mainForm = Program.MainForm as MainForm;
                var gameList = mainForm?.GetGameListControl();
                gameList?.ShowToast($"MAME instance already running: {runningGames}", Color.OrangeRed);
                return null; // Return null to indicate launch failed
            }

            // Build args: user switches + game + record/playback
            string arguments = BuildArgs(
                userArgs: SettingsManager.command_line_switches ?? "",
                gameArgument: gameArgument,
                recordPlaybackArgument: recordPlaybackArgument,
                forceWindowed: forceWindowed);

            // Create process start info
            string exePath = SettingsManager.MAME_EXE;
            string workingDir = Path.GetDirectoryName(exePath)!;
            // UseShellExecute must be false to redirect stderr and get a usable Process handle.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = arguments,
                WorkingDirectory = workingDir,
                UseShellExecute = false, // Direct execution to track process
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Normal,
                RedirectStandardError = true // Redirect stderr for error detection
            };

            // Create process object
            var process = new Process
            {
                StartInfo = psi,
                EnableRaisingEvents = true
            };

            // Initialize metadata (0 = not yet started)
            ActiveMameProcess meta = new ActiveMameProcess
            {
                Pid = /* will be set after Start() */ 0,
                Game = game.Name,
                StartTime = DateTime.Now,
                Arguments = arguments,
                Process = process,
                GameListEntry = game,
                RecordingName = gameNameForRecording
            };

            // stderr is read while the process runs, so a full pipe never blocks the emulator.
            var errorOutput = new System.Text.StringBuilder();
            process.ErrorDataReceived += (sender, args) => { if (args.Data != null) lock (errorOutput) errorOutput.AppendLine(args.Data); };

            // Set up exit handler (will validate PID at exit time)
            process.Exited += (sender, args) => OnMameProcessExited(sender, meta, errorOutput);

            try
            {
                // Exited can fire only after Start, and ActiveProcesses is filled just below. The
                // exit handler takes the same lock before its removal, so a very short-lived
                // process is still added first and then removed.
                ActiveMameProcess realMeta;
                lock (ActiveProcesses)
                {
                    process.Start();
                    process.BeginErrorReadLine();

                    // Create a real meta object with the actual PID before adding
                    realMeta = meta with { Pid = process.Id };

                    // Add to tracking AFTER starting (so PID is valid)
                    if (ActiveProcesses.TryAdd(process.Id, realMeta))
                    {
                        Logger.WriteToLog($"[ProcMgr] Launching MAME: game={game.Name}, pid={process.Id}, args={arguments}");
                    }
                }

                return realMeta; // Return the real meta object
            }
            catch (Exception ex)
            {
                Logger.WriteToLog($"[ProcMgr] FATAL: MAME process failed to start for game={game.Name}. Error: {ex.Message}");
                MessageBox.Show("Error launching MAME: " + ex.Message, "Launch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                process.Dispose();
                return null;
            }
        }

        private static string BuildArgs(string userArgs, string gameArgument, string recordPlaybackArgument, bool forceWindowed)
        {
            // Combine user's switches + game + record/playback
            string combined = $"{userArgs} {gameArgument} {recordPlaybackArgument}".Trim();

            // If forceWindowed is enabled, and user hasn't typed -window or -nowindow
            // We'll automatically add -window
            if (forceWindowed && !_windowFlagRegex.IsMatch(combined))
            {
                // Trim covers the case where every other part was empty, leaving just "-window".
                combined = (combined + " -window").Trim();
            }

            return combined;
        }

        /// <summary>
        /// Runs when the process exits: it takes the captured stderr, stops tracking the process,
        /// and shows an overlay when the exit code is nonzero and stderr holds a known error
        /// marker.
        /// </summary>
        private static void OnMameProcessExited(object? sender, ActiveMameProcess meta, System.Text.StringBuilder capturedError)
        {
            var proc = (Process)sender!; // Use '!' because sender is guaranteed non-null when used

            string errorOutput = "";
            try
            {
                // WaitForExit returns once the asynchronous stderr reader has reached the end of
                // the stream, so all of the output is in the buffer.
                proc.WaitForExit();
                lock (capturedError) errorOutput = capturedError.ToString();
            }
            catch (Exception ex)
            {
                Logger.WriteToLog($"[ProcMgr] Failed to read StandardError for PID {proc.Id}: {ex.Message}");
            }

            // Remove from tracking. Use the actual process id as the key — meta.Pid may be 0
            // when the meta object was captured before Start() assigned the real PID. The lock
            // waits until LaunchGame has added the entry.
            ActiveMameProcess original;
            bool removed;
            lock (ActiveProcesses) removed = ActiveProcesses.TryRemove(proc.Id, out original);
            if (removed)
            {
                Logger.WriteToLog($"[ProcMgr] MAME exited: pid={proc.Id}, game={original.Game}, code={proc.ExitCode}");
            }
            else
            {
                original = meta; // fallback
                Logger.WriteToLog($"[ProcMgr] MAME exited (but not found in dictionary): pid={proc.Id}, game={meta.Game}, code={proc.ExitCode}");
            }

            // Check exit code and redirected error output
            if (proc.ExitCode != 0)
            {
                // Look for specific error conditions from MAME in stderr
                if (!string.IsNullOrWhiteSpace(errorOutput) &&
                    (errorOutput.Contains("NOT FOUND", StringComparison.OrdinalIgnoreCase) ||
                     errorOutput.Contains("Error:", StringComparison.OrdinalIgnoreCase) ||
                     errorOutput.Contains("Fatal error:", StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.WriteToLogRaw($"[ProcMgr] MAME PID {proc.Id} exited with code {proc.ExitCode}. Error output captured:\n{errorOutput}");

                    // Show the error overlay on the game list.
                    var mainForm = Program.MainForm as MainForm;
                    var errorGameList = mainForm?.GetGameListControl();
                    if (errorGameList != null)
                    {
                        // Exited is raised off the UI thread, so the overlay is shown through
                        // BeginInvoke when the control needs it.
                        if (errorGameList.InvokeRequired)
                        {
                            errorGameList.BeginInvoke(new Action(() =>
                                errorGameList.ShowMameErrorOverlayFromThread(errorOutput)));
                        }
                        else
                        {
                            errorGameList.ShowMameErrorOverlayFromThread(errorOutput);
                        }
                    }
                    else
                    {
                        Logger.WriteToLog("[ProcMgr] Could not find GameList control to show error overlay.");
                    }
                }
                else
                {
                     Logger.WriteToLog($"[ProcMgr] MAME PID {proc.Id} exited with code {proc.ExitCode}. No specific error output captured (or it was just launch args).");
                }
            }

            // Disposing here ends the process's life, so nothing may use proc after this point.
            proc.Dispose();
        }
    }

}
