// Stand-in for the emulator, a host program that the front end runs as MAME_EXE. The real
// emulator can't be had here, so this small console program answers the calls the front end makes
// of it, from the data folder that the build copies beside it, and nothing else:
//   -listxml                              prints listxml.xml (the <mame> catalogue) to stdout.
//   <launch line>                         "name", "system \"software\"" or
//                                         "system required -iface \"software\"", with other
//                                         switches: appends the line to launch.log, checks the
//                                         machine and software are in the data, stays running a
//                                         short while and exits 0. -record "x" writes inp/x.inp,
//                                         -playback "x" needs it. A machine named in missing.txt
//                                         has no ROMs here: it writes "... NOT FOUND" lines and
//                                         "Fatal error:" to stderr and exits 2, as the emulator does.
//   <machine or launch line> -bench N     does the work of N emulated seconds (one pass over each
//                                         screen per frame, at the screen's refresh rate),
//                                         measures it and prints "Average speed: X% (N seconds)".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace StandInEmulator
{
    internal static class Program
    {
        // The emulator's exit codes for the cases answered here.
        private const int ExitMissingFiles = 2;
        private const int ExitFatalError = 3;
        private const int ExitNoSuchSystem = 5;
        private const int ExitInvalidConfig = 6;

        // How long a launched "game" keeps running, so the front end sees it running.
        private const int RunMilliseconds = 2500;

        // Switches that take a value, so the value is not read as the system or software name.
        // Media switches (-cart, -cass, ...) come from the machine's devices instead.
        private static readonly HashSet<string> ValueSwitches = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "record", "playback", "bench", "str", "seconds_to_run", "snapname", "statename", "state",
            "rompath", "hashpath", "samplepath", "artpath", "ctrlrpath", "inipath", "cheatpath",
            "cfg_directory", "nvram_directory", "input_directory", "state_directory", "snapshot_directory",
            "video", "sound", "effect", "prescale", "resolution", "view", "speed", "frameskip", "numscreens",
            "bgfx_backend", "bgfx_screen_chains", "bgfx_shadow_mask", "bios", "ramsize", "ctrlr",
            "keyboardprovider", "mouseprovider", "lightgunprovider", "joystickprovider", "uimodekey"
        };

        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        private static int Main(string[] args)
        {
            if (args.Any(a => a.Equals("-listxml", StringComparison.OrdinalIgnoreCase)))
            {
                return ListXml();
            }

            var line = LaunchLine.Parse(args, LoadCatalogue());
            if (line.Bench == null)
            {
                // The line is logged before it is checked, so a failed launch shows in the log too.
                AppendToLog(line.Text);
            }

            int error = Check(line);
            if (error != 0)
            {
                return error;
            }

            if (line.Bench != null)
            {
                return Benchmark(line.Machine, line.Bench);
            }

            if (line.Playback != null)
            {
                error = CheckPlayback(line.Machine, line.Playback);
                if (error != 0)
                {
                    return error;
                }
            }
            else if (line.Record != null)
            {
                WriteRecording(line.Machine, line.Record);
            }

            Thread.Sleep(RunMilliseconds);
            return 0;
        }

        /// <summary>
        /// Copies the catalogue to stdout as it is stored (UTF-8).
        /// </summary>
        private static int ListXml()
        {
            string path = Path.Combine(BaseDir, "listxml.xml");
            if (!File.Exists(path))
            {
                Console.Error.WriteLine("Fatal error: " + path + " NOT FOUND");
                return ExitFatalError;
            }

            using (var stdout = Console.OpenStandardOutput())
            using (var file = File.OpenRead(path))
            {
                file.CopyTo(stdout);
            }
            return 0;
        }

        private static XElement LoadCatalogue()
        {
            return LoadXml(Path.Combine(BaseDir, "listxml.xml"));
        }

        /// <summary>
        /// Loads a data file; the catalogue and the software lists carry a DOCTYPE, which is skipped.
        /// </summary>
        private static XElement LoadXml(string path)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
            using (var reader = XmlReader.Create(path, settings))
            {
                return XDocument.Load(reader).Root;
            }
        }

        /// <summary>
        /// Returns 0 when the machine can run, else writes the emulator's error lines to stderr and
        /// returns its exit code.
        /// </summary>
        private static int Check(LaunchLine line)
        {
            if (line.Machine == null || (string)line.Machine.Attribute("runnable") == "no")
            {
                Console.Error.WriteLine(line.SystemName == null ? "Error: no system given" : $"Unknown system '{line.SystemName}'");
                return ExitNoSuchSystem;
            }

            foreach (string software in line.Software)
            {
                if (FindSoftware(line.Machine, software) == null)
                {
                    Console.Error.WriteLine($"Error: software '{software}' is not in the software list(s) of '{line.SystemName}'");
                    return ExitInvalidConfig;
                }
            }

            if (line.Bench != null && !int.TryParse(line.Bench, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            {
                Console.Error.WriteLine($"Error: invalid value '{line.Bench}' for -bench");
                return ExitInvalidConfig;
            }

            if (HasMissingRoms(line.SystemName))
            {
                WriteMissingRoms(line.Machine);
                return ExitMissingFiles;
            }
            return 0;
        }

        /// <summary>
        /// Finds a software item by name ("smb" or "nes:smb") in the lists the machine names.
        /// </summary>
        private static XElement FindSoftware(XElement machine, string software)
        {
            string list = null;
            int colon = software.IndexOf(':');
            if (colon > 0)
            {
                list = software.Substring(0, colon);
                software = software.Substring(colon + 1);
            }

            foreach (var softwareList in machine.Elements("softwarelist"))
            {
                string name = (string)softwareList.Attribute("name");
                string path = Path.Combine(BaseDir, "hash", name + ".xml");
                if ((list != null && list != name) || !File.Exists(path))
                {
                    continue;
                }

                var item = LoadXml(path).Elements("software").FirstOrDefault(s => (string)s.Attribute("name") == software);
                if (item != null)
                {
                    return item;
                }
            }
            return null;
        }

        private static bool HasMissingRoms(string machineName)
        {
            string path = Path.Combine(BaseDir, "missing.txt");
            return File.Exists(path) && File.ReadAllLines(path)
                .Select(l => l.Trim())
                .Any(l => l.Length > 0 && !l.StartsWith("#") && l.Equals(machineName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Writes one "NOT FOUND" line per ROM and disk of the machine, then the fatal error, the
        /// way the emulator reports a set it can't find. The output stays well under 4 KB.
        /// </summary>
        private static void WriteMissingRoms(XElement machine)
        {
            string name = (string)machine.Attribute("name");
            string parent = (string)machine.Attribute("romof");
            string triedIn = parent == null ? name : name + " " + parent;
            foreach (var rom in machine.Elements("rom").Take(20))
            {
                Console.Error.WriteLine($"{(string)rom.Attribute("name")} NOT FOUND (tried in {triedIn})");
            }
            foreach (var disk in machine.Elements("disk").Take(4))
            {
                Console.Error.WriteLine($"{(string)disk.Attribute("name")}.chd NOT FOUND");
            }
            Console.Error.WriteLine($"{name} NOT FOUND");
            Console.Error.WriteLine("Fatal error: Required files are missing, the machine cannot be run.");
        }

        /// <summary>
        /// Appends the line to launch.log beside the exe. Several instances may write at once.
        /// </summary>
        private static void AppendToLog(string text)
        {
            string path = Path.Combine(BaseDir, "launch.log");
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    {
                        writer.WriteLine(text);
                    }
                    return;
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// The emulator adds ".inp" to the name and keeps the file in inp/ beside itself.
        /// </summary>
        private static string InputFilePath(string name)
        {
            if (!name.EndsWith(".inp", StringComparison.OrdinalIgnoreCase))
            {
                name += ".inp";
            }
            return Path.Combine(BaseDir, "inp", name);
        }

        private static void WriteRecording(XElement machine, string name)
        {
            string path = InputFilePath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The header names the machine, so a playback can tell whose input it holds.
            File.WriteAllText(path, "INP " + (string)machine.Attribute("name") + "\n", Encoding.ASCII);
        }

        private static int CheckPlayback(XElement machine, string name)
        {
            string path = InputFilePath(name);
            if (!File.Exists(path))
            {
                Console.Error.WriteLine($"Fatal error: Failed to open file {Path.GetFileName(path)} for playback");
                return ExitFatalError;
            }

            string header = File.ReadAllText(path, Encoding.ASCII).Split('\n')[0];
            string recorded = header.StartsWith("INP ") ? header.Substring(4).Trim() : "";
            string current = (string)machine.Attribute("name");
            if (recorded != current)
            {
                Console.Error.WriteLine($"Fatal error: Input file is for machine '{recorded}', not for current machine '{current}'");
                return ExitFatalError;
            }
            return 0;
        }

        /// <summary>
        /// Runs the requested emulated seconds as frames at each screen's refresh rate. A frame is
        /// one pass over every pixel of every screen, each pixel mixed from the machine's data, so
        /// bigger and more screens cost more. Speed is emulated time over the measured wall time.
        /// </summary>
        private static int Benchmark(XElement machine, string secondsText)
        {
            int seconds = int.Parse(secondsText, CultureInfo.InvariantCulture);

            byte[] data = Encoding.UTF8.GetBytes(machine.ToString());
            var rom = new byte[4096];
            for (int i = 0; i < rom.Length; i++)
            {
                rom[i] = data[i % data.Length];
            }

            var screens = machine.Elements("display").Select(d => new
            {
                // A vector screen has no pixel size; it is drawn as 400x300.
                Width = (int?)d.Attribute("width") ?? 400,
                Height = (int?)d.Attribute("height") ?? 300,
                Refresh = double.Parse((string)d.Attribute("refresh") ?? "60", CultureInfo.InvariantCulture)
            }).ToList();
            if (screens.Count == 0)
            {
                screens.Add(new { Width = 256, Height = 224, Refresh = 60.0 });
            }

            int frames = (int)Math.Round(seconds * screens[0].Refresh);
            uint hash = 2166136261;
            var stopwatch = Stopwatch.StartNew();
            for (int frame = 0; frame < frames; frame++)
            {
                foreach (var screen in screens)
                {
                    for (int y = 0; y < screen.Height; y++)
                    {
                        int offset = (frame + y * screen.Width) & 4095;
                        // Two pixels per step, each from a byte of the machine's data.
                        for (int x = 0; x < screen.Width; x += 2)
                        {
                            hash = (hash ^ (uint)(rom[(offset + x) & 4095] | rom[(offset + x + 1) & 4095] << 8)) * 16777619;
                        }
                    }
                }
            }
            stopwatch.Stop();

            double wall = Math.Max(stopwatch.Elapsed.TotalSeconds, 1e-6);
            double speed = seconds / wall * 100;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Average speed: {0:F2}% ({1} seconds)", speed, seconds));
            // The result of the work is kept, so that none of it can be left out.
            GC.KeepAlive(hash);
            return 0;
        }

        /// <summary>
        /// A launch line split into the machine, its software and the switches the stand-in reads.
        /// </summary>
        private sealed class LaunchLine
        {
            public string SystemName;
            public XElement Machine;
            public readonly List<string> Software = new List<string>();
            public string Record;
            public string Playback;
            public string Bench;
            public string Text;

            /// <summary>
            /// The first word that is not a switch or a switch's value is the system; later words
            /// and the values of the machine's media switches are software. Mono splits the line
            /// before the program starts, so Text puts the line back together with the quotes the
            /// front end writes: around the software loaded and the -record/-playback names.
            /// </summary>
            public static LaunchLine Parse(string[] args, XElement catalogue)
            {
                var line = new LaunchLine();
                var words = new List<string>();
                var quoted = new HashSet<int>();
                int lastSoftware = -1;
                bool mediaSoftware = false;

                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i];
                    words.Add(arg);
                    if (arg.Length > 1 && arg[0] == '-')
                    {
                        string name = arg.Substring(1);
                        bool isMedia = line.Machine != null && line.Machine.Elements("device")
                            .SelectMany(d => d.Elements("instance"))
                            .Any(n => name.Equals((string)n.Attribute("briefname"), StringComparison.OrdinalIgnoreCase)
                                   || name.Equals((string)n.Attribute("name"), StringComparison.OrdinalIgnoreCase));
                        if ((isMedia || ValueSwitches.Contains(name)) && i + 1 < args.Length)
                        {
                            string value = args[++i];
                            words.Add(value);
                            if (isMedia)
                            {
                                line.Software.Add(value);
                                lastSoftware = words.Count - 1;
                                mediaSoftware = true;
                            }
                            else if (name.Equals("record", StringComparison.OrdinalIgnoreCase))
                            {
                                line.Record = value;
                                quoted.Add(words.Count - 1);
                            }
                            else if (name.Equals("playback", StringComparison.OrdinalIgnoreCase))
                            {
                                line.Playback = value;
                                quoted.Add(words.Count - 1);
                            }
                            else if (name.Equals("bench", StringComparison.OrdinalIgnoreCase))
                            {
                                line.Bench = value;
                            }
                        }
                    }
                    else if (line.SystemName == null)
                    {
                        line.SystemName = arg;
                        line.Machine = catalogue.Elements("machine").FirstOrDefault(m => (string)m.Attribute("name") == arg);
                    }
                    else
                    {
                        line.Software.Add(arg);
                        if (!mediaSoftware)
                        {
                            lastSoftware = words.Count - 1;
                        }
                    }
                }

                if (lastSoftware >= 0)
                {
                    quoted.Add(lastSoftware);
                }
                line.Text = string.Join(" ", words.Select((w, i) => quoted.Contains(i) || w.Length == 0 || w.Any(char.IsWhiteSpace) ? "\"" + w + "\"" : w));
                return line;
            }
        }
    }
}
