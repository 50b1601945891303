/*
 * Audits snapshot and icon images against the machine list. It reads which image names exist in
 * the snap and icon archives, works out from the machines which names should have images and which
 * should be kept, and reports images that are missing and images with no matching machine.
 * RunAudit runs the steps in a fixed order because CompareSets reads the sets that
 * LoadExistingAssets and BuildMachineSets leave in the private fields. The missing names are then
 * written into a section of the custom INI file, and the run is timed and logged.
 */
using System.Diagnostics;
using IV_Play.Data;
using IV_Play.Data.Models;

namespace IV_Play.Classes
{
    public class AssetAuditor
    {
        private readonly string _snapPath;
        private readonly string _iconPath;
        private readonly string _customIniFile;
        private readonly ArchiveProvider _archiveProvider = ArchiveProvider.Instance;
        
        // Sets
        private HashSet<string> _existingSnaps;
        private HashSet<string> _existingIcons;
        /// <summary>
        /// BuildMachineSets rebuilds these on each run with case-insensitive comparison. The
        /// working set holds names that must have images. The full preserved set is wider and keeps
        /// an existing image from being counted as an orphan.
        /// </summary>
        private HashSet<string> _workingSet;
        private HashSet<string> _fullPreservedSet;
        private HashSet<string> _falseParents;
        private HashSet<string> _preservedBios;
        /// <summary>
        /// Maps each clone name to its parent name for the parent fallback in CompareSets. A later
        /// machine with the same name overwrites an earlier entry.
        /// </summary>
        private Dictionary<string, string> _cloneToParentMap;
        
        private Stopwatch _timer;

        public AssetAuditor(string snapPath, string iconPath, string customIniFile)
        {
            _snapPath = snapPath;
            _iconPath = iconPath;
            _customIniFile = customIniFile;
            _timer = new Stopwatch();
        }

        /// <summary>
        /// Throws InvalidOperationException on a null or empty list before any archive or file is
        /// touched. The returned AuditResults refers to this run's set instances, and a later run
        /// builds new sets rather than changing them.
        /// </summary>
        public AuditResults RunAudit(List<Machine> allMachines)
        {
            // Restart resets the reused stopwatch, so each DurationSeconds covers one run,
            // including the INI write.
            _timer.Restart();
            
            if (allMachines == null || !allMachines.Any())
            {
                 throw new InvalidOperationException("DatabaseManager.AllMachines is not loaded.");
            }

            LoadExistingAssets();
            BuildMachineSets(allMachines);
            AuditResults results = CompareSets();
            
            // UpdateCustomIni catches its own errors, so a failed write is only logged and the
            // results are still returned.
            UpdateCustomIni(results.MissingSnaps, results.MissingIcons);

            _timer.Stop();
            results.DurationSeconds = _timer.Elapsed.TotalSeconds;
            
            Logger.WriteToLog($"[AssetAudit] Audit Complete in {results.DurationSeconds:N2}s. " +
                              $"MissingSnaps: {results.MissingSnaps.Count}, MissingIcons: {results.MissingIcons.Count}, " +
                              $"OrphanSnaps: {results.OrphanSnaps.Count}, OrphanIcons: {results.OrphanIcons.Count}");

            return results;
        }

        private void LoadExistingAssets()
        {
            // An empty path yields an empty set, so every working machine is then reported missing
            // for that kind.
            _existingSnaps = LoadAssets(_snapPath);
            _existingIcons = LoadAssets(_iconPath);
            
            Logger.WriteToLog($"[AssetAudit] Found {_existingSnaps.Count} snaps, {_existingIcons.Count} icons.");
        }

        /// <summary>
        /// Returns archive entry names without extensions, compared case-insensitively, so foo.png
        /// and FOO.ico collapse into one entry. Entries in subfolders, readme.txt, and nested .7z
        /// or .zip archives are dropped before the extensions are stripped.
        /// </summary>
        private HashSet<string> LoadAssets(string path)
        {
            if (string.IsNullOrEmpty(path)) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            // Extract direct file name to figure out the category key (e.g. E:\...\roms\snap.7z -> snap)
            string fileName = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrEmpty(fileName))
            {
                // E.g. if SnapPath ends in '\'
                fileName = Path.GetFileName(Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar)));
            }

            // Normalize icon file names (in case someone points to icons.7z)
            if (fileName.Equals("icons", StringComparison.OrdinalIgnoreCase)) 
                fileName = "icons";
            else if (fileName.Equals("snap", StringComparison.OrdinalIgnoreCase)) 
                fileName = "snap";

            // Return all assets, mapped to remove the extension
            return _archiveProvider.EnumerateAssets(fileName)
                .Where(asset => !asset.Contains(Path.DirectorySeparatorChar, StringComparison.Ordinal) && 
                                !asset.Contains(Path.AltDirectorySeparatorChar, StringComparison.Ordinal) && 
                                !asset.Equals("readme.txt", StringComparison.OrdinalIgnoreCase) &&
                                !asset.EndsWith(".7z", StringComparison.OrdinalIgnoreCase) &&
                                !asset.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) // Exclude directory and unmapped zip files
                .Select(asset => Path.GetFileNameWithoutExtension(asset))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Two passes are needed because a parent can appear before its clones. The first pass
        /// records every clone's parent and which parents have a working clone, and only then can
        /// the second pass classify each machine. Example: a non-working, non-device root foo with
        /// a working clone foo2 goes into _falseParents rather than the working set, so its images
        /// are kept but never reported missing.
        /// </summary>
        private void BuildMachineSets(List<Machine> allMachines)
        {
            _workingSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _fullPreservedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _falseParents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _preservedBios = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _cloneToParentMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // First pass: map clones to parents and note parents with a working clone
            var parentsWithWorkingClones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var machine in allMachines)
            {
                if (!string.IsNullOrEmpty(machine.CloneOf))
                {
                    _cloneToParentMap[machine.Name] = machine.CloneOf;
                    if (machine.Working)
                    {
                        parentsWithWorkingClones.Add(machine.CloneOf);
                    }
                }
            }

            // Second pass: Build the actual sets
            foreach (var machine in allMachines)
            {
                bool isWorking = machine.Working;
                bool isClone = !string.IsNullOrEmpty(machine.CloneOf);
                // The flags are the string "yes" compared case-insensitively; any other value,
                // including null, counts as false.
                bool isDevice = string.Equals(machine.IsDevice, "yes", StringComparison.OrdinalIgnoreCase);
                bool isBios = string.Equals(machine.IsBios, "yes", StringComparison.OrdinalIgnoreCase);

                // A. Working Set (Playable root games)
                if (!isDevice && !isClone && isWorking)
                {
                    _workingSet.Add(machine.Name);
                }

                // B. Softlist machines
                if (!string.IsNullOrEmpty(machine.SoftlistNameDb))
                {
                    // Machines with a softlist name are preserved whether or not they work, but
                    // they are not added to the working set.
                    _fullPreservedSet.Add(machine.Name);
                }

                // C. Dependencies (BIOS)
                if (isBios && !isClone && isWorking)
                {
                    // _preservedBios is handed to AuditResults but is not merged into
                    // _fullPreservedSet.
                    _preservedBios.Add(machine.Name);
                }

                // D. False Parents Rule: "Machine is not a clone, is not a device, is not working, but is a parent for clone(s) that are working."
                if (!isClone && !isDevice && !isWorking && parentsWithWorkingClones.Contains(machine.Name))
                {
                    _falseParents.Add(machine.Name);
                }
            }

            // Union the working set and false parents into the full preserved set
            _fullPreservedSet.UnionWith(_workingSet);
            // After these unions the working set is a subset of the full preserved set, so no
            // existing image of a working machine is reported as an orphan.
            _fullPreservedSet.UnionWith(_falseParents);
            
            // Add explicit items from SoftlistIndex 
            if (DatabaseManager.SoftlistIndex != null)
            {
                // Names from the global softlist index are preserved too; this step is skipped
                // when the index is null.
                foreach (var item in DatabaseManager.SoftlistIndex.Values)
                {
                    _fullPreservedSet.Add(item.Name);
                }
            }

            Logger.WriteToLog($"[AssetAudit] Built sets. Working: {_workingSet.Count}, FalseParents: {_falseParents.Count}, FullPreserved: {_fullPreservedSet.Count}");
        }

        /// <summary>
        /// Missing is the working set minus existing images, and orphan is existing images minus
        /// the full preserved set. Example: working {a, b}, snaps {b, x} and preserved {a, b} give
        /// missing snaps {a} and orphan snaps {x}.
        /// </summary>
        private AuditResults CompareSets()
        {
            var results = new AuditResults
            {
                WorkingSet = _workingSet,
                FullPreservedSet = _fullPreservedSet,
                FalseParents = _falseParents,
                PreservedBios = _preservedBios,
                ExistingSnaps = _existingSnaps,
                ExistingIcons = _existingIcons,
                ExistingSnapsCount = _existingSnaps.Count,
                ExistingIconsCount = _existingIcons.Count,
            };

            // 1. Calculate Raw Missing
            results.MissingSnaps = _workingSet
                .Except(_existingSnaps, StringComparer.OrdinalIgnoreCase)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            results.MissingIcons = _workingSet
                .Except(_existingIcons, StringComparer.OrdinalIgnoreCase)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // 2. Calculate Orphans
            results.OrphanSnaps = _existingSnaps
                .Except(_fullPreservedSet, StringComparer.OrdinalIgnoreCase)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            results.OrphanIcons = _existingIcons
                .Except(_fullPreservedSet, StringComparer.OrdinalIgnoreCase)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // 3. Parent Fallback Logic (remove missing clones if their parent exists)
            int resolvedSnapsCount = 0;
            var fallbackSnaps = new List<string>();
            // Matches are collected in a list and removed afterwards because a HashSet cannot be
            // changed while it is enumerated. A name is dropped when it maps to a parent whose
            // snap exists.
            foreach (var missingSnap in results.MissingSnaps)
            {
                if (_cloneToParentMap.TryGetValue(missingSnap, out string parent) && _existingSnaps.Contains(parent))
                {
                    fallbackSnaps.Add(missingSnap);
                    resolvedSnapsCount++;
                }
            }
            results.MissingSnaps.ExceptWith(fallbackSnaps);
            Logger.WriteToLog($"[AssetAudit] Resolved {resolvedSnapsCount} missing snaps via parent fallback.");

            int resolvedIconsCount = 0;
            var fallbackIcons = new List<string>();
            // The icon fallback checks only the icon set, so a parent that has a snap but no icon
            // does not resolve a missing icon.
            foreach (var missingIcon in results.MissingIcons)
            {
                if (_cloneToParentMap.TryGetValue(missingIcon, out string parent) && _existingIcons.Contains(parent))
                {
                    fallbackIcons.Add(missingIcon);
                    resolvedIconsCount++;
                }
            }
            results.MissingIcons.ExceptWith(fallbackIcons);
            Logger.WriteToLog($"[AssetAudit] Resolved {resolvedIconsCount} missing icons via parent fallback.");

            return results;
        }

        /// <summary>
        /// Leaves at most one audit section in the file. The old section is cut out, and a new one
        /// is appended only when names are missing. The file is still written when nothing is
        /// missing, and is created empty if it did not exist.
        /// </summary>
        private void UpdateCustomIni(HashSet<string> missingSnaps, HashSet<string> missingIcons)
        {
            try
            {
                string iniContent = "";
                string sectionHeader = "[Asset Audit Results]";

                if (File.Exists(_customIniFile))
                {
                    string existingIni = File.ReadAllText(_customIniFile);
                    // The pattern targets the earlier audit section, case-insensitively, up to the
                    // next section header or the end of the file (\z: with Multiline, $ would stop
                    // at the header's own line end), so a rerun replaces it instead of adding a
                    // second header; other text is kept.
                    var rx = new System.Text.RegularExpressions.Regex(@"^\[Asset Audit Results\](\r?\n|.)*?(?=(^\[.*\])|\z)", 
                                                                      System.Text.RegularExpressions.RegexOptions.Multiline | 
                                                                      System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    iniContent = rx.Replace(existingIni, "").Trim();
                }

                // Merged case-insensitively so a name missing both kinds is listed once. Union
                // yields the snap spelling first, so snaps {a, b} and icons {B, c} give a, b, c.
                var combinedMissing = missingSnaps.Union(missingIcons, StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
                
                if (combinedMissing.Count > 0)
                {
                    var sb = new System.Text.StringBuilder();
                    if (!string.IsNullOrEmpty(iniContent))
                    {
                        // Existing content comes first, followed by a blank line, so the audit
                        // section always ends the file.
                        sb.AppendLine(iniContent);
                        sb.AppendLine();
                    }
                    sb.AppendLine(sectionHeader);

                    // Sorting gives the same order on reruns over the same data.
                    foreach (var name in combinedMissing.OrderBy(n => n))
                    {
                        sb.AppendLine(name);
                    }
                    
                    iniContent = sb.ToString();
                    Logger.WriteToLog($"[AssetAudit] Writing {combinedMissing.Count} missing assets to {_customIniFile}");
                }

                // Trim removes the newline after the last name and leaves empty content when
                // nothing remains.
                File.WriteAllText(_customIniFile, iniContent.Trim(), System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Every exception, including I/O and access errors, ends here.
                Logger.WriteToLog("[AssetAudit] Failed to update " + _customIniFile + ": " + ex.Message);
            }
        }
    }
}
