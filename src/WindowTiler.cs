using System.Diagnostics;
using System.Runtime.InteropServices;

namespace IV_Play
{
    /// <summary>
    /// Waits for the windows of emulators started together and brings one of them to the front.
    /// </summary>
    public static class WindowTiler
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        // How long an emulator gets to open its window before the wait goes on without it
        private const int WindowWaitTimeoutMs = 10000;

        /// <summary>
        /// Polls the process until it has a main window. Returns IntPtr.Zero when it has none within the
        /// time limit (as on platforms that give no window handles) or is gone.
        /// </summary>
        public static async Task<IntPtr> WaitForWindowHandle(Process process)
        {
            if (process == null) return IntPtr.Zero;

            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < WindowWaitTimeoutMs)
            {
                try
                {
                    // HasExited is not asked: it can raise Exited a second time once the process
                    // manager's Exited handler has disposed the process.
                    process.Refresh();
                    if (process.MainWindowHandle != IntPtr.Zero) return process.MainWindowHandle;
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"[Tiler] Cannot read the window of the process: {ex.Message}");
                    return IntPtr.Zero;
                }
                await Task.Delay(100);
            }

            Logger.WriteToLog($"[Tiler] No window appeared within {WindowWaitTimeoutMs} ms. Going on without it.");
            return IntPtr.Zero;
        }

        /// <summary>
        /// Brings the window to the foreground.
        /// </summary>
        public static Task FocusWindow(IntPtr handle)
        {
            try
            {
                SetForegroundWindow(handle);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                Logger.LogDebug($"[Tiler] Cannot focus the window here: {ex.Message}");
            }
            return Task.CompletedTask;
        }
    }
}
