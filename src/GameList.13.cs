using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;

namespace IV_Play
{
    public partial class GameList : UserControl
    {
        private async Task<(List<Data.Models.Game> fullList, List<Data.Models.Game> orderedList)> PopulateGameListBox(List<Data.Models.SoftlistIndexItem> softwareList, bool saveCache = true)
        {
            var fullList = new List<Data.Models.Game>();
            var orderedList = new List<Data.Models.Game>();

            var currentPlatform = settings.Launcher;
            bool hideUnavailable = settings.HideUnavailable;

            // The region is cut to its first three letters in upper case, so "Europe" becomes
            // "EUR". An empty region, or one shorter than three characters, becomes "ALL".
            string effectiveRegion = !string.IsNullOrEmpty(settings.RegionFilter) && settings.RegionFilter.Length >= 3 
                ? settings.RegionFilter.Substring(0, 3).ToUpper() 
                : "ALL";

            string actualFilter = settings.SoftwareFilter;
            bool isFullAppWindows = this.TopLevelControl is frmAlt && ((frmAlt)this.TopLevelControl).FullAppWindow;
            bool isBrowse = currentPlatform.Equals("All", StringComparison.OrdinalIgnoreCase) || settings.DisplayVertScreenshots || isFullAppWindows;

            // An item passes when its compatibility is empty or equals the region code. An "ALL"
            // region therefore keeps only items with no compatibility.
            bool IsCompatible(Data.Models.SoftlistIndexItem item)
            {
                string c = item.Compatibility;
                // With no compatibility set, the region is taken from the title, but only when
                // exactly one of PAL or NTSC appears. A title with both, or neither, stays unknown
                // and passes.
                if (string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(item.Title))
                {
                    bool hasPal = item.Title.Contains("PAL", StringComparison.OrdinalIgnoreCase);
                    bool hasNtsc = item.Title.Contains("NTSC", StringComparison.OrdinalIgnoreCase);
                    if (hasPal && !hasNtsc) c = "PAL";
                    else if (hasNtsc && !hasPal) c = "NTSC";
                }
                
                if (string.IsNullOrEmpty(c)) return true; // Global/Unknown region
                return string.Equals(c, effectiveRegion, StringComparison.OrdinalIgnoreCase);
            }

            bool showFoundSoftwareOnly = settings.ShowFoundSoftwareOnly;
            string targetSoftware = $"{settings.Info}|{settings.SoftwareFilter}";

            string filterLower = sbFilter.Text.Trim().ToLower();
            // The text "search" is treated as no filter, the same as empty.
            bool doFilter = !string.IsNullOrEmpty(filterLower) && filterLower != "search";

            var workingMachineNames = new HashSet<string>();
            var nonWorkingMachineNames = new HashSet<string>();

            // Handle single software item immediately if launching
            bool hasSpecificSoftware = !string.IsNullOrEmpty(settings.SoftwareFilter) && !settings.SoftwareFilter.Equals("All", StringComparison.OrdinalIgnoreCase);
            bool hasCliArg = !string.IsNullOrEmpty(Program.DirectS);

            IEnumerable<Data.Models.SoftlistIndexItem> filteredSoftware = null;

            // Browse views, and cases with no named software and no command-line target, fill the
            // machine-name sets. Otherwise a single matching item is looked up.
            if (isBrowse || (!hasSpecificSoftware && !hasCliArg))
            {
                // PERFORMANCE: Pre-calculate machine names ONLY for Browse views
                if (hideUnavailable)
                {
                    // These two platforms take every machine the service returns for the platform
                    // as working, instead of the indexer's working list.
                    if (!string.IsNullOrEmpty(currentPlatform) && (currentPlatform.Equals("Amstrad GX4000", StringComparison.OrdinalIgnoreCase) || currentPlatform.Equals("Amstrad CPC", StringComparison.OrdinalIgnoreCase)))
                    {
                        var allMachines = await _machineOperationService.GetMachinesByPlatformAsync(currentPlatform);
                        foreach (var m in allMachines) workingMachineNames.Add(m.Name);
                    }
                    else
                    {
                        var workingMachines = MachineIndexer.GetIndexer(currentPlatform, settings)?.WorkingMachines;
                        if (workingMachines != null)
                        {
                            foreach (var m in workingMachines)
                            {
                                if (!string.IsNullOrEmpty(m)) workingMachineNames.Add(m);
                            }
                        }
                    }
                }
                else
                {
                    var nonWorkingMachines = MachineIndexer.GetIndexer(currentPlatform, settings)?.NonWorkingMachines;
                    if (nonWorkingMachines != null)
                    {
                        foreach (var m in nonWorkingMachines)
                        {
                            if (!string.IsNullOrEmpty(m)) nonWorkingMachineNames.Add(m);
                        }
                    }
                }
            }
            else 
            {
                // SINGLE ITEM OPTIMIZATION: If we know exactly what we are launching, don't iterate the whole index
                string targetName = settings.SoftwareFilter;
                string targetSl = settings.Info;

                // The command-line target is used only when it names both a software and a
                // softlist.
                if (string.IsNullOrEmpty(targetName) && hasCliArg)
                {
                    var parsed = HelperClasses.CommandLineParser.Parse(Program.DirectS);
                    if (parsed.FullTarget)
                    {
                        targetName = parsed.Name;
                        targetSl = parsed.Softlist;
                    }
                }

                // Both name and softlist are needed. If no item matches, filteredSoftware stays
                // null and the full filtering below runs instead.
                if (!string.IsNullOrEmpty(targetName) && !string.IsNullOrEmpty(targetSl))
                {
                    var sw = softwareList.FirstOrDefault(x => x.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase) && x.Softlist.Equals(targetSl, StringComparison.OrdinalIgnoreCase));
                    if (sw != null)
                    {
                        filteredSoftware = new[] { sw };
                    }
                }
            }

            if (filteredSoftware == null)
            {
                filteredSoftware = softwareList;

                // Strict Region/Scope filtering
                if (!settings.DisplayVertScreenshots && !isFullAppWindows)
                {
                    filteredSoftware = filteredSoftware.Where(IsCompatible);

                    // A "[Device]" scope always gives an empty list. Any other value except "All"
                    // drops items that mismatch the scope.
                    if (actualFilter.StartsWith("[Device]", StringComparison.OrdinalIgnoreCase))
                        filteredSoftware = Enumerable.Empty<Data.Models.SoftlistIndexItem>();
                    else if (!actualFilter.Equals("All", StringComparison.OrdinalIgnoreCase))
                        filteredSoftware = filteredSoftware.Where(item => !IsStrictScopeMismatch(item, actualFilter));
                }

                // Text filter check
                if (doFilter)
                {
                    // Title, name and manufacturer use their lower-case copies. Year is matched as
                    // stored, and null fields never match.
                    filteredSoftware = filteredSoftware.Where(item => (item.Title_lower?.Contains(filterLower) ?? false) || (item.Name_lower?.Contains(filterLower) ?? false) || (item.Manufacturer_lower?.Contains(filterLower) ?? false) || (item.Year?.Contains(filterLower) ?? false));
                }

                // Select ONLY mode check
                if (showFoundSoftwareOnly)
                {
                    // targetSoftware has the form "Info|SoftwareFilter" and is compared with the
                    // item name, ignoring case.
                    filteredSoftware = filteredSoftware.Where(i => i.Name.Equals(targetSoftware, StringComparison.OrdinalIgnoreCase));
                }

                // Machine status check
                if (!isBrowse)
                {
                    // In this mode only working items are kept, and only when their parent system
                    // is in the working set.
                    if (hideUnavailable)
                    {
                        filteredSoftware = filteredSoftware.Where(item => item.IsWorking && !string.IsNullOrEmpty(item.ParentSystemName) && workingMachineNames.Contains(item.ParentSystemName));
                    }
                    else
                    {
                        // When unavailable items are not hidden, only items that are not working,
                        // or whose parent system is non-working, are kept.
                        filteredSoftware = filteredSoftware.Where(item => !item.IsWorking || (!string.IsNullOrEmpty(item.ParentSystemName) && nonWorkingMachineNames.Contains(item.ParentSystemName)));
                    }
                }

                // Materialising here runs the chained deferred filters once, rather than again on
                // each later enumeration.
                filteredSoftware = filteredSoftware.ToList();
            }

            // Favourites are counted only outside browse views. The listed items are numbered
            // after them, so with 3 favourites the first item gets Index 3.
            int favCount = (!isBrowse && dbCon != null) ? await dbCon.Game.Where(g => g.IsFavoriteList).CountAsync() : 0;
            
            fullList = filteredSoftware.Select(g => new Data.Models.Game
            {
                Name = g.Name,
                Title = g.Title,
                Year = g.Year,
                Manufacturer = g.Manufacturer,
                Softlist = g.Softlist,
                Platform = g.ListPlatform,
                SoftlistFile = g.SoftlistFile,
                ParentSystemName = g.ParentSystemName
            }).Select((g, i) =>
            {
                g.Index = i + favCount;
                g.IsFavoriteList = false;
                return g;
            }).ToList();

            // orderedList is the same list instance as fullList, not a copy.
            orderedList = fullList;

            if (saveCache)
            {
                SaveHomeGamesCache(fullList);
            }

            return (fullList, orderedList);
        }
    }
}
