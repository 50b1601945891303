using System.Diagnostics;

namespace IV_Play.Classes
{
    /// <summary>
    /// Collects the timings of the startup steps and writes them to the log. Events added after
    /// Stop are not part of the startup and are ignored; deferred events come from the
    /// background work that finishes after the window is shown and are always kept.
    /// </summary>
    public static class StartupProfiler
    {
        private static readonly object _lock = new object();
        private static readonly List<(string Name, long Ms)> _events = new List<(string, long)>();
        private static readonly List<(string Name, long Ms)> _deferredEvents = new List<(string, long)>();
        private static bool _stopped;

        public static void AddEvent(string name, long elapsedMilliseconds)
        {
            lock (_lock)
            {
                if (_stopped) return;
                _events.Add((name, elapsedMilliseconds));
            }
        }

        public static void AddDeferredEvent(string name, long elapsedMilliseconds)
        {
            lock (_lock)
            {
                _deferredEvents.Add((name, elapsedMilliseconds));
            }
        }

        public static void Stop()
        {
            lock (_lock)
            {
                _stopped = true;
            }
        }

        /// <summary>
        /// Garbage collection counts per generation, for the performance overlay.
        /// </summary>
        public static string GetGcMetrics()
        {
            return $"GC (Gen0/1/2): {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}";
        }

        public static void LogWallClockTime(Stopwatch wallClock)
        {
            if (wallClock == null) return;
            Logger.WriteToLog($"[Profiler] Wall clock time from launch to settled UI: {wallClock.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Writes the recorded events to the log; log_report_format 2 draws a bar per event,
        /// any other value gives the table.
        /// </summary>
        public static void SummarizeAndLog()
        {
            List<(string Name, long Ms)> events;
            List<(string Name, long Ms)> deferred;
            lock (_lock)
            {
                events = _events.ToList();
                deferred = _deferredEvents.ToList();
            }

            Logger.WriteToLog($"[Profiler] Startup summary: {events.Count} events, {events.Sum(e => e.Ms)} ms; {deferred.Count} deferred events, {deferred.Sum(e => e.Ms)} ms.");
            WriteSection("Startup", events);
            WriteSection("Deferred", deferred);
        }

        private static void WriteSection(string title, List<(string Name, long Ms)> events)
        {
            if (events.Count == 0) return;
            int nameWidth = events.Max(e => e.Name.Length);
            long longest = Math.Max(1, events.Max(e => e.Ms));

            Logger.WriteToLogRaw($"--- {title} ---");
            foreach (var (name, ms) in events)
            {
                if (SettingsManager.log_report_format == 2)
                {
                    // Bars are scaled to the longest event, at most 40 characters.
                    Logger.WriteToLogRaw($"{name.PadRight(nameWidth)} | {new string('#', (int)(ms * 40 / longest))} {ms} ms");
                }
                else
                {
                    Logger.WriteToLogRaw($"{name.PadRight(nameWidth)} | {ms,8} ms");
                }
            }
        }
    }
}
