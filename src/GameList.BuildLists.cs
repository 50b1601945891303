/*
 * Builds the two row lists the game list shows, favorites and main, from the in-memory machine and
 * software-list data, driven by the filter text and user settings. BuildGameLists first strips
 * view keywords and target tokens from the filter. It translates the rest with
 * NaturalLanguageParser and wraps the hide-clones and hide-nonworking toggles around the result.
 * It then narrows machines by target system, special filters, custom gamelist and the parsed
 * expression, and separately narrows software-list items, pairing each with compatible host
 * machines to make Game rows with composite sort keys. Favorites come from favorite machines plus
 * favorite software keys, and both lists get consecutive Index values, with main continuing after
 * favorites.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using IV_Play.Classes;
using IV_Play.Data;
using IV_Play.Data.Models;
namespace IV_Play;

public partial class GameList : UserControl
{
    /// <summary>
    /// Returns a tuple of favorites and main rows; which of the two is filled depends on
    /// FavoritesMode, and the filter pipeline below runs in a fixed order: keyword stripping, token
    /// extraction, translation, toggle injection, machine passes, softlist passes, then favorites.
    /// </summary>
    public async Task<(List<Game> favorites, List<Game> main)> BuildGameLists(bool saveCache = true)
    {
        // Covers the whole build; its elapsed time is reported to StartupProfiler just before
        // returning.
        var swTotal = System.Diagnostics.Stopwatch.StartNew();
            
        LogDebug("--- BuildGameLists: Querying in-memory lists... ---");

        // A null Filter is treated as empty; matches of SuppressFavoritesRegex become a space
        // rather than being deleted, so surrounding words are not glued together before the trim.
        string actualFilter = SuppressFavoritesRegex.Replace(Filter ?? "", " ").Trim();

        // Strip the "machines" / "softlists" keywords before translation; they select
        // the machines-only or softlist-only view.
        bool machinesKeywordPresent = false;
        bool softlistsKeywordPresent = false;

        // Whole-word and case-insensitive, with an optional "only": "machines" and "Machines only"
        // both match, but "mymachines" does not. The flag later forces filterMachinesOnly, which
        // keeps software-list rows out.
        if (System.Text.RegularExpressions.Regex.IsMatch(actualFilter, @"\bmachines(\s+only)?\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            machinesKeywordPresent = true;
            actualFilter = System.Text.RegularExpressions.Regex.Replace(actualFilter, @"\bmachines(\s+only)?\b", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        }

        // The negative lookahead leaves "softlist devices" untouched so that phrase reaches the
        // translator intact; "softlists only abc" becomes "abc" and switches to the softlist-only
        // view.
        if (System.Text.RegularExpressions.Regex.IsMatch(actualFilter, @"\b(softlist|softlists)(\s+only)?\b(?!\s+devices)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            softlistsKeywordPresent = true;
            actualFilter = System.Text.RegularExpressions.Regex.Replace(actualFilter, @"\b(softlist|softlists)(\s+only)?\b(?!\s+devices)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        }
        // Measured after keyword stripping but before token extraction, so a filter that was only
        // "machines" counts as no user filter, while a bare target token still counts. It later
        // picks HybridGameComparer over plain sort-key ordering.
        bool hasUserFilter = !string.IsNullOrWhiteSpace(actualFilter);

        // Tokens written directly in the filter are read first; each of these four takes
        // precedence over the same token if the translator also produces one below.
        string targetSystem = ExtractToken(ref actualFilter, "target_system");
        string targetSoftlist = ExtractToken(ref actualFilter, "target_softlist");
        string targetRegion = ExtractToken(ref actualFilter, "target_region");
        string targetSoftware = ExtractToken(ref actualFilter, "target_software");

        // Either the explicit special token or the "softlist" keyword selects the view in which
        // the machine list is emptied and only software rows are built.
        bool isSoftlistOnlyView = actualFilter.Contains("special_filter:softlist_contents") || softlistsKeywordPresent;
        if (isSoftlistOnlyView)
        {
            actualFilter = CleanFilterString(actualFilter, "special_filter:softlist_contents"); 
        }

        // Lets a filter request software rows even when include_softlist_in_filter is off; the
        // token is removed so the expression parser never sees it.
        bool overrideSoftlist = actualFilter.Contains("special_filter:override_softlist");
        if (overrideSoftlist)
            actualFilter = CleanFilterString(actualFilter, "special_filter:override_softlist");

        // The remaining free text is turned into an expression string; its output can itself carry
        // target tokens and special filters, which are pulled out next.
        string fullActualFilter = NaturalLanguageParser.Translate(actualFilter);

        // A system found by translation is used only when no explicit target_system was given.
        string systemFromNlp = ExtractToken(ref fullActualFilter, "target_system");
        if (!string.IsNullOrEmpty(systemFromNlp) && string.IsNullOrEmpty(targetSystem))
        {
            targetSystem = systemFromNlp;
        }

        string softlistFromNlp = ExtractToken(ref fullActualFilter, "target_softlist");
        if (!string.IsNullOrEmpty(softlistFromNlp) && string.IsNullOrEmpty(targetSoftlist))
        {
            targetSoftlist = softlistFromNlp;
        }

        string regionFromNlp = ExtractToken(ref fullActualFilter, "target_region");
        if (!string.IsNullOrEmpty(regionFromNlp) && string.IsNullOrEmpty(targetRegion))
        {
            targetRegion = regionFromNlp;
        }

        // The translator can also request the softlist-only view, so the check is repeated on its
        // output.
        if (fullActualFilter.Contains("special_filter:softlist_contents"))
        {
            isSoftlistOnlyView = true;
            fullActualFilter = CleanFilterString(fullActualFilter, "special_filter:softlist_contents");
        }

        // Naming one piece of software implies the softlist-only view, so no machines are listed
        // alongside it.
        if (!string.IsNullOrEmpty(targetSoftware))
        {
            isSoftlistOnlyView = true;
        }

        // Reconstruct the variable for downstream consumption
        string filterForExpressionParser = fullActualFilter;
        // Two copies of the translated text: filterForExpressionParser stays free of UI toggle
        // clauses and is used for software items and favorites, while legacyFilterString gets the
        // toggle clauses prepended and drives the machine passes.
        string legacyFilterString = fullActualFilter;

        // --- 1. Detect explicit user directives for boolean/strict inclusion BEFORE injection ---
        // Check if the filter contains explicit strictness regardless of the injection logic block
        bool excludeFavoritesInFilter = legacyFilterString.Contains("IsFavorite = false");
        bool overrideAllToggles = legacyFilterString.Contains("special_filter:override_all");

        // Support comma-separated override filter tokens
        bool overrideClones = overrideAllToggles || legacyFilterString.Contains("special_filter:override_clones");
        // Any explicit IsWorking clause, true or false, disables the hide_nonworking toggle so the
        // user's own clause is not contradicted.
        bool overrideWorking = overrideAllToggles || legacyFilterString.Contains("IsWorking = false") || legacyFilterString.Contains("IsWorking = true");
            
        if (legacyFilterString.Contains("special_filter:override_softlist")) 
            overrideSoftlist = true;

        // 2. Build the filter clauses
        if (!string.IsNullOrEmpty(legacyFilterString))
        {
            // Apply the UI toggles unless the filter overrides them
            if (SettingsManager.hide_clones && !overrideClones)
            {
                // Wrapping only happens for a non-empty filter; the no-filter case applies the
                // same toggles later, on the final main list.
                legacyFilterString = "(CloneOf = \"\") AND (" + legacyFilterString + ")";
            }

            if (SettingsManager.hide_nonworking && !overrideWorking)
            {
                // With both toggles on, the result nests as (IsWorking = true) AND ((CloneOf = "")
                // AND (original)).
                legacyFilterString = "(IsWorking = true) AND (" + legacyFilterString + ")";
            }
        }

        // --- 3. Machine filtering ---
        // First pass: Get the initial set of machines (parents and roms) from the main database.
        IEnumerable<Machine> machineQuery = DatabaseManager.AllMachines;

        if (!string.IsNullOrEmpty(targetSystem))
        {
            // An exact, case-insensitive name match, so a target system yields at most the
            // machines carrying that name.
            machineQuery = machineQuery.Where(m => m.Name.Equals(targetSystem, StringComparison.OrdinalIgnoreCase));
        }

        bool filterWorkingClonesOfNonWorkingParents = legacyFilterString.Contains("special_filter:working_clones_of_nonworking_parents");
        // The two parent/clone special filters are mutually exclusive; when both appear,
        // working_clones_of_nonworking_parents wins.
        bool filterNonWorkingWithWorkingClones = !filterWorkingClonesOfNonWorkingParents && legacyFilterString.Contains("special_filter:nonworking_parents_with_working_clones");
        bool filterNoParentGrouping = legacyFilterString.Contains("special_filter:no_parent_grouping");
        bool filterMachinesOnly = legacyFilterString.Contains("special_filter:machines_only") || machinesKeywordPresent;
        bool filterArcadeOnly = legacyFilterString.Contains("special_filter:arcade_only");

        if (filterWorkingClonesOfNonWorkingParents)
        {
            // Built from every machine rather than the narrowed query, so a clone still qualifies
            // when its non-working parent has already been filtered out.
            var nonWorkingParentNames = DatabaseManager.AllMachines
                .Where(m => !m.Working && string.IsNullOrEmpty(m.CloneOf))
                .Select(m => m.Name)
                .ToHashSet();
            // Keeps working clones whose parent is a non-working parent machine; for example clone
            // "abcu" (working, CloneOf "abc") stays only when "abc" is non-working and has no
            // CloneOf itself.
            machineQuery = machineQuery.Where(m => m.Working && !string.IsNullOrEmpty(m.CloneOf) && nonWorkingParentNames.Contains(m.CloneOf));
        }
        else if (filterNonWorkingWithWorkingClones)
        {
            // Collects the name of every parent that has at least one working clone, again across
            // all machines.
            var parentsWithWorkingClones = DatabaseManager.AllMachines
                .Where(m => m.Working && !string.IsNullOrEmpty(m.CloneOf))
                .Select(m => m.CloneOf)
                .Distinct()
                .ToHashSet();
            // The reverse view: non-working parents for which some working clone exists.
            machineQuery = machineQuery.Where(m => !m.Working && string.IsNullOrEmpty(m.CloneOf) && parentsWithWorkingClones.Contains(m.Name));
        }

        if (filterArcadeOnly)
        {
            machineQuery = machineQuery.Where(IsArcadeVideoGame);
        }
            
        bool hasCustomList = !string.IsNullOrEmpty(SettingsManager.custom_gamelist);
        // The preset name "Arcade", in any case, is handled without reading the custom INI text.
        bool isArcadeList = hasCustomList && SettingsManager.custom_gamelist.Equals("Arcade", StringComparison.OrdinalIgnoreCase);

        HashSet<string>? customGameNamesSet = null;
        if (hasCustomList)
        {
            if (isArcadeList)
            {
                // Arcade preset: derive from live machine data — no INI lookup required
                machineQuery = machineQuery.Where(IsArcadeVideoGame);
            }
            else
            {
                // The INI text is parsed on each build; a list name missing from it leaves the
                // machine query empty rather than unfiltered.
                var customLists = CustomIniParser.Parse(SettingsManager.custom_gamelist_ini);
                if (customLists.TryGetValue(SettingsManager.custom_gamelist, out var customGameNames))
                {
                    // Case-insensitive so INI names match machine names regardless of case; the
                    // same set later restricts software items by their parent system.
                    customGameNamesSet = new HashSet<string>(customGameNames, StringComparer.OrdinalIgnoreCase);
                    machineQuery = machineQuery.Where(m => customGameNamesSet.Contains(m.Name));
                }
                else
                {
                    machineQuery = Enumerable.Empty<Machine>();
                }
            }
        }

        // This first pass runs only when the expression refers to software-list fields or
        // machines_only; when the view is not softlist-only, the same expression is applied again
        // in the second pass below.
        if (!string.IsNullOrEmpty(legacyFilterString) &&
            (legacyFilterString.Contains("special_filter:softlist_devices", StringComparison.OrdinalIgnoreCase) ||
             legacyFilterString.Contains("SoftlistNameDb", StringComparison.OrdinalIgnoreCase) ||
             legacyFilterString.Contains("special_filter:machines_only", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var predicateMachine = FilterExpressionParser.Parse<Machine>(legacyFilterString).Compile();
                // ToList materialises the result so the predicate is not re-run each time the
                // query is enumerated later.
                machineQuery = machineQuery.Where(predicateMachine).ToList();
            }
            catch (FilterParseException ex)
            {
                // A parse failure shows an error dialog and yields no machines instead of ignoring
                // the filter.
                MessageBox.Show($"Invalid Machine Filter Expression: {ex.Message}", "Filter Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                machineQuery = new List<Machine>(); // Return no results on error
            }
        }
            
        // Second pass: Apply the user's filter expression to the initial set of machines.
        if (!isSoftlistOnlyView)
        {
            if (!string.IsNullOrEmpty(legacyFilterString))
            {
                try
                {
                    var predicate = FilterExpressionParser.Parse<Machine>(legacyFilterString).Compile();
                    // Materialised so the parent collection, the dictionary build and the
                    // favorites step below each enumerate a fixed list.
                    machineQuery = machineQuery.Where(predicate).ToList();
                }
                catch (FilterParseException ex)
                {
                    MessageBox.Show($"Invalid Filter Expression: {ex.Message}", "Filter Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    machineQuery = new List<Machine>(); // Return no results on error
                }
            }
            else
            {
                // If there is no filter expression, the query is just the set of base machines.
                machineQuery = machineQuery.ToList();
            }


            // Pulls the parents of matched clones back into the list so clones are not shown
            // without them; no_parent_grouping disables this.
            if (SettingsManager.include_parents_in_filter && !filterNoParentGrouping)
            {
                // Collect clone/bios/rom parents of all matched machines...
                var parentNames = machineQuery
                    .Where(m => !string.IsNullOrEmpty(m.CloneOf) || !string.IsNullOrEmpty(m.RomOf))
                    .Select(m => !string.IsNullOrEmpty(m.CloneOf) ? m.CloneOf : m.RomOf)
                    .Distinct()
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Skipped when no matched machine has a parent, leaving the list as it is.
                if (parentNames.Any())
                {
                    // ...and check whether any are missing from the current result set.
                    var parentMachines = DatabaseManager.AllMachines
                        .Where(m => parentNames.Contains(m.Name))
                        .ToList();

                    // Union by name - only add parents that are not already present.
                    var machineNameMap = machineQuery.ToDictionary(m => m.Name, m => m, StringComparer.OrdinalIgnoreCase);
                    foreach (var parent in parentMachines)
                    {
                        if (!machineNameMap.ContainsKey(parent.Name))
                        {
                            machineNameMap[parent.Name] = parent;
                        }
                    }
                    // Dictionary order is not relied on; the main list is sorted again before it
                    // is returned.
                    machineQuery = machineNameMap.Values.ToList();
                }
            }
        }
        else
        {
            // The softlist-only view drops every machine, including any selected by the first
            // pass.
            machineQuery = new List<Machine>(); // No machines shown in softlist-only view
        }


        // Applies to machines only; software favorites are excluded separately in the softlist
        // pass and skipped in the favorites step.
        if (excludeFavoritesInFilter)
        {
            // Exclude favorites when the filter explicitly asks for it
            machineQuery = machineQuery.Where(m => !m.IsFavorite).ToList();
        }
            
        // --- 4. SOFTLIST QUERY AND GROUPING LOGIC ---
        IEnumerable<SoftlistIndexItem> allSoftlists = DatabaseManager.SoftlistIndex.Values;
        var softlistGames = new List<Game>();
        // Software rows are built for the softlist-only view, or for a non-empty translated filter
        // when inclusion is enabled or overridden; machines_only, arcade_only and the Arcade list
        // all block them.
        bool shouldIncludeSoftlists = (isSoftlistOnlyView || (!string.IsNullOrEmpty(filterForExpressionParser) && (SettingsManager.include_softlist_in_filter || overrideSoftlist)))
                                      && !filterMachinesOnly && !filterArcadeOnly && !isArcadeList;

        // A target system or softlist forces inclusion even past the blocks above, but the inner
        // condition below still has to hold for rows to be built.
        if (!string.IsNullOrEmpty(targetSystem) || !string.IsNullOrEmpty(targetSoftlist))
        {
            shouldIncludeSoftlists = true;
        }

        // Restrict softlists to the curated custom gamelist mapping, unless it's the Arcade list (which has no INI mapping)
        if (hasCustomList && !isArcadeList && customGameNamesSet != null)
        {
            // Keeps only items whose parent system is named in the custom list; the Arcade preset
            // has no such name set, so it is not restricted here.
            allSoftlists = allSoftlists.Where(item => customGameNamesSet.Contains(item.ParentSystemName));
        }

        if (shouldIncludeSoftlists)
        {
            // When inclusion came only from a target token, this still needs the setting, the
            // softlist-only view or the override; otherwise no software rows are made.
            if (SettingsManager.include_softlist_in_filter  || isSoftlistOnlyView || overrideSoftlist)
            {
                // Restrict softlists to the target softlist or to those supported by the target system
                if (!string.IsNullOrEmpty(targetSoftlist))
                {
                    // target_softlist is compared with the item's SystemName, which holds the
                    // software-list name, not a machine name.
                    allSoftlists = allSoftlists.Where(item => item.SystemName.Equals(targetSoftlist, StringComparison.OrdinalIgnoreCase));
                }
                else if (!string.IsNullOrEmpty(targetSystem))
                {
                    // The allowed lists are the target machine's own pipe-separated SoftlistNameDb
                    // plus those of any hosts in CompatibilityMap for it.
                    var parentMachine = DatabaseManager.AllMachines.FirstOrDefault(m => m.Name.Equals(targetSystem, StringComparison.OrdinalIgnoreCase));
                    var allowedSoftlists = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    if (parentMachine != null && !string.IsNullOrEmpty(parentMachine.SoftlistNameDb))
                    {
                        foreach (var sl in parentMachine.SoftlistNameDb.Split('|'))
                        {
                            allowedSoftlists.Add(sl);
                        }
                    }

                    // Check common compatibility aliases from curated datfile maps
                    if (DatabaseManager.CompatibilityMap.TryGetValue(targetSystem, out var compatHosts))
                    {
                        foreach (var host in compatHosts)
                        {
                            var hostMachine = DatabaseManager.AllMachines.FirstOrDefault(m => m.Name.Equals(host, StringComparison.OrdinalIgnoreCase));
                            if (hostMachine != null && !string.IsNullOrEmpty(hostMachine.SoftlistNameDb))
                            {
                                foreach (var sl in hostMachine.SoftlistNameDb.Split('|'))
                                {
                                    allowedSoftlists.Add(sl);
                                }
                            }
                        }
                    }

                    // If neither the target machine nor any compatible host lists a softlist, the
                    // set is empty and every item is dropped.
                    allSoftlists = allSoftlists.Where(item => allowedSoftlists.Contains(item.SystemName));
                }

                // Restrict by region compatibility for software list items (e.g. PAL, NTSC)
                if (!string.IsNullOrEmpty(targetRegion))
                {
                    // Items with an explicit Compatibility value use it; otherwise the title
                    // decides only when exactly one of PAL and NTSC appears as a whole word.
                    allSoftlists = allSoftlists.Where(item =>
                    {
                        var itemCompat = item.Compatibility;
                        // Example: title "Game (PAL)" with target NTSC is dropped, while "Game
                        // (PAL/NTSC)" has both words, stays untagged and is kept.
                        if (string.IsNullOrEmpty(itemCompat) && !string.IsNullOrEmpty(item.Title))
                        {
                            bool isPal = ContainsWord(item.Title, "PAL");
                            bool isNtsc = ContainsWord(item.Title, "NTSC");
                            if (isPal && !isNtsc)
                            {
                                itemCompat = "PAL";
                            }
                            else if (isNtsc && !isPal)
                            {
                                itemCompat = "NTSC";
                            }
                        }

                        if (string.IsNullOrEmpty(itemCompat))
                        {
                            // Untagged items are kept for every region.
                            return true; // No explicit tag, treat as shared
                        }

                        return string.Equals(itemCompat, targetRegion, StringComparison.OrdinalIgnoreCase);
                    });
                }


                // --- MASK out display parent filters before evaluating Softlist compatibility ---
                bool containsIsWorkingTrue = legacyFilterString.Contains("IsWorking = true");
                bool containsIsWorkingFalse = legacyFilterString.Contains("IsWorking = false");
                bool containsCloneOfEmpty = legacyFilterString.Contains("CloneOf = \"\"");

                string swFilterString = filterForExpressionParser;
                swFilterString = CleanFilterString(swFilterString, "IsWorking = true");
                swFilterString = CleanFilterString(swFilterString, "IsWorking = false");
                swFilterString = CleanFilterString(swFilterString, "CloneOf = \"\"");

                // Pre-build working/non-working machine name sets for the IsWorking post-filter
                HashSet<string>? workingMachineNames = null;
                HashSet<string>? nonWorkingMachineNames = null;

                if (containsIsWorkingTrue)
                {
                    // Only the set needed for the clause present is built; IsWorking = true takes
                    // priority if both appear.
                    workingMachineNames = DatabaseManager.AllMachines
                        .Where(m => m.Working)
                        .Select(m => m.Name)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                }
                else if (containsIsWorkingFalse)
                {
                    nonWorkingMachineNames = DatabaseManager.AllMachines
                        .Where(m => !m.Working)
                        .Select(m => m.Name)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                }

                if (!string.IsNullOrEmpty(swFilterString))
                {
                    try
                    {
                        // The same expression text, minus the machine-level clauses, is compiled
                        // against SoftlistIndexItem properties.
                        var predicateSw = FilterExpressionParser.Parse<SoftlistIndexItem>(swFilterString).Compile();
                        allSoftlists = allSoftlists.Where(predicateSw).ToList();
                    }
                    catch (FilterParseException)
                    {
                        // On a parse failure the untranslated text, lower-cased, is matched as a
                        // substring of title, name, manufacturer or year; no error dialog is shown
                        // for software items.
                        string filterLower = actualFilter.ToLowerInvariant(); // Fallback to "contains"
                        allSoftlists = allSoftlists.Where(item =>
                            (item.Title_lower?.Contains(filterLower) ?? false) ||
                            (item.Name_lower?.Contains(filterLower) ?? false) ||
                            (item.Manufacturer_lower?.Contains(filterLower) ?? false) ||
                            (item.Year?.Contains(filterLower) ?? false)
                        ).ToList();
                    }
                }
                else
                {
                    allSoftlists = allSoftlists.ToList();
                }

                // Restrict apply only to main search terms (original user input)
                if (!string.IsNullOrEmpty(actualFilter))
                {
                    // Uses the untranslated text, so only the user's own words can exclude items
                    // here, not clauses produced by translation.
                    allSoftlists = allSoftlists.Where(item => !IsStrictScopeMismatch(item, actualFilter)).ToList();
                }

                // Hide software clones
                if (SettingsManager.hide_clones && !overrideClones)
                {
                    // The toggle hides software clones unless overridden; an explicit CloneOf = ""
                    // clause does the same when the toggle is off.
                    allSoftlists = allSoftlists.Where(i => !i.IsClone).ToList();
                }
                else if (containsCloneOfEmpty)
                {
                    allSoftlists = allSoftlists.Where(i => !i.IsClone).ToList();
                }

                // Apply IsWorking filters against the host machines
                if (containsIsWorkingTrue && workingMachineNames != null)
                {
                    // Working means the item itself is working and its parent system is a working
                    // machine; items without a parent system are dropped.
                    allSoftlists = allSoftlists.Where(item => item.IsWorking && !string.IsNullOrEmpty(item.ParentSystemName) && workingMachineNames.Contains(item.ParentSystemName)).ToList();
                }
                else if (containsIsWorkingFalse && nonWorkingMachineNames != null)
                {
                    // Non-working is the complement: either the item is not working or its parent
                    // system is a non-working machine.
                    allSoftlists = allSoftlists.Where(item => !item.IsWorking || (!string.IsNullOrEmpty(item.ParentSystemName) && nonWorkingMachineNames.Contains(item.ParentSystemName))).ToList();
                }

                // Exclude favorite software when the filter explicitly asks for it
                if (excludeFavoritesInFilter)
                {
                    // Software favorites are stored as "softlist/name", for example "listx/abc".
                    allSoftlists = allSoftlists.Where(s => !DatabaseManager.FavoriteKeys.Contains(s.SystemName + "/" + s.Name)).ToList();
                }

                if (!string.IsNullOrEmpty(targetSoftware))
                {
                    // Matches the named software or any clone of it, so a target brings its whole
                    // clone family.
                    allSoftlists = allSoftlists.Where(i => i.Name.Equals(targetSoftware, StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrEmpty(i.CloneOf) && i.CloneOf.Equals(targetSoftware, StringComparison.OrdinalIgnoreCase))).ToList();
                }

                // --- Map each softlist to its compatible machines ---
                var softlistMachinesCache = new Dictionary<string, List<Machine>>(StringComparer.OrdinalIgnoreCase);

                if (!string.IsNullOrEmpty(targetSoftlist))
                {
                    // The host is a machine named like the softlist or, failing that, the one
                    // SoftlistToMachineMap resolves to; every machine listing the softlist in
                    // SoftlistNameDb is added after it.
                    var hostMachine = DatabaseManager.AllMachines.FirstOrDefault(m => m.Name.Equals(targetSoftlist, StringComparison.OrdinalIgnoreCase));
                    if (hostMachine == null && DatabaseManager.SoftlistToMachineMap.TryGetValue(targetSoftlist, out var resolvedHostName))
                    {
                        hostMachine = DatabaseManager.AllMachines.FirstOrDefault(m => m.Name.Equals(resolvedHostName, StringComparison.OrdinalIgnoreCase));
                    }

                    var allMachinesForTarget = DatabaseManager.AllMachines
                        .Where(m => !string.IsNullOrEmpty(m.SoftlistNameDb) &&
                                    m.SoftlistNameDb.Split('|').Contains(targetSoftlist, StringComparer.OrdinalIgnoreCase))
                        .ToList();

                    if (!softlistMachinesCache.ContainsKey(targetSoftlist))
                    {
                        softlistMachinesCache[targetSoftlist] = new List<Machine>();
                    }

                    if (hostMachine != null && !allMachinesForTarget.Contains(hostMachine))
                    {
                        softlistMachinesCache[targetSoftlist].Add(hostMachine);
                    }

                    softlistMachinesCache[targetSoftlist].AddRange(allMachinesForTarget);
                }
                else if (!string.IsNullOrEmpty(targetSystem))
                {
                    // With only a target system, every remaining item's softlist maps to that
                    // single machine; if the machine is not found the map stays empty and no rows
                    // are made.
                    var hostMachine = DatabaseManager.AllMachines.FirstOrDefault(m => m.Name.Equals(targetSystem, StringComparison.OrdinalIgnoreCase));
                    if (hostMachine != null)
                    {
                        foreach (var softlistItem in allSoftlists)
                        {
                            if (!softlistMachinesCache.ContainsKey(softlistItem.SystemName))
                            {
                                softlistMachinesCache[softlistItem.SystemName] = new List<Machine>();
                            }
                            if (!softlistMachinesCache[softlistItem.SystemName].Contains(hostMachine))
                            {
                                softlistMachinesCache[softlistItem.SystemName].Add(hostMachine);
                            }
                        }
                    }
                }
                else
                {
                    // Broad query: map every softlist named in a machine's "|" delimited list to that machine
                    var hostMachines = DatabaseManager.AllMachines
                        .Where(m => !string.IsNullOrEmpty(m.SoftlistNameDb))
                        .ToList();

                    foreach (var host in hostMachines)
                    {
                        foreach (var sl in host.SoftlistNameDb.Split('|'))
                        {
                            if (!softlistMachinesCache.ContainsKey(sl))
                            {
                                softlistMachinesCache[sl] = new List<Machine>();
                            }
                            softlistMachinesCache[sl].Add(host);
                        }
                    }
                }

                var filteredSoftlistItems = allSoftlists.ToList();
                // Names of items that survived all filters; a clone is grouped under its parent
                // only when the parent is in this set.
                var matchedSoftlistNames = new HashSet<string>(filteredSoftlistItems.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);

                if (filteredSoftlistItems != null && filteredSoftlistItems.Any())
                {
                    foreach (var softlistItem in filteredSoftlistItems)
                    {
                        if (!SettingsManager.include_softlist_in_filter && !isSoftlistOnlyView && !overrideSoftlist)
                            break;

                        if (softlistItem == null || softlistItem.SystemName == null) continue;

                        // Items whose softlist has no mapped host produce no rows.
                        if (!softlistMachinesCache.TryGetValue(softlistItem.SystemName, out var machinesForSoftlist)) continue;

                        // Legacy grouping emits one row per item per compatible host, always keyed
                        // by the normalized name and never collapsed.
                        if (SettingsManager.enable_legacy_softlist_grouping)
                        {
                            foreach (var compatibleMachine in machinesForSoftlist)
                            {
                                // A row counts as working only when both the software and its host
                                // work, matching the IsWorking clause removed from the expression.
                                bool isZipWorking = softlistItem.IsWorking && compatibleMachine.Working;
                                if (containsIsWorkingTrue && !isZipWorking) continue;
                                if (containsIsWorkingFalse && isZipWorking) continue;

                                if (!string.IsNullOrEmpty(targetSystem) && !compatibleMachine.Name.Equals(targetSystem, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                // Per-softlist grouping keyed on the normalized name of the item.
                                var swGroupingKeyLegacy = NormalizeSoftlistGroupKey(softlistItem);
                                var swSortWeightLegacy = GetSoftlistSortWeight(softlistItem);

                                // Demote regional variants (suffixed with 'p', 'pal', or (PAL)) below base versions
                                if ((compatibleMachine.Description.Contains("(PAL)", StringComparison.OrdinalIgnoreCase) ||
                                     compatibleMachine.Name.EndsWith("p", StringComparison.OrdinalIgnoreCase) ||
                                     compatibleMachine.Name.EndsWith("pal", StringComparison.OrdinalIgnoreCase)) && swSortWeightLegacy < 2)
                                {
                                    swSortWeightLegacy = 2;
                                }

                                // The item that names its own group gets -1, written as "-01" in
                                // the key, so it precedes weights such as "00" and "02" under
                                // ordinal comparison.
                                if (string.Equals(softlistItem.Name, swGroupingKeyLegacy, StringComparison.OrdinalIgnoreCase))
                                {
                                    swSortWeightLegacy = -1;
                                }

                                // Bucket '1' is given when the host shares the softlist's name;
                                // since the bucket leads the sort key, all such rows precede
                                // bucket '2' rows.
                                char bucketTagLegacy = '2';
                                if (string.Equals(compatibleMachine.Name, softlistItem.SystemName, StringComparison.OrdinalIgnoreCase))
                                {
                                    bucketTagLegacy = '1';
                                }

                                var isFavSoftlistLegacy = DatabaseManager.FavoriteKeys.Contains(softlistItem.SystemName + "/" + softlistItem.Name);
                                Game swGameLegacy = new Game(softlistItem, compatibleMachine)
                                {
                                    IsFavorite = isFavSoftlistLegacy,
                                    Sortkey = $"{bucketTagLegacy}_{compatibleMachine.Name} {softlistItem.SystemName} {swGroupingKeyLegacy}\x0001::{swSortWeightLegacy:00}::{NormalizeTitle(softlistItem.Title ?? softlistItem.Name)}",
                                    IsFamilyGroup = false,
                                    FamilyKey = swGroupingKeyLegacy,
                                    FamilyTitle = softlistItem.Title,
                                    FamilyCount = 1,
                                    SystemName = compatibleMachine.Name,
                                    ParentSystemName = compatibleMachine.Name,
                                    SoftlistName = softlistItem.SystemName
                                };
                                softlistGames.Add(swGameLegacy);
                            }
                        }
                        else
                        {
                            // The non-legacy path first gathers the hosts that pass the working
                            // and target-system checks so it can decide whether to collapse them.
                            var collapsedMachinesForSoftlistItem = new List<Machine>();
                            foreach (var compatibleMachine in machinesForSoftlist)
                            {
                                bool isZipWorking = softlistItem.IsWorking && compatibleMachine.Working;
                                if (containsIsWorkingTrue && !isZipWorking) continue;
                                if (containsIsWorkingFalse && isZipWorking) continue;

                                if (!string.IsNullOrEmpty(targetSystem) && !compatibleMachine.Name.Equals(targetSystem, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                collapsedMachinesForSoftlistItem.Add(compatibleMachine);
                            }

                            if (collapsedMachinesForSoftlistItem.Count > 0)
                            {
                                // Collapses into one family row only outside the softlist view,
                                // without a target software, and with two or more hosts; for
                                // example three hosts give one row described as "Title (3
                                // versions)".
                                bool shouldCollapseIntoFamilyRow = !IsInSoftlistView && string.IsNullOrEmpty(targetSoftware) && collapsedMachinesForSoftlistItem.Count > 1;
                                bool isFavSoftlistItem = DatabaseManager.FavoriteKeys.Contains(softlistItem.SystemName + "/" + softlistItem.Name);
                                if (!shouldCollapseIntoFamilyRow)
                                {
                                    foreach (var compatibleMachine in collapsedMachinesForSoftlistItem)
                                    {
                                        // Group under the parent software when it is among the matches,
                                        // otherwise under the normalized name.
                                        var swGroupingKey = !string.IsNullOrEmpty(softlistItem.CloneOf) && matchedSoftlistNames.Contains(softlistItem.CloneOf)
                                            ? softlistItem.CloneOf
                                            : NormalizeSoftlistGroupKey(softlistItem);
                                        var swSortWeight = GetSoftlistSortWeight(softlistItem);

                                        // Demote regional variants (suffixed with 'p', 'pal', or (PAL)) below base versions
                                        if ((compatibleMachine.Description.Contains("(PAL)", StringComparison.OrdinalIgnoreCase) ||
                                             compatibleMachine.Name.EndsWith("p", StringComparison.OrdinalIgnoreCase) ||
                                             compatibleMachine.Name.EndsWith("pal", StringComparison.OrdinalIgnoreCase)) && swSortWeight < 2)
                                        {
                                            swSortWeight = 2;
                                        }

                                        if (string.Equals(softlistItem.Name, swGroupingKey, StringComparison.OrdinalIgnoreCase))
                                        {
                                            swSortWeight = -1;
                                        }

                                        char bucketTag = '2';
                                        if (string.Equals(compatibleMachine.Name, softlistItem.SystemName, StringComparison.OrdinalIgnoreCase))
                                        {
                                            bucketTag = '1';
                                        }

                                        Game swGame = new Game(softlistItem, compatibleMachine)
                                        {
                                            IsFavorite = isFavSoftlistItem,
                                            Sortkey = $"{bucketTag}_{compatibleMachine.Name} {softlistItem.SystemName} {swGroupingKey}\x0001::{swSortWeight:00}::{NormalizeTitle(softlistItem.Title ?? softlistItem.Name)}",
                                            IsFamilyGroup = false,
                                            FamilyKey = swGroupingKey,
                                            FamilyTitle = softlistItem.Title,
                                            FamilyCount = 1,
                                            SystemName = compatibleMachine.Name,
                                            ParentSystemName = compatibleMachine.Name,
                                            SoftlistName = softlistItem.SystemName
                                        };
                                        softlistGames.Add(swGame);
                                    }
                                }
                                else
                                {
                                    // The family row uses the first gathered host and the first
                                    // part name; it always takes bucket '1' and skips the regional
                                    // demotion.
                                    var compatibleMachine = collapsedMachinesForSoftlistItem.First();
                                    // Group under the parent software when it is among the matches,
                                    // otherwise under the normalized name.
                                    var familyKey = !string.IsNullOrEmpty(softlistItem.CloneOf) && matchedSoftlistNames.Contains(softlistItem.CloneOf)
                                        ? softlistItem.CloneOf
                                        : NormalizeSoftlistGroupKey(softlistItem);
                                    var swSortWeight = GetSoftlistSortWeight(softlistItem);

                                    if (string.Equals(softlistItem.Name, familyKey, StringComparison.OrdinalIgnoreCase))
                                    {
                                        swSortWeight = -1;
                                    }

                                    char bucketTag = '1';

                                    Game familyGame = new Game(softlistItem, compatibleMachine)
                                    {
                                        Sortkey = $"{bucketTag}_{compatibleMachine.Name} {softlistItem.SystemName} {familyKey}\x0001::{swSortWeight:00}::{NormalizeTitle(softlistItem.Title ?? softlistItem.Name)}",
                                        IsFavorite = isFavSoftlistItem,
                                        PartName = softlistItem.Parts?.FirstOrDefault()?.Name,
                                        IsFamilyGroup = true,
                                        FamilyKey = familyKey,
                                        FamilyTitle = softlistItem.Title,
                                        FamilyCount = collapsedMachinesForSoftlistItem.Count,
                                        Description = $"{softlistItem.Title} ({collapsedMachinesForSoftlistItem.Count} versions)",
                                        SystemName = compatibleMachine.Name,
                                        ParentSystemName = compatibleMachine.Name,
                                        SoftlistName = softlistItem.SystemName
                                    };
                                    softlistGames.Add(familyGame);
                                }
                            }
                        }
                    }
                }
            }
        }
        else
        {
            // Clearing keeps later steps from seeing items that were never filtered.
            allSoftlists = new List<SoftlistIndexItem>();
        }

        // --- 5. FAVORITES LOGIC ---
        var localFavorites = machineQuery
            .Where(m => m.IsFavorite)
            .Select(m => new Game(m))
            .ToList();

        var combinedFavorites = new List<Game>();
        // Software favorites are considered unless the mode is Games only, the filter excludes
        // favorites, or a non-Arcade custom list is active.
        if (this.FavoritesMode != FavoritesMode.Games && 
            !excludeFavoritesInFilter &&
            (!hasCustomList || isArcadeList))
        {
            // Keys containing "/" are software favorites; keys without it belong to machines.
            var softlistFavoriteSystemKeys = new HashSet<string>(
                DatabaseManager.FavoriteKeys.Where(k => k.Contains("/")), 
                StringComparer.OrdinalIgnoreCase);

            if (softlistFavoriteSystemKeys.Any())
            {
                IEnumerable<string> filteredSoftlistKeys = softlistFavoriteSystemKeys;

                bool isWorkingFilter = false;
                bool isNonWorkingFilter = false;
                bool isNoClonesFilter = false;
                HashSet<string>? workingMachineNames = null;
                HashSet<string>? nonWorkingMachineNames = null;

                // Software favorites are filtered only when there is translated filter text and
                // include_favorites_in_filter is on; otherwise every software favorite is listed.
                if (!string.IsNullOrEmpty(filterForExpressionParser) && SettingsManager.include_favorites_in_filter)
                {
                    // Starts from the text without injected toggle clauses, so the hide toggles
                    // affect favorites only when the user's own filter contains those clauses.
                    string swFilterString = filterForExpressionParser;
                    isWorkingFilter = swFilterString.Contains("IsWorking = true");
                    isNonWorkingFilter = swFilterString.Contains("IsWorking = false");
                    isNoClonesFilter = swFilterString.Contains("CloneOf = \"\"");

                    if (isWorkingFilter)
                    {
                        workingMachineNames = DatabaseManager.AllMachines
                            .Where(m => m.Working)
                            .Select(m => m.Name)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    }
                    else if (isNonWorkingFilter)
                    {
                        nonWorkingMachineNames = DatabaseManager.AllMachines
                            .Where(m => !m.Working)
                            .Select(m => m.Name)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    }

                    swFilterString = CleanFilterString(swFilterString, "IsWorking = true");
                    swFilterString = CleanFilterString(swFilterString, "IsWorking = false");

                    if (isNoClonesFilter)
                        swFilterString = CleanFilterString(swFilterString, "CloneOf = \"\"");

                    try
                    {
                        var wherePredicate = FilterExpressionParser.Parse<SoftlistIndexItem>(swFilterString);
                        var compiledSwPredicate = wherePredicate.Compile();

                        filteredSoftlistKeys = filteredSoftlistKeys.Where(key =>
                        {
                            // Keys with no index entry are dropped.
                            if (!DatabaseManager.SoftlistIndex.TryGetValue(key, out var item)) return false;

                            if (!compiledSwPredicate(item)) return false;
                            if (isNoClonesFilter && item.IsClone) return false;

                            if (isWorkingFilter)
                            {
                                // Same working rule as the softlist pass: the item and its parent
                                // system must both work.
                                return item.IsWorking && !string.IsNullOrEmpty(item.ParentSystemName) && workingMachineNames?.Contains(item.ParentSystemName) == true;
                            }
                            else if (isNonWorkingFilter)
                            {
                                return !item.IsWorking || (!string.IsNullOrEmpty(item.ParentSystemName) && nonWorkingMachineNames?.Contains(item.ParentSystemName) == true);
                            }

                            return true;
                        });
                    }
                    catch (FilterParseException)
                    {
                        // A filter that does not parse matches no software favourite, as it
                        // matches no machine.
                        filteredSoftlistKeys = Enumerable.Empty<string>();
                    }
                }

                // Index of every machine by name, used to find each favorite's parent system.
                var allMachinesByName = DatabaseManager.AllMachines.ToDictionary(m => m.Name, StringComparer.OrdinalIgnoreCase);

                foreach (var key in filteredSoftlistKeys)
                {
                    // The host is the item's ParentSystemName, not a softlist mapping, so each
                    // software favorite yields exactly one row; keys whose index entry or parent
                    // machine is missing are skipped.
                    if (DatabaseManager.SoftlistIndex.TryGetValue(key, out var swIndex) && allMachinesByName.TryGetValue(swIndex.ParentSystemName, out var m))
                    {
                        // Apply the target softlist and target system restrictions
                        if ((string.IsNullOrEmpty(targetSoftlist) || swIndex.SystemName.Equals(targetSoftlist, StringComparison.OrdinalIgnoreCase)) &&
                            (string.IsNullOrEmpty(targetSystem) || m.Name.Equals(targetSystem, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Apply software target only if set
                            if (!string.IsNullOrEmpty(targetSoftware))
                            {
                                bool svMatch = swIndex.Name.Equals(targetSoftware, StringComparison.OrdinalIgnoreCase);
                                if (!svMatch && !string.IsNullOrEmpty(swIndex.CloneOf))
                                {
                                    svMatch = swIndex.CloneOf.Equals(targetSoftware, StringComparison.OrdinalIgnoreCase);
                                }
                                if (!svMatch) continue;
                            }

                            bool isZipWorking = swIndex.IsWorking && m.Working;
                            // Both flags are false when favorites were not filtered above, so
                            // these checks only act on a filtered build.
                            if (isWorkingFilter && !isZipWorking) continue;
                            if (isNonWorkingFilter && isZipWorking) continue;

                            // Grouping key: normalized base name. Sort weight nudges the root row
                            // ahead of its region/revision variants within the group.
                            var swGroupingKeySortkey = NormalizeSoftlistGroupKey(swIndex);
                            int swGroupingWeight = GetSoftlistSortWeight(swIndex);

                            if ((m.Description.Contains("(PAL)", StringComparison.OrdinalIgnoreCase) ||
                                 m.Name.EndsWith("p", StringComparison.OrdinalIgnoreCase) ||
                                 m.Name.EndsWith("pal", StringComparison.OrdinalIgnoreCase)) && swGroupingWeight < 2)
                            {
                                swGroupingWeight = 2;
                            }

                            if (string.Equals(swIndex.Name, swGroupingKeySortkey, StringComparison.OrdinalIgnoreCase))
                            {
                                swGroupingWeight = -1;
                            }

                            char bucketTagFav = '2';
                            if (string.Equals(m.Name, swIndex.SystemName, StringComparison.OrdinalIgnoreCase))
                            {
                                bucketTagFav = '1';
                            }

                            Game swGameSw = new Game(swIndex, m) 
                            { 
                                IsFavorite = true, 
                                Sortkey = $"{bucketTagFav}_{m.Name} {swIndex.SystemName} {swGroupingKeySortkey}\x0001::{swGroupingWeight:00}::{NormalizeTitle(swIndex.Title ?? swIndex.Name)}" 
                            };
                            combinedFavorites.Add(swGameSw);
                        }
                    }
                }
            }
        }

        // In Favorites-only mode any translated filter drops every software favorite, leaving only
        // the filtered machine favorites.
        if (this.FavoritesMode == FavoritesMode.Favorites && !string.IsNullOrEmpty(fullActualFilter))
        {
            combinedFavorites.Clear();
        }

        // Arcade views never show software favorites, even those kept by the Arcade preset
        // exception above.
        if (filterArcadeOnly || isArcadeList)
        {
            combinedFavorites.Clear();
        }

        // Machine favorites are always ordered by normalized description, independent of the
        // grouping setting.
        var sortedLocalFavorites = localFavorites.OrderBy(g => NormalizeTitle(g.Description), StringComparer.CurrentCultureIgnoreCase);

        // Group softlist favorites by sort key when group_softlist_favorites is enabled;
        // otherwise sort everything alphabetically by title.
        IEnumerable<Game> finalCombinedFavorites;
        if (SettingsManager.group_softlist_favorites)
        {
            // OrderBy (not OrderByDescending) so root rows (bucket '1')
            // sort ABOVE their other-host variants, keeping the root as the group header.
            var sortedFavSoftlists = combinedFavorites.OrderBy(g => g.Sortkey, StringComparer.OrdinalIgnoreCase);
            // Grouped mode puts machine favorites first, then software favorites in sort-key
            // order.
            finalCombinedFavorites = sortedLocalFavorites.Concat(sortedFavSoftlists);
        }
        else
        {
            var sortedFavSoftlists = combinedFavorites.OrderBy(g => NormalizeTitle(g.Description), StringComparer.CurrentCultureIgnoreCase);
            // Ungrouped mode re-sorts the concatenation, so machine and software favorites
            // interleave alphabetically.
            finalCombinedFavorites = sortedLocalFavorites.Concat(sortedFavSoftlists).OrderBy(g => NormalizeTitle(g.Description), StringComparer.CurrentCultureIgnoreCase);
        }

        List<Game> favoritesList;
        List<Game> mainList;

        if (this.FavoritesMode == FavoritesMode.Favorites)
        {
            // The Select sets Index and IsFavoriteList on each Game as a side effect; ToList
            // forces it to run once.
            favoritesList = finalCombinedFavorites.Select((m, i) => { m.Index = i; m.IsFavoriteList = true; return m; }).ToList();
            mainList = new List<Game>();
        }
        else
        {
            // Favorites appear above the main list only in FavoritesAndGames mode, with no custom
            // list other than Arcade, and either no user text or favorites allowed in filtered
            // results.
            if (this.FavoritesMode == FavoritesMode.FavoritesAndGames && (!hasCustomList || isArcadeList) && (string.IsNullOrEmpty(actualFilter) || SettingsManager.include_favorites_in_filter))
            {
                favoritesList = finalCombinedFavorites.Select((m, i) => { m.Index = i; m.IsFavoriteList = true; return m; }).ToList();
            }
            else
            {
                favoritesList = new List<Game>();
            }

            IEnumerable<Machine> finalMainList = machineQuery;
            // With no filter text the toggle clauses were never injected, so the same toggles are
            // applied here; mechanical machines are hidden only when not working and IsMechanical
            // is "yes".
            if (string.IsNullOrEmpty(legacyFilterString) && (!hasCustomList || isArcadeList))
            {
                if (SettingsManager.hide_clones) finalMainList = finalMainList.Where(m => string.IsNullOrEmpty(m.CloneOf));
                if (SettingsManager.hide_nonworking) finalMainList = finalMainList.Where(m => m.Working);
                if (SettingsManager.hide_nonworking_mechanical) finalMainList = finalMainList.Where(m => m.IsMechanical != "yes" || m.Working);
            }

            // Main indices continue after favorites so Index is unique across both lists; with 3
            // favorites the first main row gets Index 3.
            int favCount = favoritesList.Count;
            var combinedList = finalMainList.Select(m => new Game(m)).ToList().Concat(softlistGames).ToList();
                  
            if (combinedList.Count > 0)
            {
                // Filtered results use HybridGameComparer; unfiltered ones follow the composite
                // Sortkey with culture-aware, case-insensitive comparison.
                if (hasUserFilter)
                {
                    combinedList.Sort(new HybridGameComparer());
                }
                else
                {
                    combinedList.Sort((x, y) => string.Compare(x.Sortkey, y.Sortkey, StringComparison.CurrentCultureIgnoreCase));
                }
            }
            // The count includes software rows as well as machines.
            FilteredMachineCount = combinedList.Count;

            mainList = combinedList.Select((g, i) => { g.Index = i + favCount; g.IsFavoriteList = false; return g; }).ToList();
        }

        if (this.FavoritesMode == FavoritesMode.Favorites)
        {
            // In Favorites-only mode the main list is empty, so the count reported is 0.
            FilteredMachineCount = mainList.Count;
        }

        swTotal.Stop();
        StartupProfiler.AddEvent("Gamelist Filter (RAM)", swTotal.ElapsedMilliseconds);
        LogDebug($"--- BuildGameLists: Finished in-memory query. FilteredMachineCount: {FilteredMachineCount}");

        return (favoritesList, mainList);
    }

    /// <summary>
    /// Whole-word, case-insensitive: "PAL" is found in "Game (PAL)" but not in "Paladin".
    /// </summary>
    private static bool ContainsWord(string text, string word)
    {
        // Regex.Escape makes characters such as "(" in the word literal; callers pass non-empty
        // text, as the region check tests Title before calling.
        return Regex.IsMatch(text, @"\b" + Regex.Escape(word) + @"\b", RegexOptions.IgnoreCase);
    }
}
