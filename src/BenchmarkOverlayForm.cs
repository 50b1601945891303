/*
 * Runs the emulator's benchmark mode once for each given command, one after another, and streams
 * the results into a read-only text box on a borderless dark form. The Shown event starts the
 * loop, which awaits one emulator process at a time, parses its "Average speed" line from standard
 * output, and finishes with a summary that is shown and written to the log. The running process is
 * kept in a field that the FormClosing handler kills, and a stop flag makes the loop return once
 * the pending run comes back. The static system summary reads WMI and falls back to runtime values
 * when WMI fails.
 */
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace IV_Play
{
    /// <summary>
    /// Overlay that runs the emulator's benchmark (`"exe" command -bench seconds`) for each command in turn,
    /// shows each result as it comes and a summary at the end. Closing it stops the emulator it started.
    /// </summary>
    public class BenchmarkOverlayForm : Form
    {
        /// <summary>
        /// Captures the number after "Average speed:", e.g. "Average speed: 245.31%" yields 245.31,
        /// later parsed with the invariant culture so the dot is always the decimal point.
        /// </summary>
        private static readonly Regex AverageSpeedRegex = new Regex(@"Average speed:\s*([0-9.]+)%", RegexOptions.Compiled);

        private readonly string _mameExe;
        private readonly List<string> _commands;
        private readonly RichTextBox _rtb;
        /// <summary>
        /// Set only while one run's output is being read, so FormClosing has something to kill;
        /// cleared again once that run returns.
        /// </summary>
        private Process? _process; // The emulator running now
        /// <summary>
        /// Set by FormClosing and checked after each awaited run, so the loop stops writing to a
        /// form that has closed.
        /// </summary>
        private bool _stopped;

        public BenchmarkOverlayForm(string mameExe, List<string> commands)
        {
            _mameExe = mameExe;
            _commands = commands;

            Text = "Benchmark";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            Padding = new Padding(20);
            BackColor = Color.FromArgb(45, 45, 48);
            ForeColor = Color.Gainsboro;
            // KeyPreview lets the form see ESC before the focused RichTextBox takes it.
            KeyPreview = true;

            _rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = SettingsManager.info_font_color,
                Font = SettingsManager.info_font ?? new Font("Consolas", 9),
                ScrollBars = RichTextBoxScrollBars.Vertical,
                WordWrap = false
            };
            Controls.Add(_rtb);

            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    Close();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };

            // The benchmarks start only once the form is first shown; each await returns to the UI
            // thread, so AppendText is called from that thread.
            Shown += async (s, e) => await RunBenchmarksAsync();

            FormClosing += (s, e) =>
            {
                // The flag is set before the kill, so the run whose output read ends because of
                // the kill returns early in RunBenchmarksAsync instead of appending a result.
                _stopped = true;
                try
                {
                    if (_process != null && !_process.HasExited)
                    {
                        Logger.WriteToLog("[Bench] Overlay closed while running. Stopping the emulator.");
                        _process.Kill();
                    }
                }
                catch (Exception ex)
                {
                    // The process may have exited in the meantime.
                    Logger.LogDebug($"[Bench] Could not stop the emulator: {ex.Message}");
                }
            };
        }

        private void AppendText(string text)
        {
            _rtb.AppendText(text);
            // Moving the caret to the end and scrolling to it keeps the newest line in view.
            _rtb.SelectionStart = _rtb.TextLength;
            _rtb.ScrollToCaret();
        }

        private async Task RunBenchmarksAsync()
        {
            int duration = SettingsManager.benchmark_duration;
            var total = Stopwatch.StartNew();
            var speeds = new List<double>();

            AppendText(GetSystemSummary(true));
            AppendText($"\nBenchmark: {_commands.Count} run(s), {duration} emulated seconds each. Press ESC to stop.\n\n");

            for (int i = 0; i < _commands.Count; i++)
            {
                string command = _commands[i];
                // The command is padded to 30 characters and no newline is written, so the result
                // lands on the same line in an aligned column.
                AppendText($"[{i + 1}/{_commands.Count}] {command,-30} ");

                var (speed, exitCode) = await RunBenchmarkAsync(command, duration);
                if (_stopped) return;

                // A run with no "Average speed" line shows its exit code instead; -1 means
                // starting or reading the process threw.
                string result = speed.HasValue ? $"{speed.Value.ToString("F2", CultureInfo.InvariantCulture)}%" : $"no result (exit code {exitCode})";
                AppendText(result + "\n");
                Logger.WriteToLog($"[Bench] {command}: {result}");
                if (speed.HasValue) speeds.Add(speed.Value);
            }

            total.Stop();
            var summary = new StringBuilder();
            summary.AppendLine();
            summary.AppendLine("====== Summary ======");
            summary.AppendLine($"Completed     : {speeds.Count} of {_commands.Count}");
            // The average covers only runs that gave a speed, e.g. 200 and 300 give 250.00%; with
            // none the line is left out, since Average throws on an empty list.
            if (speeds.Count > 0)
                summary.AppendLine($"Average speed : {speeds.Average().ToString("F2", CultureInfo.InvariantCulture)}%");
            // The colons are escaped because they are literals in a TimeSpan custom format.
            summary.AppendLine($"Total time    : {total.Elapsed:hh\\:mm\\:ss}");
            summary.AppendLine("(Press ESC to close)");
            AppendText(summary.ToString());
            Logger.WriteToLogRaw("\r\n--- BENCHMARK SUMMARY ---\r\n" + summary);
        }

        /// <summary>
        /// Runs one benchmark and reads the "Average speed: N%" line the emulator prints.
        /// </summary>
        private async Task<(double? Speed, int ExitCode)> RunBenchmarkAsync(string command, int duration)
        {
            // The working directory is the executable's own folder, so relative paths the emulator
            // uses resolve there; only standard output is redirected.
            var psi = new ProcessStartInfo
            {
                FileName = _mameExe,
                Arguments = $"{command} -bench {duration}",
                WorkingDirectory = Path.GetDirectoryName(_mameExe)!,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };

            try
            {
                using (var process = Process.Start(psi)!)
                {
                    _process = process;
                    // Reading all output before waiting keeps the child from blocking on a full
                    // pipe; the read ends when the process exits or is killed.
                    string output = await process.StandardOutput.ReadToEndAsync();
                    // WaitForExit blocks, so it runs on a pool thread to keep the UI responsive.
                    await Task.Run(() => process.WaitForExit());
                    _process = null;

                    var match = AverageSpeedRegex.Match(output);
                    // A missing match gives a null speed rather than an error.
                    double? speed = match.Success ? double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
                    return (speed, process.ExitCode);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed start, yields (null, -1) and is logged rather
                // than stopping the remaining runs.
                _process = null;
                Logger.WriteToLog($"[Bench] Benchmark of '{command}' failed: {ex.Message}");
                return (null, -1);
            }
        }

        /// <summary>
        /// The machine's CPU, cores, memory, OS and display as text. WMI is used where there is one;
        /// otherwise what the runtime itself knows.
        /// </summary>
        /// <param name="forOverlay">Leaves out the heading line, which only the log needs.</param>
        public static string GetSystemSummary(bool forOverlay)
        {
            // If WMI throws, all three stay null and each line below uses its fallback.
            string? cpu = null, memory = null, gpu = null;
            try
            {
                (cpu, memory, gpu) = QueryWmi();
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"[Bench] WMI not available: {ex.Message}");
            }

            var screen = Screen.PrimaryScreen;
            var sb = new StringBuilder();
            if (!forOverlay) sb.AppendLine("--- System Information ---");
            // The CPU name falls back to the PROCESSOR_IDENTIFIER environment variable, then to
            // "Unknown".
            sb.AppendLine($"CPU     : {cpu ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Unknown"}");
            sb.AppendLine($"Cores   : {Environment.ProcessorCount}");
            sb.AppendLine($"Memory  : {memory ?? "Unknown"}");
            sb.AppendLine($"OS      : {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})");
            // The GPU name is prefixed only when WMI found one; the resolution and colour depth
            // come from the primary screen.
            sb.AppendLine($"Display : {(gpu != null ? gpu + ", " : "")}{screen.Bounds.Width}x{screen.Bounds.Height}, {screen.BitsPerPixel}-bit");
            return sb.ToString();
        }

        // Kept apart so that a runtime without System.Management fails in the caller's try.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static (string? Cpu, string? Memory, string? Gpu) QueryWmi()
        {
            // Returns the trimmed property of the first object the query yields, or null when it
            // yields none or the property is null.
            string? Query(string wmiClass, string property)
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // Returning inside the loop reads only the first object; the using
                        // disposes it on the way out.
                        using (obj) return obj[property]?.ToString()?.Trim();
                    }
                }
                return null;
            }

            string? bytes = Query("Win32_ComputerSystem", "TotalPhysicalMemory");
            // Total bytes become GB, e.g. 17179869184 / 1073741824 gives "16.0 GB".
            string? memory = bytes != null ? $"{ulong.Parse(bytes) / (1024.0 * 1024 * 1024):F1} GB" : null;
            return (Query("Win32_Processor", "Name"), memory, Query("Win32_VideoController", "Name"));
        }
    }
}
