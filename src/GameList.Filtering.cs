/*
 * Builds the two lists the control shows: a favorites section and a games section, each a list of
 * Game entries whose Index values run on from one list into the other. Outside the software-list
 * view the work goes to BuildGameLists. Inside it, one of two paths runs. A fast path handles the
 * unfiltered dropdown. The full path takes tokens out of the filter, translates the rest, and
 * applies region, expression, working and clone filters. It then maps each software item to the
 * machines that list it and adds the favorite software. FilteringInProgress is raised with true on
 * entry and with false before each return.
 */
using IV_Play.Classes;
using IV_Play.Data;
using IV_Play.Data.Models;
using System.Linq;

namespace IV_Play;

/// <summary>
/// Represents a user control that displays a list of games.
/// </summary>
public partial class GameList : UserControl
{
    /// <summary>
    /// Asynchronously generates the favorites list and the games list based on the current search filter and view.
    /// </summary>
    /// <param name="saveCache">Indicates whether to save the resulting list to a cache or not.</param>
    /// <param name="softwareList">A new software list to show, or null to keep the current one.</param>
    /// <returns>A Task that represents the asynchronous operation. The task result contains the favorites list and the games list.</returns>
    public async Task<(List<Game> FilteredGames, List<Game> UnfilteredGames)> GenerateFilteredListsAsync(Game gameToRestore = null, List<SoftlistIndexItem>? softwareList = null, bool saveCache = false)
    {
        // Each return below raises this event again with false, including the fast path and the
        // empty-result exit, so a listener can toggle a busy state in matching pairs.
        FilteringInProgress?.Invoke(true);

        var isNewSoftlistView = softwareList is not null;
        LogDebug($"GenerateFilteredListsAsync triggered. IsNewSoftlistView: {isNewSoftlistView}. IsInSoftlistView: {IsInSoftlistView}. SaveCache: {saveCache}");

        // A non-null softwareList replaces the stored source list that both softlist paths read.
        // Passing null reuses the last stored list, so refiltering works on the same source items.
        if (isNewSoftlistView)
            _originalSoftwareList = softwareList;

        // The mode is read once into a local so every placement decision in this call uses the
        // same value.
        var modeForThisGeneration = FavoritesMode;
        LogDebug($"[GenFilterLists] Global FavoritesMode={FavoritesMode}, IsInSoftlistView={IsInSoftlistView}. Using modeForThisGeneration={modeForThisGeneration}.");

        List<Game> filteredGames;
        List<Game> unfilteredGames;

        if (IsInSoftlistView)
        {
            // Optimized Dropdown Path: If not filtering, skip expensive Game wrapping and Favorite filtering logic
            if (string.IsNullOrEmpty(Filter) && _originalSoftwareList is not null && _currentSystemProvider is not null)
            {
                // The fast path filters only by the current machine's region. An item with a
                // non-empty Compatibility skips the title check entirely. For example, with region
                // "NTSC", an item with empty Compatibility titled "X (PAL)" resolves to "PAL" and
                // is dropped, while a plain "X" stays.
                var regionFilter = _currentMachineRegion;
                IEnumerable<SoftlistIndexItem> initialItems = _originalSoftwareList;

                if (!string.IsNullOrEmpty(regionFilter))
                    initialItems = initialItems.Where(item =>
                    {
                        var comp = item.Compatibility;
                        // This fast path uses only the "(PAL)" and "(NTSC)" tags, so a word that
                        // merely holds those letters does not count. A title tagged with both stays
                        // unknown and is kept.
                        if (string.IsNullOrEmpty(comp) && !string.IsNullOrEmpty(item.Title))
                        {
                            var containsPal = item.Title.Contains("(PAL)", StringComparison.OrdinalIgnoreCase);
                            var containsNtsc = item.Title.Contains("(NTSC)", StringComparison.OrdinalIgnoreCase);
                            if (containsPal && !containsNtsc) comp = "PAL";
                            else if (containsNtsc && !containsPal) comp = "NTSC";
                        }

                        if (string.IsNullOrEmpty(comp)) return true;

                        return string.Equals(comp, regionFilter, StringComparison.OrdinalIgnoreCase);
                    });

                // The machine is found by a case-insensitive name match and may be null. In that
                // case each Game gets a null machine, and SystemName falls back to the item's own
                // SystemName.
                var machine = IV_Play.Data.DatabaseManager.AllMachines
                    .FirstOrDefault(m => m.Name.Equals(_currentSystemProvider.Name, StringComparison.OrdinalIgnoreCase));

                var filteredList = new List<Game>();
                var favoritesVisibleList = new List<Game>();

                foreach (var item in initialItems)
                {
                    // Each item always yields one games-list entry. A favorite also yields a
                    // separate Game object for the favorites list, so the two entries can carry
                    // different IsFavoriteList and Index values.
                    var g = new Game(item, machine);
                    g.SystemName = machine?.Name ?? item.SystemName;
                    g.ParentSystemName = machine?.Name;
                    g.SoftlistName = item.SystemName;
                    // Favorite keys are the softlist name and the item name joined by a slash, the
                    // same shape used at the later favorite checks in this method.
                    var itemFavKey = $"{item.SystemName}/{item.Name}";
                    g.IsFavorite = IV_Play.Data.DatabaseManager.FavoriteKeys.Contains(itemFavKey);
                    if (g.IsFavorite)
                    {
                        var favGame = new Game(item, machine)
                        {
                            SystemName = g.SystemName,
                            ParentSystemName = g.ParentSystemName,
                            SoftlistName = g.SoftlistName,
                            IsFavorite = true,
                            IsFavoriteList = true
                        };
                        favoritesVisibleList.Add(favGame);
                    }
                    g.IsFavoriteList = false;
                    filteredList.Add(g);
                }

                // With grouping on, favorites use the same natural softlist order as the games.
                // Otherwise they are ordered by Description alone, ignoring case in the current
                // culture.
                if (SettingsManager.group_softlist_favorites)
                {
                    favoritesVisibleList.Sort(CompareSoftlistNatural);
                }
                else
                {
                    favoritesVisibleList.Sort((x, y) => string.Compare(x.Description, y.Description, StringComparison.CurrentCultureIgnoreCase));
                }

                filteredList.Sort(CompareSoftlistNatural);

                // Favorites are numbered first and games continue after them. For example, 3
                // favorites and 10 items give favorites Index 0–2 and games Index 3–12.
                for (var i = 0; i < favoritesVisibleList.Count; i++)
                {
                    favoritesVisibleList[i].Index = i;
                }

                var gamesStartIndex = favoritesVisibleList.Count;
                for (var i = 0; i < filteredList.Count; i++)
                {
                    filteredList[i].Index = i + gamesStartIndex;
                }

                FilteringInProgress?.Invoke(false);

                // The count covers only the games list; favorite copies are not included.
                FilteredMachineCount = filteredList.Count;
                return (favoritesVisibleList, filteredList);
            }

            // The full path starts here. Text matched by SuppressFavoritesRegex is replaced with a
            // space before tokens are read, so it never reaches the parser or the substring
            // fallback.
            var items = _originalSoftwareList.AsEnumerable();
            var actualFilter = SuppressFavoritesRegex.Replace(Filter ?? "", " ").Trim();

            // Session-Local Overrides
            var targetSystem = ExtractToken(ref actualFilter, "target_system");
            // ExtractToken takes the string by ref and can shorten it, so each token is gone
            // before the next call and before translation. Tokens typed directly win over the same
            // tokens found in the translated text below.
            var targetRegion = ExtractToken(ref actualFilter, "target_region");
            var targetSoftware = ExtractToken(ref actualFilter, "target_software");

            // The translated string can carry its own system and region tokens. They are used only
            // when the raw filter did not already supply one.
            var translated = NaturalLanguageParser.Translate(actualFilter);

            var systemFromNlp = ExtractToken(ref translated, "target_system");
            if (!string.IsNullOrEmpty(systemFromNlp) && string.IsNullOrEmpty(targetSystem)) targetSystem = systemFromNlp;

            var regionFromNlp = ExtractToken(ref translated, "target_region");
            if (!string.IsNullOrEmpty(regionFromNlp) && string.IsNullOrEmpty(targetRegion)) targetRegion = regionFromNlp;

            // An explicit region overrides the machine's region. When no region token was given,
            // the machine region applies.
            var effectiveRegion = targetRegion ?? _currentMachineRegion;

            var filterString = translated;
            // These flags are read from the translated string before the strings are removed
            // below. includeFavorites drives the step that drops favorite software from the items.
            // The contents flag is read from the raw Filter instead, since special_filter text may
            // not survive translation.
            var includeFavorites = filterString.Contains("IsFavorite = false");
            var contentsBypassGlobalWorking = (Filter ?? "").Contains("special_filter:softlist_contents", StringComparison.OrdinalIgnoreCase);
            var excludeNonWorking = filterString.Contains("IsWorking = true");
            var onlyNonWorking = filterString.Contains("IsWorking = false");
            var excludeClones = filterString.Contains("CloneOf = \"\"");

            // At most one name set is built. When both working flags appear, excludeNonWorking is
            // the one that takes effect.
            HashSet<string>? workingMachineNames = null;
            HashSet<string>? nonWorkingMachineNames = null;

            // ALWAYS strip boolean flags from filterString so the FilterExpressionParser never sees 'IsWorking = true' and throws.
            filterString = CleanFilterString(filterString, "IsWorking = true");
            filterString = CleanFilterString(filterString, "IsWorking = false");
            filterString = CleanFilterString(filterString, "CloneOf = \"\"");

            if (excludeNonWorking)
            {
                workingMachineNames = IV_Play.Data.DatabaseManager.AllMachines
                    .Where(m => m.Working)
                    .Select(m => m.Name)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            else if (onlyNonWorking)
            {
                nonWorkingMachineNames = IV_Play.Data.DatabaseManager.AllMachines
                    .Where(m => !m.Working)
                    .Select(m => m.Name)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            // This region test knows more title tags than the fast path. (Europe), (Aus) and
            // (Australia) count as PAL; (USA), (Japan) and (JPN) count as NTSC. A title such as "X
            // (USA) (Europe)" matches both and is kept as unknown.
            if (!string.IsNullOrEmpty(effectiveRegion))
            {
                items = items.Where(item =>
                {
                    var comp = item.Compatibility;
                    if (string.IsNullOrEmpty(comp) && !string.IsNullOrEmpty(item.Title))
                    {
                        var containsPal = item.Title.Contains("(PAL)", StringComparison.OrdinalIgnoreCase) ||
                                          item.Title.Contains("(Europe)", StringComparison.OrdinalIgnoreCase) ||
                                          item.Title.Contains("(Aus)", StringComparison.OrdinalIgnoreCase) ||
                                          item.Title.Contains("(Australia)", StringComparison.OrdinalIgnoreCase);

                        var containsNtsc = item.Title.Contains("(NTSC)", StringComparison.OrdinalIgnoreCase) ||
                                           item.Title.Contains("(USA)", StringComparison.OrdinalIgnoreCase) ||
                                           item.Title.Contains("(Japan)", StringComparison.OrdinalIgnoreCase) ||
                                           item.Title.Contains("(JPN)", StringComparison.OrdinalIgnoreCase);

                        if (containsPal && !containsNtsc) comp = "PAL";
                        else if (containsNtsc && !containsPal) comp = "NTSC";
                    }

                    if (string.IsNullOrEmpty(comp)) return true;

                    return string.Equals(comp, effectiveRegion, StringComparison.OrdinalIgnoreCase);
                });
            }

            // What remains of the filter is compiled into a predicate. If parsing throws
            // FilterParseException, the code falls back to a substring search. That search uses
            // the untranslated actualFilter, lowercased, against the lowercase title, name and
            // manufacturer fields and the raw Year.
            if (!string.IsNullOrEmpty(filterString))
            {
                try
                {
                    var filterFunc = FilterExpressionParser.Parse<SoftlistIndexItem>(filterString).Compile();
                    items = items.Where(filterFunc);
                }
                catch (FilterParseException)
                {
                    var filterLower = actualFilter.ToLowerInvariant();
                    items = items.Where(item =>
                        item.Title_lower?.Contains(filterLower) == true ||
                        item.Name_lower?.Contains(filterLower) == true ||
                        item.Manufacturer_lower?.Contains(filterLower) == true ||
                        item.Year?.Contains(filterLower) == true);
                }
            }
            else if (!contentsBypassGlobalWorking)
            {
                // The global hide-clones and hide-non-working settings apply only when no
                // expression is left. They are also skipped for the softlist contents filter, so
                // an explicit query controls these itself.
                if (SettingsManager.hide_clones)
                    items = items.Where(i => !i.IsClone);

                if (SettingsManager.hide_nonworking)
                    items = items.Where(i => i.IsWorking);
            }

            // IsStrictScopeMismatch gets the untranslated filter text and removes items it reports
            // as out of scope.
            if (!string.IsNullOrEmpty(actualFilter))
                items = items.Where(item => !IsStrictScopeMismatch(item, actualFilter));

            // Favorite software is removed here by the same slash-joined key used elsewhere in
            // this method.
            if (includeFavorites) items = items.Where(s => !IV_Play.Data.DatabaseManager.FavoriteKeys.Contains($"{s.SystemName}/{s.Name}"));

            // All Where clauses above are deferred. They run once here when the chain is
            // materialized.
            var itemList = items.ToList();
            // With nothing left, both lists come back empty and the count is zero, so later steps
            // never see an empty item set.
            if (itemList == null || itemList.Count == 0)
            {
                LogDebug("[Softlist] No matching software items after filtering. Returning empty lists safely.");
                var emptyFiltered = new List<Game>();
                var emptyUnfiltered = new List<Game>();
                FilteredMachineCount = 0;
                FilteringInProgress?.Invoke(false);
                return (emptyFiltered, emptyUnfiltered);
            }

            // A target_software token keeps only the exact item name, ignoring case. Clones of
            // that name are not kept here.
            if (!string.IsNullOrEmpty(targetSoftware))
            {
                itemList = itemList.Where(i => i.Name.Equals(targetSoftware, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            if (excludeClones)
            {
                itemList = itemList.Where(i => !i.IsClone).ToList();
            }

            // With excludeNonWorking, an item survives only if it is working and its
            // ParentSystemName is non-empty and names a working machine. With onlyNonWorking, it
            // survives if it is itself non-working or its parent machine is.
            if (excludeNonWorking && workingMachineNames is not null)
            {
                itemList = itemList.Where(item =>
                    item.IsWorking &&
                    !string.IsNullOrEmpty(item.ParentSystemName) &&
                    workingMachineNames.Contains(item.ParentSystemName)).ToList();
            }
            else if (onlyNonWorking && nonWorkingMachineNames is not null)
            {
                itemList = itemList.Where(item =>
                    !item.IsWorking ||
                    (!string.IsNullOrEmpty(item.ParentSystemName) && nonWorkingMachineNames.Contains(item.ParentSystemName))).ToList();
            }

            var favoritesList = new List<Game>();
            var unfilteredList = new List<Game>();

            // Favorites are merged into this generation only in FavoritesAndGames mode, and then
            // only with an empty filter or when include_favorites_in_filter is set. In Favorites
            // mode this stays false.
            var includeFavoritesInList = (modeForThisGeneration == FavoritesMode.FavoritesAndGames &&
                                           (string.IsNullOrEmpty(Filter) ||
                                            SettingsManager.include_favorites_in_filter));

            // Include the machine "favorite" (the main game entry).
            if (_currentSystemProvider is not null && includeFavoritesInList && string.IsNullOrEmpty(Filter))
            {
                // With no filter, the current machine itself heads the favorites list when it is
                // marked favorite. The machine name is compared exactly here, unlike the
                // case-insensitive lookup in the fast path.
                var machine = IV_Play.Data.DatabaseManager.AllMachines.FirstOrDefault(m => m.Name == _currentSystemProvider.Name);
                if (machine is not null && machine.IsFavorite)
                {
                    var favGame = new Game(machine)
                    {
                        IsFavorite = true,
                        IsFavoriteList = true
                    };
                    favoritesList.Add(favGame);
                }
            }

            var softlists = itemList.Select(i => i.SystemName).Distinct();

            // Each softlist name present in the items maps to every machine whose SoftlistNameDb
            // contains that name as an ordinal substring. A softlist whose lookup throws is logged
            // and left out of the map.
            var machinesBySoftlist = new Dictionary<string, List<Machine>>();
            foreach (var slName in softlists)
            {
                try
                {
                    var machinesForSoftlist = IV_Play.Data.DatabaseManager.AllMachines
                        .Where(m => !string.IsNullOrEmpty(m.SoftlistNameDb) && m.SoftlistNameDb.Contains(slName))
                        .ToList();
                    machinesBySoftlist[slName] = machinesForSoftlist;
                }
                catch (Exception ex)
                {
                    LogDebug($"[GenFilterLists] Error mapping machine for softlist '{slName}': {ex.Message}");
                }
            }

            // This holds the names of the items that survived filtering. A clone is grouped under
            // its CloneOf only when that parent is in this set; otherwise it forms its own family.
            var availableSoftFamilies = new HashSet<string>(itemList.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);

            foreach (var item in itemList)
            {
                try
                {
                    // Items whose softlist has no machine mapping are skipped and appear in
                    // neither list.
                    if (!machinesBySoftlist.TryGetValue(item.SystemName, out var machines)) continue;

                    // The legacy grouping emits one entry per item and machine pair. The working
                    // test needs both the item and that machine to be working.
                    if (SettingsManager.enable_legacy_softlist_grouping)
                    {
                        foreach (var machine in machines)
                        {
                            var isItemWorking = item.IsWorking && machine.Working;

                            // Hardware working filter already backend-pruned. Skip UI filter if evaluated.
                            if (excludeNonWorking && !isItemWorking) continue;
                            if (onlyNonWorking && isItemWorking) continue;

                            if (!string.IsNullOrEmpty(targetSystem) && !machine.Name.Equals(targetSystem, StringComparison.OrdinalIgnoreCase))
                                continue;

                            var normalizedKeyLeg = NormalizeSoftlistGroupKey(item);
                            // Machines that look like PAL raise the weight to at least 2. For
                            // example, a weight of 0 becomes 2 and a weight of 3 is unchanged. The
                            // parent rule below then overrides either value.
                            var weightLeg = GetSoftlistSortWeight(item);

                            // [Softlist] Region Weighting
                            if ((machine.Description.Contains("(PAL)", StringComparison.OrdinalIgnoreCase) ||
                                 machine.Name.EndsWith("p", StringComparison.OrdinalIgnoreCase) ||
                                 machine.Name.EndsWith("pal", StringComparison.OrdinalIgnoreCase)) && weightLeg < 2)
                            {
                                weightLeg = 2;
                            }

                            // Parent / Master Weighting: Force parent items to the very top (-1)
                            if (item.Name.Equals(normalizedKeyLeg, StringComparison.OrdinalIgnoreCase))
                            {
                                // The weight is formatted with "00", so -1 becomes "-01". Where
                                // Sortkey is compared ordinally, as in the grouped favorites sort,
                                // '-' sorts before '0', so the parent precedes siblings weighted
                                // 00 to 99.
                                weightLeg = -1;
                            }

                            char machineWeightLeg = '2'; // HOST/Clone machines go 2nd

                            // Default machine goes 1st
                            if (machine.Name.Equals(item.SystemName, StringComparison.OrdinalIgnoreCase))
                            {
                                // '1' ranks the machine named after the softlist ahead of every
                                // other machine that lists it, because this character leads the
                                // Sortkey.
                                machineWeightLeg = '1';
                            }

                            var gameLeg = new Game(item, machine)
                            {
                                Sortkey = $"{machineWeightLeg}_{machine.Name} {item.SystemName} {normalizedKeyLeg}\u0001::{weightLeg:00}::{NormalizeTitle(item.Title ?? item.Name)}",
                            };

                            // When favorites are merged into the list and a filter is set, a
                            // favorite is left out of the games list in this branch.
                            var isFavorite = IV_Play.Data.DatabaseManager.FavoriteKeys.Contains($"{item.SystemName}/{item.Name}");

                            if (isFavorite && includeFavoritesInList && !string.IsNullOrEmpty(Filter))
                                continue;

                            gameLeg.IsFavorite = isFavorite;
                            gameLeg.IsFamilyGroup = false;
                            gameLeg.FamilyKey = normalizedKeyLeg;
                            gameLeg.FamilyTitle = item.Title;
                            gameLeg.FamilyCount = 1;
                            gameLeg.SystemName = machine.Name;
                            gameLeg.ParentSystemName = machine.Name;
                            gameLeg.SoftlistName = item.SystemName;

                            // In Favorites mode only favorites are kept, and they go to the
                            // favorites list. In every other mode each entry goes to the games
                            // list, favorite or not.
                            if (modeForThisGeneration == FavoritesMode.Favorites && isFavorite)
                            {
                                favoritesList.Add(gameLeg);
                            }
                            else if (modeForThisGeneration != FavoritesMode.Favorites)
                            {
                                // Always add to Games list when not in Favorites mode, even if individual items are favorites, 
                                // so standard Games sections still capture non-grouped entries as before.
                                unfilteredList.Add(gameLeg);
                            }
                        }
                    }
                    else
                    {
                        // [New Grouping Engine] & [Jump Logic Lockdown]
                        var baseMachineCandidates = new List<Machine>();
                        // Candidate machines pass the same working and target-system tests as the
                        // legacy branch. An item with no candidate produces no entry.
                        foreach (var m in machines)
                        {
                            var isItemWorking = item.IsWorking && m.Working;
                            if (excludeNonWorking && !isItemWorking) continue;
                            if (onlyNonWorking && isItemWorking) continue;
                            if (!string.IsNullOrEmpty(targetSystem) && !m.Name.Equals(targetSystem, StringComparison.OrdinalIgnoreCase)) continue;
                            baseMachineCandidates.Add(m);
                        }

                        if (baseMachineCandidates.Count == 0) continue;

                        // Collapsing into one family row needs more than one candidate, no
                        // target_software token, and the non-softlist view flag.
                        var hasMultipleVersions = (!IsInSoftlistView && string.IsNullOrEmpty(targetSoftware) && baseMachineCandidates.Count > 1);
                        var isFavorite = IV_Play.Data.DatabaseManager.FavoriteKeys.Contains($"{item.SystemName}/{item.Name}");

                        if (!hasMultipleVersions)
                        {
                            foreach (var machine in baseMachineCandidates)
                            {
                                // Otherwise each candidate machine gets its own entry, with the
                                // family key chosen through availableSoftFamilies. PartName is the
                                // item's first part, or null when it has none.
                                var normalizedKeyFlat = !string.IsNullOrEmpty(item.CloneOf) && availableSoftFamilies.Contains(item.CloneOf) ? item.CloneOf : item.Name;
                                var weightFlat = GetSoftlistSortWeight(item);

                                if (string.Equals(item.Name, normalizedKeyFlat, StringComparison.OrdinalIgnoreCase))
                                    weightFlat = -1; // Force parent to top

                                char machineWeightFlat = machine.Name.Equals(item.SystemName, StringComparison.OrdinalIgnoreCase) ? '1' : '2'; // Default machine 1st, others 2nd

                                var gameFlat = new Game(item, machine)
                                {
                                    Sortkey = $"{machineWeightFlat}_{machine.Name} {item.SystemName} {normalizedKeyFlat}\u0001::{weightFlat:00}::{NormalizeTitle(item.Title ?? item.Name)}",
                                    IsFavorite = isFavorite,
                                    PartName = item.Parts?.FirstOrDefault()?.Name,
                                    IsFamilyGroup = false,
                                    FamilyKey = normalizedKeyFlat,
                                    FamilyTitle = item.Title,
                                    FamilyCount = 1,
                                    SystemName = machine.Name,
                                    ParentSystemName = machine.Name,
                                    SoftlistName = item.SystemName
                                };

                                // Favorites mode
                                if (!includeFavoritesInList && modeForThisGeneration == FavoritesMode.Favorites && isFavorite)
                                {
                                    // includeFavoritesInList is always false in Favorites mode, so
                                    // in that mode every favorite reaches this list.
                                    favoritesList.Add(gameFlat);
                                }

                                // Games/only mode
                                if (modeForThisGeneration != FavoritesMode.Favorites)
                                {
                                    unfilteredList.Add(gameFlat);
                                }
                            }

                            continue;
                        }

                        // A single row stands for all candidates, using the first candidate
                        // machine. For example, three candidates give FamilyCount 3 and a
                        // Description of "Title (3 versions)".
                        var selectedMachine = baseMachineCandidates.First();

                        var normalizedKeyNew = !string.IsNullOrEmpty(item.CloneOf) && availableSoftFamilies.Contains(item.CloneOf) ? item.CloneOf : item.Name;
                        var weightNew = GetSoftlistSortWeight(item);

                        if (string.Equals(item.Name, normalizedKeyNew, StringComparison.OrdinalIgnoreCase))
                            weightNew = -1; // Force parent to top

                        char machineWeightNew = '1'; // Default machine (1st)

                        var gameNew = new Game(item, selectedMachine)
                        {
                            Sortkey = $"{machineWeightNew}_{selectedMachine.Name} {item.SystemName} {normalizedKeyNew}\u0001::{weightNew:00}::{NormalizeTitle(item.Title ?? item.Name)}",
                            IsFavorite = isFavorite,
                            PartName = item.Parts?.FirstOrDefault()?.Name,
                            IsFamilyGroup = true,
                            FamilyKey = normalizedKeyNew,
                            FamilyTitle = item.Title,
                            FamilyCount = baseMachineCandidates.Count,
                            Description = $"{item.Title} ({baseMachineCandidates.Count} versions)",
                            SystemName = selectedMachine.Name,
                            ParentSystemName = selectedMachine.Name,
                            SoftlistName = item.SystemName
                        };

                        // Always add to Games list if not in Favorites view
                        if (modeForThisGeneration != FavoritesMode.Favorites)
                        {
                            // A grouped row is never placed in the favorites list from here.
                            // Favorites reach that list through the merge below.
                            unfilteredList.Add(gameNew);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one item is logged, and the loop carries on with the next item.
                    LogDebug($"Error processing softlist item '{item.Name}': {ex.Message}");
                }
            }

            // Favorite software is looked up by key in SoftlistIndex. It is kept only when its
            // softlist appears among the filtered items and, with a target_software token, when
            // its name or CloneOf matches that token. Each kept favorite is paired with the first
            // machine mapped to its softlist.
            if (includeFavoritesInList)
            {
                var requestedFavoriteSoftwareKeys = IV_Play.Data.DatabaseManager.FavoriteKeys
                    .Where(k => k.Contains("/"))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                var extraFavoriteSoftwareCandidates = new List<(SoftlistIndexItem Item, Machine Machine)>();

                foreach (var favoriteSoftwareKey in requestedFavoriteSoftwareKeys)
                {
                    if (!IV_Play.Data.DatabaseManager.SoftlistIndex.TryGetValue(favoriteSoftwareKey, out var favoriteSoftwareItem))
                        continue;

                    // Only include favorites that belong to this system. The DB SoftlistIndex may contain
                    // entries from other systems that share the same SystemName prefix; ensure we only
                    // consider softlist entries that correspond to the machines we care about (`softlists`).
                    if (!softlists.Contains(favoriteSoftwareItem.SystemName))
                        continue;

                    if (!string.IsNullOrEmpty(targetSoftware) &&
                        !favoriteSoftwareItem.Name.Equals(targetSoftware, StringComparison.OrdinalIgnoreCase) &&
                        (string.IsNullOrEmpty(favoriteSoftwareItem.CloneOf) ||
                         !favoriteSoftwareItem.CloneOf.Equals(targetSoftware, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    var candidateMachines = machinesBySoftlist.ContainsKey(favoriteSoftwareItem.SystemName)
                        ? machinesBySoftlist[favoriteSoftwareItem.SystemName]
                        : new List<Machine>();

                    if (candidateMachines.Count > 0)
                    {
                        extraFavoriteSoftwareCandidates.Add((favoriteSoftwareItem, candidateMachines.First()));
                    }
                }

                // Favorites are grouped by CloneOf, or by Name when CloneOf is empty. Unlike the
                // games entries, this ignores whether the parent survived filtering.
                var existingFavoriteSoftwareGroups = extraFavoriteSoftwareCandidates
                    .GroupBy(x => !string.IsNullOrEmpty(x.Item.CloneOf) ? x.Item.CloneOf : x.Item.Name, StringComparer.OrdinalIgnoreCase);

                foreach (var group in existingFavoriteSoftwareGroups)
                {
                    var itemsInFavoriteGroup = group.ToList();

                    // One row per favorite is used with legacy grouping, in the softlist view,
                    // with a target_software token, or when the group has a single member.
                    if (SettingsManager.enable_legacy_softlist_grouping || IsInSoftlistView || !string.IsNullOrEmpty(targetSoftware) || itemsInFavoriteGroup.Count <= 1)
                    {
                        // Legacy / Flat Grouping: add individual entries
                        foreach (var tuple in itemsInFavoriteGroup)
                        {
                            var itemLeg = tuple.Item;
                            var machineLeg = tuple.Machine;

                            var normalizedKeyFavLeg = !string.IsNullOrEmpty(itemLeg.CloneOf) ? itemLeg.CloneOf : itemLeg.Name;
                            var legWeight = GetSoftlistSortWeight(itemLeg);

                            if (string.Equals(itemLeg.Name, normalizedKeyFavLeg, StringComparison.OrdinalIgnoreCase))
                                legWeight = -1;

                            // These rows use machine weight '2' whatever the machine, so in an
                            // ordinal Sortkey order they follow rows with weight '1'.
                            char machineWeightFavLeg = '2'; // HOST/Clone machines go 2nd

                            var favGameLeg = new Game(itemLeg, machineLeg)
                            {
                                Sortkey = $"{machineWeightFavLeg}_{machineLeg.Name} {itemLeg.SystemName} {normalizedKeyFavLeg}\u0001::{legWeight:00}::{NormalizeTitle(itemLeg.Title ?? itemLeg.Name)}",
                                IsFavorite = true,
                                IsFamilyGroup = false,
                                FamilyKey = normalizedKeyFavLeg,
                                FamilyTitle = itemLeg.Title,
                                FamilyCount = 1,
                                PartName = itemLeg.Parts?.FirstOrDefault()?.Name,
                                SystemName = machineLeg.Name,
                                ParentSystemName = machineLeg.Name,
                                SoftlistName = itemLeg.SystemName
                            };

                            favoritesList.Add(favGameLeg);
                        }
                        continue;
                    }

                    // A multi-member group collapses into one row built from its first favorite.
                    // For example, two favorites give a Description of "Title (2 favorites)".
                    var representativeEntry = itemsInFavoriteGroup.First();
                    var representativeSoftware = representativeEntry.Item;
                    var normalizedKeyFav = !string.IsNullOrEmpty(representativeSoftware.CloneOf) ? representativeSoftware.CloneOf : representativeSoftware.Name;
                    var weightFav = GetSoftlistSortWeight(representativeSoftware);

                    if (string.Equals(representativeSoftware.Name, normalizedKeyFav, StringComparison.OrdinalIgnoreCase))
                        weightFav = -1;

                    char machineWeightFav = '1'; // Default machine (1st!)

                    var favoriteGroupGame = new Game(representativeSoftware, representativeEntry.Machine)
                    {
                        Sortkey = $"{machineWeightFav}_{representativeEntry.Machine.Name} {representativeEntry.Item.SystemName} {normalizedKeyFav}\u0001::{weightFav:00}::{NormalizeTitle(representativeSoftware.Title ?? representativeSoftware.Name)}",
                        IsFavorite = true,
                        IsFamilyGroup = true,
                        FamilyKey = normalizedKeyFav,
                        FamilyTitle = representativeSoftware.Title,
                        FamilyCount = itemsInFavoriteGroup.Count,
                        Description = $"{representativeSoftware.Title} ({itemsInFavoriteGroup.Count} favorites)",
                        PartName = representativeSoftware.Parts?.FirstOrDefault()?.Name,
                        SystemName = representativeEntry.Machine.Name,
                        ParentSystemName = representativeEntry.Machine.Name,
                        SoftlistName = representativeEntry.Item.SystemName
                    };

                    favoritesList.Add(favoriteGroupGame);
                }
            }

            // Optional grouping for favorites inside header
            if (SettingsManager.group_softlist_favorites)
            {
                // With grouping on, favorites follow the ordinal Sortkey. Indexes and the
                // favorites-list flag are set inside Select, so they take effect when ToList runs
                // and follow the sorted order.
                filteredGames = favoritesList.OrderBy(g => g.Sortkey, StringComparer.OrdinalIgnoreCase).Select((g, i) =>
                {
                    g.Index = i;
                    g.IsFavoriteList = true;
                    return g;
                }).ToList();
            }
            else
            {
                // Without grouping, favorites are ordered by their normalized Description,
                // ignoring case in the current culture.
                filteredGames = favoritesList.OrderBy(g => NormalizeTitle(g.Description), StringComparer.CurrentCultureIgnoreCase).Select((g, i) =>
                {
                    g.Index = i;
                    g.IsFavoriteList = true;
                    return g;
                }).ToList();
            }

            // HybridGameComparer sorts the games in place before they are numbered.
            unfilteredList.Sort(new HybridGameComparer());

            var favCount = filteredGames.Count;
            // Game indexes start after the last favorite, as in the fast path. For example, 4
            // favorites put the first game at Index 4.
            unfilteredGames = unfilteredList.Select((g, i) =>
            {
                g.Index = i + favCount;
                g.IsFavoriteList = false;
                return g;
            }).ToList();

            // The count again covers only the games list.
            FilteredMachineCount = unfilteredGames.Count;
        }
        else
        {
            // The machine view is built entirely by BuildGameLists. saveCache takes effect only on
            // this path.
            var finalLists = await BuildGameLists(saveCache);
            filteredGames = finalLists.Item1;
            unfilteredGames = finalLists.Item2;

            FilteringInProgress?.Invoke(false);
            return (filteredGames, unfilteredGames);
        }

        // Only the full softlist path reaches this return; every other path has already returned.
        FilteringInProgress?.Invoke(false);
        return (filteredGames, unfilteredGames);
    }
}
