/*
 * Rebuilds MAME's machine catalogue and decides when a rebuild is needed. ShouldRebuildDatabase
 * compares the stored meta.json against the current schema constant and a fresh fingerprint of the
 * MAME executable. GetDataForRebuild gets machine data from a local XML file or from running MAME
 * with -listxml. It then de-duplicates, filters, marks favorites, builds sort and lowercase search
 * keys, and refills the static SoftlistToMachineMap and DeviceToHostMap held on DatabaseManager.
 * The MameInfo returned with the list carries the fingerprint and schema version that the next
 * ShouldRebuildDatabase call reads back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using IV_Play.Data.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

using IV_Play.Data;

namespace IV_Play.Classes
{
    public class XmlParser
    {
        /// <summary>
        /// Captured once in the constructor, so changing the debug setting later has no effect on
        /// an existing parser.
        /// </summary>
        private bool _debugMode;

        public XmlParser()
        {
            _debugMode = SettingsManager.debug_mode;
        }

        private void LogDebug(string message)
        {
            if (_debugMode)
            {
                Logger.WriteToLog("[XP] " + message);
            }
        }

        /// <summary>
        /// Returns true when the database must be rebuilt. The checks run cheapest first and the
        /// first one that fails decides: missing database or meta file, a stored schema older than
        /// DB_SCHEMA_VERSION, a mismatch in fingerprint path, size or last-write time, and then,
        /// unless the fast check is enabled, a SHA-1 mismatch. A stored schema newer than the
        /// current one does not force a rebuild.
        /// </summary>
        public bool ShouldRebuildDatabase(string dbPath)
        {
            LogDebug("Checking if database rebuild is required using fingerprint...");

            if (!File.Exists(dbPath) || !File.Exists(SettingsManager.DatabaseMetaPath))
            {
                LogDebug("Rebuild required: Database or metadata file does not exist.");
                return true;
            }

            // Any exception while reading, deserializing or fingerprinting is caught below and
            // answered with a rebuild, so it never propagates to the caller.
            try
            {
                // 1. Read stored fingerprint from meta.json
                var metaJson = File.ReadAllText(SettingsManager.DatabaseMetaPath);
                var storedInfo = System.Text.Json.JsonSerializer.Deserialize<MameInfo>(metaJson);

                // Only an older stored version triggers a rebuild here. For example, stored 22
                // against the current 23 rebuilds, while stored 23 moves on to the fingerprint
                // check.
                if (storedInfo.SchemaVersion < Constants.DB_SCHEMA_VERSION)
                {
                    LogDebug($"Rebuild required: DB schema version ({storedInfo.SchemaVersion}) is older than current app schema ({Constants.DB_SCHEMA_VERSION}).");
                    return true;
                }

                // 2. Get current fingerprint from live mame.exe
                var currentFingerprint = SettingsManager.FingerprintMame(SettingsManager.MAME_EXE);
                // A missing fingerprint on either side counts as a mismatch in the comparison
                // below, so a meta file written without one always forces a rebuild.
                var storedFingerprint = storedInfo.Fingerprint;

                // 3. Compare metadata properties
                if (storedFingerprint == null || currentFingerprint == null ||
                    storedFingerprint.Path != currentFingerprint.Path ||
                    storedFingerprint.Size != currentFingerprint.Size ||
                    storedFingerprint.LastWriteUtcTicks != currentFingerprint.LastWriteUtcTicks)
                {
                    LogDebug("Rebuild required: MAME executable path, size, or timestamp does not match stored fingerprint.");
                    return true;
                }

                // 4. Optional Deep SHA-1 Verification
                if (!SettingsManager.use_fast_fingerprint_check)
                {
                    // Compared case-insensitively, so hex digests that differ only in letter case
                    // still match. If both Sha1 values are null, string.Equals treats them as
                    // equal and no rebuild is triggered.
                    if (!string.Equals(storedFingerprint.Sha1, currentFingerprint.Sha1, StringComparison.OrdinalIgnoreCase))
                    {
                        LogDebug("Rebuild required: MAME executable SHA-1 hash does not match stored fingerprint.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug("Rebuild required: Error reading or parsing metadata file. Error: " + ex.Message);
                return true;
            }

            LogDebug("Database is up-to-date. No rebuild required.");
            return false;
        }

        /// <summary>
        /// Each non-blank line, trimmed, becomes one entry, so any header line also becomes an
        /// entry that matches no machine. Duplicates collapse, and the default comparer makes
        /// matching against machine names case-sensitive. A missing path or any read error yields
        /// an empty set, so favorites stay unset rather than failing the rebuild.
        /// </summary>
        private HashSet<string> ParseFavoritesIni(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                // If file doesn't exist, return an empty set; no favorites to load.
                return new HashSet<string>();
            }

            try
            {
                LogDebug("Parsing favorites from " + filePath);
                var lines = File.ReadAllLines(filePath, Encoding.UTF8);

                // Assuming a simple format where each line is just the machine name.
                var favorites = new HashSet<string>(
                    lines
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .Select(l => l.Trim())
                );

                LogDebug($"Found {favorites.Count} favorites in favorites.ini");
                return favorites;
            }
            catch (Exception ex)
            {
                LogDebug("Failed to parse favorites.ini: " + ex.Message);
                return new HashSet<string>();
            }
        }

        /// <summary>
        /// Produces the final machine list plus the MameInfo used to write the database. The XML
        /// read runs on a thread-pool task; everything after it runs on the caller's context and
        /// mutates DatabaseManager's static maps. An empty or failed XML read still returns a
        /// filled MameInfo with an empty list, and both maps are then left exactly as they were
        /// before the call.
        /// </summary>
        public async Task<(List<Machine> machines, MameInfo info)> GetDataForRebuild(Action<string> reportProgress)
        {
            var stopwatch = Stopwatch.StartNew();
            var rawMachines = await Task.Run(() => GetFullMachineListFromMameXml(reportProgress));
            var mameInfo = GetMameInfoFromExe();

            // Populate FavoritesTimestamp
            string favoritesFile = SettingsManager.favorites_ini;
            if (File.Exists(favoritesFile))
            {
                // Recorded only when the file exists; otherwise FavoritesTimestamp keeps its
                // default value.
                mameInfo.FavoritesTimestamp = new FileInfo(favoritesFile).LastWriteTime;
            }

            if (rawMachines == null || !rawMachines.Any())
            {
                return (new List<Machine>(), mameInfo);
            }

            // ====================================================================
            // PASS 0: DEDUPLICATE MACHINES
            // MAME's listxml can occasionally return duplicate entries for the same machine.
            // Deduplicate to prevent SQLite primary key constraint errors.
            // ====================================================================
            var machines = rawMachines
                .GroupBy(m => m.Name)
                .Select(g => g.First())
                .ToList();

            // 2. Drop devices that are not runnable; we only want the real machines.
            var validAndAvailableMachines = machines.Where(m => !(m.IsDevice == "yes" && m.Runnable == "no")).ToList();
            // GroupBy keeps groups in first-seen order and First() keeps the earliest duplicate,
            // so list order follows the XML. The filter drops only entries that are both devices
            // and non-runnable, matched against exact lowercase "yes" and "no". The full
            // de-duplicated list is still used in pass 3b to find device hosts.
            LogDebug($"Validated and de-duplicated list contains {validAndAvailableMachines.Count} machines.");

            // 3. Get favorites from the list the user provides in their favorites.ini
            var favoriteMachineNames = ParseFavoritesIni(SettingsManager.favorites_ini);
            // Holds only parent (non-clone) machines. A clone's lookup therefore succeeds only
            // when its CloneOf names a parent that survived the filter.
            var machineNameToSortableParentDesc = new Dictionary<string, string>();

            foreach (var m in validAndAvailableMachines.Where(m => string.IsNullOrEmpty(m.CloneOf)))
            {
                machineNameToSortableParentDesc[m.Name] = m.Description.ToSortableDescription();
            }

            // ====================================================================
            // MAP INITIALIZATION & PASS 1
            // Dictionaries are used for fast lookups.
            // ====================================================================
            DatabaseManager.SoftlistToMachineMap.Clear();
            DatabaseManager.DeviceToHostMap.Clear();

            // ---- PASS 1: Build a map of Slot Names to Host Machine Names ----
            LogDebug("Running pass 1: Building slot-to-host map...");
            // Case-insensitive, so slot names match device_ref names regardless of case. When
            // several machines expose the same slot name, the later machine in list order
            // overwrites the earlier one.
            var slotToMachineMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var machine in validAndAvailableMachines)
            {
                if (machine.slot != null)
                {
                    foreach (var slot in machine.slot)
                    {
                        if (!string.IsNullOrEmpty(slot.Name))
                        {
                            slotToMachineMap[slot.Name] = machine.Name;
                        }
                    }
                }
            }
            LogDebug($"Pass 1 complete. Mapped {slotToMachineMap.Count} unique slot names.");

            // ====================================================================
            // PASS 2: Perfect Matches (SoftlistToMachineMap)
            // ====================================================================
            LogDebug("Running pass 2: Mapping softlist-to-machine (perfect matches)...");
            // Runs before pass 3a so that a softlist named exactly like a machine is owned by that
            // machine; pass 3a only fills keys that are still missing.
            foreach (var machine in validAndAvailableMachines)
            {
                if (machine.SoftwareLists != null)
                {
                    foreach (var sl in machine.SoftwareLists)
                    {
                        // If Machine Name == SoftwareList Name, it's a perfect match
                        if (!string.IsNullOrEmpty(sl.Name) && !string.IsNullOrEmpty(machine.Name) && machine.Name.Equals(sl.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            DatabaseManager.SoftlistToMachineMap[sl.Name] = machine.Name;
                        }
                    }
                }
            }
            LogDebug($"Pass 2 complete. Mapped {DatabaseManager.SoftlistToMachineMap.Count} perfect parent machines.");

            // Sets favorite flag, numeric year, sort key and lowercase search fields on every kept
            // machine.
            foreach (var machine in validAndAvailableMachines)
            {
                machine.IsFavorite = favoriteMachineNames.Contains(machine.Name);
                // A year that does not parse, for example one containing a question mark, leaves
                // YearInt at 0.
                int.TryParse(machine.Year, out int year);
                machine.YearInt = year;

                string currentSortableDesc = machine.Description.ToSortableDescription();
                string combinedSort;

                // A clone whose parent is in the map gets the key "parent\nclone", so its key
                // starts with the parent's key. For example, parent key "p" and clone key "p2"
                // give "p\np2". In an ordinal sort '\n' ranks below printable characters, which
                // keeps clones directly after their parent. A clone whose parent is missing or is
                // itself a clone sorts by its own description alone.
                if (!string.IsNullOrEmpty(machine.CloneOf) && machineNameToSortableParentDesc.TryGetValue(machine.CloneOf, out var parentSortableDesc))
                {
                    combinedSort = parentSortableDesc + "\n" + currentSortableDesc;
                }
                else
                {
                    combinedSort = currentSortableDesc;
                }

                machine.sortkey = combinedSort.ToLowerInvariant();

                machine.name_lower = machine.Name.ToLowerInvariant();
                machine.description_lower = machine.Description.ToLowerInvariant();
                // A null manufacturer or source file becomes an empty string, so searches on these
                // columns never see null.
                machine.Manufacturer_lower = machine.Manufacturer?.ToLowerInvariant() ?? "";
                machine.SourceFile_lower = machine.SourceFile?.ToLowerInvariant() ?? "";
            }

            // ====================================================================
            // PASS 3: Fallbacks, Device Lookups, and Device (Arcade Board) Hierarchy
            // ====================================================================
            LogDebug("Running pass 3: Mapping remaining softlists and building DeviceToHostMap...");

            // Pass 3a: Fill in SoftlistToMachineMap
            foreach (var machine in validAndAvailableMachines)
            {
                if (machine.SoftwareLists != null)
                {
                    foreach (var sl in machine.SoftwareLists)
                    {
                        // The first machine in list order that mentions a still-unmapped softlist
                        // becomes its owner; perfect matches from pass 2 are never overwritten.
                        if (!string.IsNullOrEmpty(sl.Name) && !string.IsNullOrEmpty(machine.Name) && !DatabaseManager.SoftlistToMachineMap.ContainsKey(sl.Name))
                        {
                            DatabaseManager.SoftlistToMachineMap[sl.Name] = machine.Name;
                        }
                    }
                }
            }

            // Pass 3b: Collect all child devices
            foreach (var device in machines)
            {
                // Iterates the de-duplicated list, which still includes the devices dropped from
                // the returned list, so non-runnable devices can be mapped to a host. The OR also
                // admits runnable devices and non-device machines that are not runnable.
                if (device.IsDevice == "yes" || device.Runnable == "no")
                {
                    if (device.device_ref != null || device.device != null)
                    {
                        // Only devices whose references hit a known slot name get an entry; the
                        // rest stay unmapped.
                        if (TryFindHostForDevice(device, slotToMachineMap, out var exactHostName))
                        {
                            DatabaseManager.DeviceToHostMap[device.Name] = exactHostName;
                        }
                    }
                }
            }
            LogDebug($"Pass 3 complete. SoftlistToMachineMap count: {DatabaseManager.SoftlistToMachineMap.Count}. DeviceToHostMap count: {DatabaseManager.DeviceToHostMap.Count}.");

            stopwatch.Stop();
            // The elapsed time covers the whole call, including the awaited XML read.
            StartupProfiler.AddEvent("XML Parse & Process", stopwatch.ElapsedMilliseconds);
            return (validAndAvailableMachines, mameInfo);
        }

        /// <summary>
        /// Returns the host of the first device reference whose name matches a slot name in
        /// slotToMachineMap. Top-level device_ref entries are tried before those nested under each
        /// device element, so a top-level match takes precedence. With no match the out value is
        /// null.
        /// </summary>
        private static bool TryFindHostForDevice(Machine device, Dictionary<string, string> slotToMachineMap, out string exactHostName)
        {
            if (device.device_ref != null)
            {
                foreach (var dr in device.device_ref)
                {
                    if (!string.IsNullOrEmpty(dr.Name) && slotToMachineMap.TryGetValue(dr.Name, out exactHostName))
                    {
                        return true;
                    }
                }
            }

            if (device.device != null)
            {
                foreach (var dev in device.device)
                {
                    if (dev.device_ref != null)
                    {
                        foreach (var dr in dev.device_ref)
                        {
                            if (!string.IsNullOrEmpty(dr.Name) && slotToMachineMap.TryGetValue(dr.Name, out exactHostName))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            exactHostName = null;
            return false;
        }

        /// <summary>
        /// BuildDate is the executable's last write time, not a value read from the version
        /// resource. SchemaVersion is stamped with the current constant and Fingerprint is taken
        /// the same way ShouldRebuildDatabase takes it. Once this info is saved, the next check
        /// passes until MAME or the schema changes.
        /// </summary>
        private MameInfo GetMameInfoFromExe()
        {
            var fvi = FileVersionInfo.GetVersionInfo(SettingsManager.MAME_EXE);
            return new MameInfo
            {
                Product = fvi.ProductName,
                Version = fvi.ProductVersion,
                BuildDate = new FileInfo(SettingsManager.MAME_EXE).LastWriteTime,
                SchemaVersion = Constants.DB_SCHEMA_VERSION,
                Fingerprint = SettingsManager.FingerprintMame(SettingsManager.MAME_EXE)
            };
        }

        /// <summary>
        /// Returns all deserialized machines with ParseComplexFields applied, or an empty list on
        /// any failure of the live run. A fixed local XML file, when present, is used instead of
        /// launching MAME. If loading that file throws, the error is logged and the live -listxml
        /// run follows.
        /// </summary>
        private List<Machine> GetFullMachineListFromMameXml(Action<string> reportProgress)
        {
            LogDebug("Starting MAME process for -listxml streaming using XmlSerializer...");
            var allMachines = new List<Machine>();

            // --- PRIVATE FEATURE: Load from external XML file if it exists ---
            string privateXmlPath = @"c:\o\games\utils\clrmame\mame.xml";
            if (File.Exists(privateXmlPath))
            {
                LogDebug($"[Private Feature] Found local XML at '{privateXmlPath}'. Using it instead of live interrogation.");
                if (reportProgress != null) reportProgress("Loading from local mame.xml...");

                try
                {
                    using (var fileStream = new FileStream(privateXmlPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // DTDs are ignored and no resolver is set, so external entities referenced
                        // by the file are not fetched.
                        var settings = new XmlReaderSettings
                        {
                            DtdProcessing = DtdProcessing.Ignore,
                            XmlResolver = null
                        };

                        using (var reader = XmlReader.Create(fileStream, settings))
                        {
                            var serializer = new XmlSerializer(typeof(MameXml));
                            var mameData = (MameXml)serializer.Deserialize(reader);

                            // A null result leaves in place the empty list created at the start of
                            // the method.
                            if (mameData != null)
                            {
                                allMachines = mameData.Machines;
                            }
                        }
                    }

                    foreach (var machine in allMachines)
                    {
                        machine.ParseComplexFields();
                    }

                    LogDebug($"Private XML load complete. {allMachines.Count} machines parsed.");
                    if (reportProgress != null) reportProgress("XML Parse complete (Local).");
                    return allMachines;
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog($"[Private Feature] Failed to load local XML: {ex.Message}. Falling back to standard interrogation.");
                }
            }
            // --- END PRIVATE FEATURE ---

            try
            {
                // Standard output is redirected and decoded as UTF-8, and no window is shown. The
                // working directory is MAME's own folder, so relative paths resolve from there.
                var startInfo = new ProcessStartInfo(SettingsManager.MAME_EXE, "-listxml")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    WorkingDirectory = Path.GetDirectoryName(SettingsManager.MAME_EXE)
                };

                if (reportProgress != null) reportProgress("Deserializing MAME XML...");

                using (var process = Process.Start(startInfo))
                using (var outputStream = process.StandardOutput)
                {
                    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
                    // XmlSerializer reads straight from the pipe while MAME is still writing, so
                    // the XML text is never buffered whole as a string.
                    using (var reader = XmlReader.Create(outputStream, settings))
                    {
                        var serializer = new XmlSerializer(typeof(MameXml));
                        var mameData = (MameXml)serializer.Deserialize(reader);

                        if (mameData != null)
                        {
                            allMachines = mameData.Machines;
                        }
                    }
                    // Called only after the serializer has consumed standard output; waiting first
                    // could block if MAME fills the pipe buffer before exiting.
                    process.WaitForExit();

                    // The [XmlElement] and [XmlAttribute] attributes on our model classes will have
                    // already populated all the properties. We just need to run our post-processing
                    // logic to parse the summary strings back into the structured lists for the UI.
                    foreach (var machine in allMachines)
                    {
                        machine.ParseComplexFields();
                    }

                    LogDebug($"XmlSerializer parse complete. {allMachines.Count} machines parsed and complex fields populated.");
                    if (reportProgress != null) reportProgress("XML Parse complete.");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including MAME not starting, returns an empty list, which
                // GetDataForRebuild turns into an empty result.
                Logger.WriteToLog("FATAL: Failed during MAME XML deserialization with XmlSerializer.");
                Logger.WriteToLog(ex);
                if (reportProgress != null) reportProgress("Error parsing XML.");
                return new List<Machine>();
            }
            return allMachines;
        }
    }
}
