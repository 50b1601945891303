/*
 * Central data layer for the machine list: a singleton whose instance methods work on process-wide
 * static collections. RebuildDatabaseAsync writes parsed machines into a new SQLite file, first
 * into Machines and then copied into MachinesSummary. LoadAllMachinesIntoMemoryAsync later reads
 * MachinesSummary, or the Machines entities through EF Core, into AllMachines. Favorites flow from
 * favorites.ini into FavoriteKeys and the in-memory IsFavorite flags through SyncFavoritesAsync,
 * then into both tables through UpdateFavoriteFlagsInDatabaseAsync. A separate binary cache file
 * holds the softlist index; SaveSoftlistIndexCache writes it, LoadSoftlistIndexCache reads it
 * back, and a fingerprint of the MAME executable ties it to one build.
 */
using IV_Play.Classes;
using IV_Play.Data.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;


namespace IV_Play.Data
{
    /// <summary>
    /// All data lives in static members, so every caller shares one AllMachines, FavoriteKeys and
    /// SoftlistIndex no matter how it reached this class. The instance from Instance only carries
    /// the database methods.
    /// </summary>
    public class DatabaseManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safety mode runs the private constructor at most
        /// once, on the first read of Instance, even when several threads ask at the same time.
        /// </summary>
        private static readonly Lazy<DatabaseManager> _instance = new(() => new DatabaseManager());

        public static DatabaseManager Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// When true, LoadAllMachinesIntoMemoryAsync first tries the flat MachinesSummary table
        /// with a raw reader. When false it goes straight to the EF Core load of every Machines
        /// entity.
        /// </summary>
        public static bool UseSummaryTableForLoad { get; set; } = true;
        /// <summary>
        /// The loaders replace this as a whole list and never append to it, so code holding the old
        /// reference keeps seeing the old machines after a reload. The favorite methods change the
        /// Machine objects inside it in place.
        /// </summary>
        public static List<Machine> AllMachines { get; private set; } = new();
        /// <summary>
        /// Case-insensitive, so a favorites.ini line GAME1 matches a machine named game1.
        /// SyncFavoritesAsync swaps in a new set, while the clearing paths empty this same set in
        /// place.
        /// </summary>
        public static HashSet<string> FavoriteKeys { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// LoadSoftlistIndexCache builds the keys as SystemName/Name. An item game1 of system sys1
        /// is stored under sys1/game1 and can also be found as SYS1/GAME1.
        /// </summary>
        public static Dictionary<string, SoftlistIndexItem> SoftlistIndex { get; set; } = new(StringComparer.OrdinalIgnoreCase); // Holds lightweight softlist data
        public static Dictionary<string, string> SoftlistToMachineMap { get; set; } = new(StringComparer.OrdinalIgnoreCase); // Maps system_item to machine_name
        public static Dictionary<string, string> DeviceToHostMap { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Backing field for AllSystemNames; null means it has not been computed yet.
        /// </summary>
        private static HashSet<string>? _allSystemNames;

        public static HashSet<string> AllSystemNames
        {
            get
            {
                // Computed once, on the first read, from whatever SoftlistIndex holds at that
                // moment. Only this getter assigns the field, so the set stays as it was first
                // built.
                if (_allSystemNames == null)
                {
                    // Blank or whitespace-only system names are dropped and duplicates collapse
                    // case-insensitively, so items from sys1 and SYS1 give one entry.
                    _allSystemNames = SoftlistIndex.Values
                        .Select(i => i.SystemName)
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                }
                return _allSystemNames;
            }
        }

        /// <summary>
        /// GetMameInfo treats any database whose stored SchemaVersion is lower than this value as
        /// outdated and returns null for it.
        /// </summary>
        public const int CURRENT_SCHEMA_VERSION = Constants.DB_SCHEMA_VERSION;
        /// <summary>
        /// Defines parent-clone compatibility for software.
        /// Key: The clone system name (e.g., "a1200").
        /// Value: A list of compatible parent systems (e.g., "a800").
        /// </summary>
        public static readonly Dictionary<string, List<string>> CompatibilityMap =
            new(StringComparer.OrdinalIgnoreCase)
            {
                // Core parent-clone relationships
                { "a400", new List<string> { "a800" } },
                { "a600xl", new List<string> { "a800" } },
                { "a1200xl", new List<string> { "a800" } },
                { "gb", new List<string> { "gbc", "sgb" } },
                { "gbc", new List<string> { "gba" } },
                { "32x", new List<string> { "megadriv", "genesis" } },
                { "segacd", new List<string> { "megadriv", "genesis" } }
            };

        /// <summary>
        /// The standard art folder names, indexed like SettingsManager.ArtPaths (0 is "None", then
        /// the folders in the order SettingsManager.SetPaths adds them).
        /// </summary>
        public static readonly List<string> ArtTypes = new()
        {
            "None", "snap", "flyers", "cabinets", "cpanel", "marquees", "pcb", "titles", "bosses", "ends",
            "gameover", "logo", "scores", "select", "versus", "howto", "warning", "artpreview"
        };

        /// <summary>
        /// Read on every call, so switching the debug setting takes effect without a restart.
        /// </summary>
        private static bool _debugMode => SettingsManager.debug_mode;

        /// <summary>
        /// Adds a [DBM] prefix and writes only while debug mode is on. Paths that must always be
        /// recorded call Logger.WriteToLog directly instead.
        /// </summary>
        private static void LogDebug(string message)
        {
            if (_debugMode)
            {
                Logger.LogDebug($"[DBM] {message}");
            }
        }


        // Private constructor for singleton
        private DatabaseManager()
        {
        }

        public IvPlayDbContext GetContext()
        {
            var context = new IvPlayDbContext();
            // SQLite stores WAL journal mode in the database file itself, so it also holds for
            // later connections.
            context.Database.ExecuteSqlRaw("PRAGMA journal_mode = WAL;");
            context.Database.ExecuteSqlRaw("PRAGMA synchronous = OFF;");
            // SQLite reads a negative cache_size as a size in KiB rather than a number of pages.
            context.Database.ExecuteSqlRaw("PRAGMA cache_size = -65536;"); // 64MB Cache
            context.Database.ExecuteSqlRaw("PRAGMA temp_store = MEMORY;");
            return context;
        }

        /// <summary>
        /// Fetches one full Machine row by Id through a separate detail context. Ids match those in
        /// AllMachines because MachinesSummary copies Id from Machines during a rebuild. The method
        /// returns null both when no row has that Id and when the query throws, so callers cannot
        /// tell the two cases apart.
        /// </summary>
        public Machine? GetMachineDetails(long machineId)
        {
            LogDebug($"GetMachineDetails called for ID: {machineId}");
            try
            {
                // A new context is disposed at the end of this block
                using var context = new IvPlayDetailDbContext();

                // AsNoTracking() is not necessary for a read-only method,
                // but can improve performance if this method is only used for display.
                return context.Machines.AsNoTracking()
                                       .FirstOrDefault(m => m.Id == machineId);
            }
            catch (Exception ex)
            {
                // The error is always logged, not only in debug mode, and is then swallowed.
                Logger.WriteToLog($"Error lazy-loading machine details: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The fast path reads MachinesSummary column by column with a raw SqliteDataReader. Any
        /// exception there, such as the table being absent from an older database, falls back to
        /// the EF Core full load. With UseSummaryTableForLoad off, only the full load runs. Either
        /// way, AllMachines is replaced once a load succeeds.
        /// </summary>
        public async Task LoadAllMachinesIntoMemoryAsync()
        {
            if (UseSummaryTableForLoad)
            {
                LogDebug("Loading machines using SQLite Summary Table (Fast Path - Raw ADO.NET)...");
                // Timing is logged and recorded in StartupProfiler under an event name that shows
                // which path ran.
                var sw = Stopwatch.StartNew();
                try 
                {
                    // Pre-allocate capacity
                    var machines = new List<Machine>(45000);
                    
                    // String pool to deduplicate repetitive metadata strings
                    var stringPool = new Dictionary<string, string>(capacity: 1000);

                    using (var connection = new SqliteConnection($"Data Source={SettingsManager.DatabasePath}"))
                    {
                        await connection.OpenAsync();
                        using (var command = connection.CreateCommand())
                        {
                            // The column order here fixes the ordinals used below, from Id at 0 to
                            // HasNoDumps at 32. Adding or moving a column means renumbering every
                            // later read.
                            command.CommandText = @"
                        SELECT 
                            Id, Name, Description, Year, Manufacturer, CloneOf, RomOf, SourceFile, SoftlistNameDb, 
                            IsFavorite, Working, IsArcade, UsesSamples, HasLightgun, HasMixedMonitors, 
                            IsBios, IsDevice, IsMechanical, DriverStatus, 
                            InputInfo, FeaturesInfo, Features, DisplayInfo, DisplayType, Roms, sortkey, SoftlistFilterDb,
                            CPU, SoundInfo, Colors, DriverInfo,
                            HasBadDumps, HasNoDumps
                        FROM MachinesSummary";

                            using (var reader = await command.ExecuteReaderAsync())
                            {
                                while (await reader.ReadAsync())
                                {
                                    var m = new Machine();
                                    // Id, Name, Description, Year, Manufacturer and sortkey are
                                    // read without an IsDBNull check. They rely on the NOT NULL
                                    // constraints in the MachinesSummary schema that
                                    // RebuildDatabaseAsync creates. A NULL in any of them throws
                                    // and sends the whole load to the fallback.
                                    m.Id = reader.GetInt32(0);
                                    m.Name = reader.GetString(1);
                                    // MachinesSummary has no lower-case columns, so the
                                    // lower-cased search copies are rebuilt here for every row.
                                    // ToLowerInvariant gives the same result whatever the user's
                                    // culture.
                                    m.name_lower = m.Name.ToLowerInvariant();
                                    m.Description = reader.GetString(2);
                                    m.description_lower = m.Description.ToLowerInvariant();
                                    // Year and the other repetitive short fields go through the
                                    // per-load pool so that equal values share one string. For
                                    // example, the second machine whose Year is 1991 gets the
                                    // instance stored for the first.
                                    m.Year = InternString(reader.GetString(3), stringPool);
                                    m.Manufacturer = InternString(reader.GetString(4), stringPool);
                                    m.Manufacturer_lower = m.Manufacturer?.ToLowerInvariant();
                                    // CloneOf and RomOf stay null for a NULL column, which keeps
                                    // parent machines distinguishable from clones.
                                    m.CloneOf = reader.IsDBNull(5) ? null : InternString(reader.GetString(5), stringPool);
                                    m.RomOf = reader.IsDBNull(6) ? null : InternString(reader.GetString(6), stringPool);
                                    // A NULL SourceFile becomes an empty string, unlike the other
                                    // nullable text columns, which stay null.
                                    m.SourceFile = reader.IsDBNull(7) ? "" : InternString(reader.GetString(7), stringPool);
                                    m.SourceFile_lower = m.SourceFile?.ToLowerInvariant();
                                    m.SoftlistNameDb = reader.IsDBNull(8) ? null : InternString(reader.GetString(8), stringPool);
                                    m.IsFavorite = reader.GetBoolean(9);
                                    m.Working = reader.GetBoolean(10);
                                    m.IsArcade = reader.GetBoolean(11);
                                    m.UsesSamples = reader.GetBoolean(12);
                                    m.HasLightgun = reader.GetBoolean(13);
                                    m.HasMixedMonitors = reader.GetBoolean(14);
                                    // These columns are nullable text, so they are read as strings
                                    // and not with GetBoolean.
                                    m.IsBios = reader.IsDBNull(15) ? null : InternString(reader.GetString(15), stringPool);
                                    m.IsDevice = reader.IsDBNull(16) ? null : InternString(reader.GetString(16), stringPool);
                                    m.IsMechanical = reader.IsDBNull(17) ? null : InternString(reader.GetString(17), stringPool);
                                    m.DriverStatus = reader.IsDBNull(18) ? null : InternString(reader.GetString(18), stringPool);
                                    // From here on, free-form text fields are copied straight from
                                    // the reader; only DisplayType still goes through the pool.
                                    m.InputInfo = reader.IsDBNull(19) ? null : reader.GetString(19);
                                    m.FeaturesInfo = reader.IsDBNull(20) ? null : reader.GetString(20);
                                    m.Features = reader.IsDBNull(21) ? null : reader.GetString(21);
                                    m.DisplayInfo = reader.IsDBNull(22) ? null : reader.GetString(22);
                                    m.DisplayType = reader.IsDBNull(23) ? null : InternString(reader.GetString(23), stringPool);
                                    m.Roms = reader.IsDBNull(24) ? null : reader.GetString(24);
                                    m.sortkey = reader.GetString(25);
                                    m.SoftlistFilterDb = reader.IsDBNull(26) ? null : reader.GetString(26);
                                    m.CPU = reader.IsDBNull(27) ? null : reader.GetString(27);
                                    m.SoundInfo = reader.IsDBNull(28) ? null : reader.GetString(28);
                                    m.Colors = reader.IsDBNull(29) ? null : reader.GetString(29);
                                    m.DriverInfo = reader.IsDBNull(30) ? null : reader.GetString(30);
                                    // The INTEGER 0/1 columns written at rebuild read back as
                                    // booleans through GetBoolean.
                                    m.HasBadDumps = reader.GetBoolean(31);
                                    m.HasNoDumps = reader.GetBoolean(32);
                                    machines.Add(m);
                                }
                            }
                        }
                    }

                    // AllMachines is assigned only after every row has been read. A failure part
                    // way therefore leaves the previous list in place until the fallback replaces
                    // it.
                    AllMachines = machines;
                    sw.Stop();
                    // The logged pool size is the number of distinct strings that were interned
                    // during this load.
                    LogDebug($"Loaded {AllMachines.Count} machines from Summary Table (Raw) in {sw.ElapsedMilliseconds}ms. StringPool size: {stringPool.Count}");
                    StartupProfiler.AddEvent("DB Load to RAM (Summary Raw)", sw.ElapsedMilliseconds);
                }
                catch (Exception ex)
                {
                    // Exceptions from the fallback itself are not caught here and reach the
                    // caller.
                    Logger.WriteToLog($"Error loading from Summary Table: {ex.Message}. Fallback to full load.");
                    await LoadAllMachinesFullHydrationAsync();
                }
            }
            else
            {
                await LoadAllMachinesFullHydrationAsync();
            }
        }

        /// <summary>
        /// Loads every Machines entity through EF Core with change tracking off. Exceptions
        /// propagate; this path has no retry or fallback. The lower-case and other fields come from
        /// the entity mapping, not from the manual code of the fast path.
        /// </summary>
        private async Task LoadAllMachinesFullHydrationAsync()
        {
            LogDebug("Loading all machines via Full Hydration (Legacy Path)...");
            var sw = Stopwatch.StartNew();
            using (var context = this.GetContext())
            {
                // AsNoTracking keeps the context from holding a tracking entry for each loaded
                // machine, which this short-lived context would never save.
                AllMachines = await context.Machines.AsNoTracking().ToListAsync();
            }
            sw.Stop();
            LogDebug($"Loaded {AllMachines.Count} machines via Full Hydration in {sw.ElapsedMilliseconds}ms.");
            StartupProfiler.AddEvent("DB Load to RAM (Full)", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Returns true only when the cache file exists and passes three checks in order: version
        /// number, MAME executable fingerprint and format marker. It then reads the shared string
        /// table and the items. The read order must mirror SaveSoftlistIndexCache exactly. On a
        /// version, fingerprint or marker mismatch, SoftlistIndex is left as it was; an absent file
        /// or a read exception replaces it with an empty dictionary.
        /// </summary>
        public bool LoadSoftlistIndexCache()
        {
            var sw = Stopwatch.StartNew();
            string cachePath = SettingsManager.SoftlistIndexCachePath;

            if (File.Exists(cachePath))
            {
                try
                {
                    using (var fs = new FileStream(cachePath, FileMode.Open, FileAccess.Read))
                    using (var reader = new BinaryReader(fs, System.Text.Encoding.UTF8, leaveOpen: false))
                    {
                        // The version is the first Int32 in the file, and a mismatch stops before
                        // anything else is parsed. Raising SOFTLIST_INDEX_VERSION therefore makes
                        // every older file be ignored.
                        int version = reader.ReadInt32();
                        if (version != Constants.SOFTLIST_INDEX_VERSION)
                        {
                            LogDebug("Softlist index cache version mismatch.");
                            return false;
                        }

                        // Fingerprint check
                        string jsonFp = reader.ReadString();
                        // The fingerprint is stored as length-prefixed JSON text. It is compared
                        // field by field with a fresh fingerprint of the configured executable.
                        var cached = JsonSerializer.Deserialize<MameFingerprint>(jsonFp);
                        var current = SettingsManager.FingerprintMame(SettingsManager.MAME_EXE);

                        // Any difference in path, size or last-write ticks marks the cache as
                        // stale. If the executable cannot be fingerprinted at all, current is null
                        // and the cache is rejected as well.
                        if (current == null || cached!.Path != current.Path || cached.Size != current.Size || cached.LastWriteUtcTicks != current.LastWriteUtcTicks)
                        {
                            LogDebug("MAME executable fingerprint does not match cached fingerprint. Index is stale.");
                            return false;
                        }

                        // Format identifier check to guarantee SharedFeats are included
                        try
                        {
                            // The marker must equal the string SaveSoftlistIndexCache writes after
                            // the fingerprint. A read error at this point is treated the same as a
                            // wrong marker.
                            string fmtMarker = reader.ReadString();
                            if (fmtMarker != "v4_sharedfeats_forced")
                            {
                                LogDebug("Cache format mismatch (expected 'v4_sharedfeats_forced'). Forcing rebuild.");
                                return false;
                            }
                        }
                        catch
                        {
                            LogDebug("Cache format invalid (read error on marker). Forcing rebuild.");
                            return false;
                        }

                        // Read string table
                        int poolCount = reader.ReadInt32();
                        // Items store indexes into this table instead of their own strings. Index
                        // 0 is the empty string that the writer inserts first.
                        string[] stringTable = new string[poolCount];
                        for (int i = 0; i < poolCount; i++)
                        {
                            stringTable[i] = reader.ReadString();
                        }

                        // The count presizes the dictionary and is also the number logged below,
                        // even when some items are skipped.
                        int count = reader.ReadInt32();
                        var dict = new Dictionary<string, SoftlistIndexItem>(count, StringComparer.OrdinalIgnoreCase);

                        for (int i = 0; i < count; i++)
                        {
                            // SoftlistIndexItem reads its own fields from the same reader and
                            // resolves indexes through stringTable. Its constructor therefore has
                            // to consume exactly what its Write method produces.
                            var item = new SoftlistIndexItem(reader, stringTable);
                            // Items without a system name or a name get no key and are dropped.
                            // Two items whose keys differ only by case collapse into the one read
                            // last.
                            if (!string.IsNullOrEmpty(item.SystemName) && !string.IsNullOrEmpty(item.Name))
                            {
                                dict[$"{item.SystemName}/{item.Name}"] = item;
                            }
                        }

                        // The index is published only after every item has been read, so a failure
                        // mid-file never exposes a half-filled index.
                        SoftlistIndex = dict;
                        sw.Stop();
                        LogDebug($"Loaded {count} softlist items from index cache in {sw.ElapsedMilliseconds}ms.");
                        StartupProfiler.AddEvent("Softlist Index Load", sw.ElapsedMilliseconds);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogDebug($"Error loading softlist index cache '{cachePath}'. It will be rebuilt. Error: {ex.Message}");
                    // Any parse failure, including a truncated file, resets the index to empty and
                    // returns false, so the index gets rebuilt.
                    SoftlistIndex = new Dictionary<string, SoftlistIndexItem>(StringComparer.OrdinalIgnoreCase);
                    return false;
                }
            }
            LogDebug($"Softlist index cache not found. Initializing empty dictionary.");
            SoftlistIndex = new Dictionary<string, SoftlistIndexItem>(StringComparer.OrdinalIgnoreCase);
            return false;
        }

        /// <summary>
        /// Writes SoftlistIndex in the layout LoadSoftlistIndexCache expects: version, fingerprint
        /// JSON, format marker, string table, item count, items. Nothing is written if the
        /// executable cannot be fingerprinted. Any exception is only logged, so the caller gets no
        /// signal that the save failed.
        /// </summary>
        public void SaveSoftlistIndexCache()
        {
            string cachePath = SettingsManager.SoftlistIndexCachePath;
            LogDebug($"Saving {SoftlistIndex.Count} softlist items to cache: {cachePath}");
            var sw = Stopwatch.StartNew();

            try
            {
                var currentFp = SettingsManager.FingerprintMame(SettingsManager.MAME_EXE);
                if (currentFp == null)
                {
                    LogDebug("Could not fingerprint MAME executable. Aborting cache save.");
                    return;
                }
                string jsonFp = JsonSerializer.Serialize(currentFp);

                // Create string pool
                var uniqueStrings = new HashSet<string>();
                // Null and empty strings are skipped because index 0 already stands for the empty
                // string.
                void Collect(string? s) { if (!string.IsNullOrEmpty(s)) uniqueStrings.Add(s); }

                // Each item's string fields are gathered, including its parts, its shared features
                // and the separate lower-case copies. The set compares case-sensitively, so a
                // Title and its Title_lower stay separate entries when they differ.
                foreach (var item in SoftlistIndex.Values)
                {
                    Collect(item.Name); Collect(item.SupportedString); Collect(item.CloneOf); Collect(item.Title); Collect(item.Year); Collect(item.Manufacturer);
                    Collect(item.SystemName); Collect(item.ParentSystemName); Collect(item.RequiredSoftware);
                    if (item.Parts != null)
                    {
                        foreach (var p in item.Parts) { Collect(p.Interface); Collect(p.Name); }
                    }
                    if (item.SharedFeats != null)
                    {
                        foreach (var sf in item.SharedFeats) { Collect(sf.Name); Collect(sf.Value); }
                    }
                    Collect(item.Name_lower); Collect(item.Title_lower); Collect(item.Manufacturer_lower);
                }

                // For example, if the set yields sys1 then game1, the table becomes the empty
                // string, sys1, game1, and reverseMap maps sys1 to 1 and game1 to 2.
                var stringTable = uniqueStrings.ToList();
                // Add empty string at index 0 just in case
                stringTable.Insert(0, "");
                var reverseMap = new Dictionary<string, int>(stringTable.Count);
                for (int i = 0; i < stringTable.Count; i++)
                {
                    reverseMap[stringTable[i]] = i;
                }

                // FileMode.Create truncates any existing cache before writing.
                using (var fs = new FileStream(cachePath, FileMode.Create, FileAccess.Write))
                using (var writer = new BinaryWriter(fs, System.Text.Encoding.UTF8, leaveOpen: false))
                {
                    // The write order below must match the read order in LoadSoftlistIndexCache,
                    // field for field.
                    writer.Write(Constants.SOFTLIST_INDEX_VERSION);
                    writer.Write(jsonFp);

                    // Write format marker and string table
                    writer.Write("v4_sharedfeats_forced");
                    writer.Write(stringTable.Count);
                    foreach (var s in stringTable)
                    {
                        writer.Write(s);
                    }

                    // The item count written is SoftlistIndex.Count, which equals the number of
                    // item records that follow.
                    writer.Write(SoftlistIndex.Count);
                    foreach (var item in SoftlistIndex.Values)
                    {
                        item.Write(writer, reverseMap);
                    }
                }
                sw.Stop();
                LogDebug($"Saved softlist index cache in {sw.ElapsedMilliseconds}ms (Strings: {stringTable.Count}).");
            }
            catch (Exception ex)
            {
                LogDebug($"Error saving softlist index cache to '{cachePath}': {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the whole database. It deletes the file, recreates the schema through EF Core,
        /// stores mameInfo, bulk-inserts the machines in one transaction, then builds and fills
        /// MachinesSummary from Machines. progress receives (rows written, total) every 2500 rows,
        /// so 45,000 machines give 18 reports and 1,000 give none. A failure while building the
        /// summary is logged and not rethrown.
        /// </summary>
        public async Task RebuildDatabaseAsync(List<Machine> machines, MameInfo mameInfo, IProgress<(int current, int total)> progress)
        {
            LogDebug("Starting database rebuild...");
            var sw = Stopwatch.StartNew();

            if (File.Exists(SettingsManager.DatabasePath))
            {
                // Release the file handles of connections not yet disposed before deleting the
                // file (this SQLite provider keeps no connection pool to clear)
                GC.Collect();
                GC.WaitForPendingFinalizers();
                File.Delete(SettingsManager.DatabasePath);
                LogDebug("Existing database deleted.");
            }

            using (var context = GetContext())
            {
                // EnsureCreatedAsync builds the tables from the EF Core model on the new empty
                // file. MameInfo is saved first, outside the raw transaction below.
                await context.Database.EnsureCreatedAsync();
                context.MameInfo.Add(mameInfo);
                await context.SaveChangesAsync();

                // The raw connection under the context is reused, so the bulk insert writes to the
                // same file. It may still need opening, because EF Core opens it only around its
                // own commands.
                using (var conn = (SqliteConnection)context.Database.GetDbConnection())
                {
                    if (conn.State != ConnectionState.Open)
                        await conn.OpenAsync();

                    // One transaction around all inserts means a single commit instead of one per
                    // row. If an insert throws, the transaction is disposed without Commit and
                    // none of the machine rows are kept.
                    using (var transaction = conn.BeginTransaction())
                    {
                        using (var machCmd = conn.CreateCommand())
                        {
                            machCmd.Transaction = transaction;
                            // Id is left out, so SQLite assigns it. MachinesSummary later copies
                            // these same Ids.
                            machCmd.CommandText = @"
                                INSERT INTO Machines (
                                    Name, Description, Year, Manufacturer, CloneOf, RomOf, SourceFile, SoftlistNameDb, 
                                    IsFavorite, Working, IsArcade, UsesSamples, HasLightgun, HasMixedMonitors, 
                                    IsBios, IsDevice, IsMechanical, DriverStatus, 
                                    InputInfo, FeaturesInfo, Features, DisplayInfo, DisplayType, Roms, sortkey, YearInt,
                                    name_lower, description_lower, Manufacturer_lower, SourceFile_lower,
                                    SoftlistFilterDb,
                                    CPU, SoundInfo, Colors, DriverInfo,
                                    HasBadDumps, HasNoDumps
                                ) VALUES (
                                    $Name, $Description, $Year, $Manufacturer, $CloneOf, $RomOf, $SourceFile, $SoftlistNameDb, 
                                    $IsFavorite, $Working, $IsArcade, $UsesSamples, $HasLightgun, $HasMixedMonitors, 
                                    $IsBios, $IsDevice, $IsMechanical, $DriverStatus, 
                                    $InputInfo, $FeaturesInfo, $Features, $DisplayInfo, $DisplayType, $Roms, $sortkey, $YearInt,
                                    $name_lower, $description_lower, $Manufacturer_lower, $SourceFile_lower,
                                    $SoftlistFilterDb,
                                    $CPU, $SoundInfo, $Colors, $DriverInfo,
                                    $HasBadDumps, $HasNoDumps
                                )";

                            // Use raw ADO.NET with explicit SqliteType for the bulk insert.
                            var pName = machCmd.Parameters.Add("$Name", SqliteType.Text);
                            // The parameters are created once, and only their Value changes per
                            // row, so the same command and parameter objects serve every insert.
                            var pDesc = machCmd.Parameters.Add("$Description", SqliteType.Text);
                            var pYear = machCmd.Parameters.Add("$Year", SqliteType.Text);
                            var pManu = machCmd.Parameters.Add("$Manufacturer", SqliteType.Text);
                            var pClone = machCmd.Parameters.Add("$CloneOf", SqliteType.Text);
                            var pRomOf = machCmd.Parameters.Add("$RomOf", SqliteType.Text);
                            var pSource = machCmd.Parameters.Add("$SourceFile", SqliteType.Text);
                            var pSoftlist = machCmd.Parameters.Add("$SoftlistNameDb", SqliteType.Text);
                            var pFav = machCmd.Parameters.Add("$IsFavorite", SqliteType.Integer);
                            var pWork = machCmd.Parameters.Add("$Working", SqliteType.Integer);
                            var pArcade = machCmd.Parameters.Add("$IsArcade", SqliteType.Integer);
                            var pSamples = machCmd.Parameters.Add("$UsesSamples", SqliteType.Integer);
                            var pLightgun = machCmd.Parameters.Add("$HasLightgun", SqliteType.Integer);
                            var pMixed = machCmd.Parameters.Add("$HasMixedMonitors", SqliteType.Integer);
                            var pBios = machCmd.Parameters.Add("$IsBios", SqliteType.Text);
                            var pDevice = machCmd.Parameters.Add("$IsDevice", SqliteType.Text);
                            var pMech = machCmd.Parameters.Add("$IsMechanical", SqliteType.Text);
                            var pDriver = machCmd.Parameters.Add("$DriverStatus", SqliteType.Text);
                            var pInput = machCmd.Parameters.Add("$InputInfo", SqliteType.Text);
                            var pFeat = machCmd.Parameters.Add("$FeaturesInfo", SqliteType.Text);
                            var pFeatMachine = machCmd.Parameters.Add("$Features", SqliteType.Text);
                            var pDisp = machCmd.Parameters.Add("$DisplayInfo", SqliteType.Text);
                            var pDispType = machCmd.Parameters.Add("$DisplayType", SqliteType.Text);
                            var pRoms = machCmd.Parameters.Add("$Roms", SqliteType.Text);
                            var pSort = machCmd.Parameters.Add("$sortkey", SqliteType.Text);
                            var pYearInt = machCmd.Parameters.Add("$YearInt", SqliteType.Integer);
                            var pNameL = machCmd.Parameters.Add("$name_lower", SqliteType.Text);
                            var pDescL = machCmd.Parameters.Add("$description_lower", SqliteType.Text);
                            var pManuL = machCmd.Parameters.Add("$Manufacturer_lower", SqliteType.Text);
                            var pSourceL = machCmd.Parameters.Add("$SourceFile_lower", SqliteType.Text);
                            var pFilter = machCmd.Parameters.Add("$SoftlistFilterDb", SqliteType.Text);
                            var pCPU = machCmd.Parameters.Add("$CPU", SqliteType.Text);
                            var pSound = machCmd.Parameters.Add("$SoundInfo", SqliteType.Text);
                            var pColors = machCmd.Parameters.Add("$Colors", SqliteType.Text);
                            var pDriverInfo = machCmd.Parameters.Add("$DriverInfo", SqliteType.Text);
                            var pBadDumps = machCmd.Parameters.Add("$HasBadDumps", SqliteType.Integer);
                            var pNoDumps = machCmd.Parameters.Add("$HasNoDumps", SqliteType.Integer);

                            int count = 0;
                            int total = machines.Count;

                            foreach (var m in machines)
                            {
                                // Null strings must be passed as DBNull.Value. The cast to object
                                // gives both sides of ?? a common type.
                                pName.Value = m.Name ?? (object)DBNull.Value;
                                pDesc.Value = m.Description ?? (object)DBNull.Value;
                                pYear.Value = m.Year ?? (object)DBNull.Value;
                                pManu.Value = m.Manufacturer ?? (object)DBNull.Value;
                                pClone.Value = m.CloneOf ?? (object)DBNull.Value;
                                pRomOf.Value = m.RomOf ?? (object)DBNull.Value;
                                pSource.Value = m.SourceFile ?? (object)DBNull.Value;
                                pSoftlist.Value = m.SoftlistNameDb ?? (object)DBNull.Value;
                                // Booleans are stored as 0 or 1 in INTEGER columns, which
                                // GetBoolean reads back in the fast load.
                                pFav.Value = m.IsFavorite ? 1 : 0;
                                pWork.Value = m.Working ? 1 : 0;
                                pArcade.Value = m.IsArcade ? 1 : 0;
                                pSamples.Value = m.UsesSamples ? 1 : 0;
                                pLightgun.Value = m.HasLightgun ? 1 : 0;
                                pMixed.Value = m.HasMixedMonitors ? 1 : 0;
                                pBios.Value = m.IsBios ?? (object)DBNull.Value;
                                pDevice.Value = m.IsDevice ?? (object)DBNull.Value;
                                pMech.Value = m.IsMechanical ?? (object)DBNull.Value;
                                pDriver.Value = m.DriverStatus ?? (object)DBNull.Value;
                                pInput.Value = m.InputInfo ?? (object)DBNull.Value;
                                pFeat.Value = m.FeaturesInfo ?? (object)DBNull.Value;
                                pFeatMachine.Value = m.Features ?? (object)DBNull.Value;
                                pDisp.Value = m.DisplayInfo ?? (object)DBNull.Value;
                                pDispType.Value = m.DisplayType ?? (object)DBNull.Value;
                                pRoms.Value = m.Roms ?? (object)DBNull.Value;
                                pSort.Value = m.sortkey ?? (object)DBNull.Value;
                                // YearInt is written only to Machines; MachinesSummary and the
                                // fast load do not carry it.
                                pYearInt.Value = m.YearInt;
                                pNameL.Value = m.name_lower ?? (object)DBNull.Value;
                                pDescL.Value = m.description_lower ?? (object)DBNull.Value;
                                pManuL.Value = m.Manufacturer_lower ?? (object)DBNull.Value;
                                pSourceL.Value = m.SourceFile_lower ?? (object)DBNull.Value;
                                pFilter.Value = m.SoftlistFilterDb ?? (object)DBNull.Value;
                                pCPU.Value = m.CPU ?? (object)DBNull.Value;
                                pSound.Value = m.SoundInfo ?? (object)DBNull.Value;
                                pColors.Value = m.Colors ?? (object)DBNull.Value;
                                pDriverInfo.Value = m.DriverInfo ?? (object)DBNull.Value;
                                pBadDumps.Value = m.HasBadDumps ? 1 : 0;
                                pNoDumps.Value = m.HasNoDumps ? 1 : 0;

                                await machCmd.ExecuteNonQueryAsync();

                                count++;
                                // Reports fire only at whole multiples of 2500, so the final
                                // partial batch is not reported. With 6,000 rows, the last report
                                // is (5000, 6000).
                                if (count % 2500 == 0) progress.Report((count, total));
                            }
                        }

                        transaction.Commit();
                    }
                }

                LogDebug("Populating MachinesSummary table...");
                try
                {
                    // The summary table is created by hand, not from the EF model. Its NOT NULL
                    // columns are the ones the fast load reads without null checks. The whole
                    // CREATE batch runs in one call.
                    string summarySql = @"
                        CREATE TABLE IF NOT EXISTS MachinesSummary (
                            Id INTEGER PRIMARY KEY,
                            Name TEXT NOT NULL,
                            Description TEXT NOT NULL,
                            Year TEXT NOT NULL,
                            Manufacturer TEXT NOT NULL,
                            CloneOf TEXT,
                            RomOf TEXT,
                            SourceFile TEXT NOT NULL,
                            SoftlistNameDb TEXT,
                            IsFavorite INTEGER NOT NULL,
                            Working INTEGER NOT NULL,
                            IsArcade INTEGER NOT NULL,
                            UsesSamples INTEGER NOT NULL,
                            HasLightgun INTEGER NOT NULL,
                            HasMixedMonitors INTEGER NOT NULL,
                            IsBios TEXT,
                            IsDevice TEXT,
                            IsMechanical TEXT,
                            DriverStatus TEXT,
                            InputInfo TEXT,
                            FeaturesInfo TEXT,
                            Features TEXT,
                            DisplayInfo TEXT,
                            DisplayType TEXT,
                            Roms TEXT,
                            sortkey TEXT NOT NULL,
                            SoftlistFilterDb TEXT,
                            CPU TEXT,
                            SoundInfo TEXT,
                            Colors TEXT,
                            DriverInfo TEXT,
                            HasBadDumps INTEGER NOT NULL,
                            HasNoDumps INTEGER NOT NULL
                        );
                        CREATE INDEX IF NOT EXISTS IDX_MS_MANUFACTURER ON MachinesSummary (Manufacturer);
                        CREATE INDEX IF NOT EXISTS IDX_MS_YEAR ON MachinesSummary (Year);
                        CREATE INDEX IF NOT EXISTS IDX_MS_CLONE ON MachinesSummary (CloneOf);
                        CREATE INDEX IF NOT EXISTS IDX_MS_SORTKEY ON MachinesSummary (sortkey);
                    ";
                    await context.Database.ExecuteSqlRawAsync(summarySql);

                    // Id is copied along with the other columns, so a summary row and its Machines
                    // row share an Id. The lower-case columns and YearInt are not copied.
                    string copySql = @"
                        INSERT INTO MachinesSummary 
                        (Id, Name, Description, Year, Manufacturer, CloneOf, RomOf, SourceFile, SoftlistNameDb, IsFavorite, Working, IsArcade, UsesSamples, HasLightgun, HasMixedMonitors, IsBios, IsDevice, IsMechanical, DriverStatus, InputInfo, FeaturesInfo, Features, DisplayInfo, DisplayType, Roms, sortkey, SoftlistFilterDb, CPU, SoundInfo, Colors, DriverInfo, HasBadDumps, HasNoDumps)
                        SELECT 
                        Id, Name, Description, Year, Manufacturer, CloneOf, RomOf, SourceFile, SoftlistNameDb, IsFavorite, Working, IsArcade, UsesSamples, HasLightgun, HasMixedMonitors, IsBios, IsDevice, IsMechanical, DriverStatus, InputInfo, FeaturesInfo, Features, DisplayInfo, DisplayType, Roms, sortkey, SoftlistFilterDb, CPU, SoundInfo, Colors, DriverInfo, HasBadDumps, HasNoDumps
                        FROM Machines;
                    ";
                    await context.Database.ExecuteSqlRawAsync(copySql);
                    LogDebug("MachinesSummary table populated.");
                }
                catch (Exception ex)
                {
                    // The error is only logged, so the rebuild still finishes and records its
                    // timing even without a filled summary table.
                    Logger.WriteToLog($"Error populating MachinesSummary: {ex.Message}");
                }
            }

            sw.Stop();
            StartupProfiler.AddEvent("DB Write", sw.ElapsedMilliseconds);
            LogDebug($"Rebuild complete. Wrote {machines.Count} machines in {sw.ElapsedMilliseconds}ms.");
        }

        /// <summary>
        /// Reloads favorites.ini and sets IsFavorite on every in-memory machine to match. It
        /// changes neither database table; UpdateFavoriteFlagsInDatabaseAsync does that afterwards
        /// from FavoriteKeys. Call it after AllMachines is loaded, otherwise only FavoriteKeys
        /// changes.
        /// </summary>
        public async Task SyncFavoritesAsync()
        {
            string iniPath = SettingsManager.favorites_ini;
            if (!File.Exists(iniPath))
            {
                LogDebug("SyncFavoritesAsync: favorites.ini not found, clearing favorite lists.");
                FavoriteKeys.Clear();
                foreach (var machine in AllMachines) machine.IsFavorite = false;
                return;
            }

            Logger.WriteToLog("Syncing favorites.ini with in-memory lists...");
            // Lines are decoded as ASCII, trimmed, and blank lines are dropped. For example, a
            // line with game1 surrounded by spaces and a line GAME1 give a single key.
            var keysFromFile = (await File.ReadAllLinesAsync(iniPath, System.Text.Encoding.ASCII))
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => l.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Update the master list
            FavoriteKeys = keysFromFile;
            LogDebug($"Loaded {FavoriteKeys.Count} favorite keys into HashSet.");

            // Update the IsFavorite flag on the in-memory machines
            int updatedCount = 0;
            foreach (var machine in AllMachines)
            {
                // Every machine is written, true or false, so a machine taken out of the file
                // loses its flag.
                if (FavoriteKeys.Contains(machine.Name))
                {
                    machine.IsFavorite = true;
                    updatedCount++;
                }
                else
                {
                    machine.IsFavorite = false;
                }
            }
            LogDebug($"Updated IsFavorite flag for {updatedCount} machines in memory.");
        }

        /// <summary>
        /// Empties FavoriteKeys and clears every in-memory flag. It then sets IsFavorite to 0 in
        /// both tables and resets FavoritesTimestamp to its default value.
        /// </summary>
        public async Task ClearAllFavoritesAsync()
        {
            Logger.WriteToLog("Clearing all IsFavorite flags in in-memory lists due to missing favorites.ini.");

            // Update the in-memory HashSet
            FavoriteKeys.Clear();
            LogDebug("Cleared FavoriteKeys HashSet.");

            // Update the in-memory IsFavorite flag
            foreach (var machine in AllMachines)
            {
                machine.IsFavorite = false;
            }
            LogDebug("Cleared IsFavorite flag for all machines in memory.");

            using (var context = GetContext())
            {
                // Both tables are updated because the fast load reads IsFavorite from
                // MachinesSummary, while the full load reads it from the Machines entities.
                await context.Database.ExecuteSqlRawAsync("UPDATE Machines SET IsFavorite = 0;");
                await context.Database.ExecuteSqlRawAsync(
                    "UPDATE MachinesSummary SET IsFavorite = 0;"
                );

                // Clear timestamp in database
                var mameInfo = await context.MameInfo.FirstOrDefaultAsync();
                if (mameInfo != null)
                {
                    mameInfo.FavoritesTimestamp = default;
                    await context.SaveChangesAsync();
                    LogDebug("Reset FavoritesTimestamp in database.");
                }
            }
        }

        /// <summary>
        /// Sets every flag to 0, then sets 1 for the names in FavoriteKeys, in both tables, so the
        /// database matches the in-memory set. Keys containing a slash are left out of the SQL. The
        /// statements are not wrapped in a transaction, so each UPDATE commits on its own. The file
        /// time goes into MameInfo only when both a MameInfo row and the file exist.
        /// </summary>
        public async Task UpdateFavoriteFlagsInDatabaseAsync()
        {
            LogDebug("Starting background update of IsFavorite flags in database...");
            using (var context = GetContext())
            {
                // Clear all existing favorite flags efficiently
                await context.Database.ExecuteSqlRawAsync("UPDATE Machines SET IsFavorite = 0;");
                await context.Database.ExecuteSqlRawAsync("UPDATE MachinesSummary SET IsFavorite = 0;");

                // ToHashSet here uses the default ordinal comparer, so keys that differ only by
                // case stay separate entries and each becomes its own parameter.
                var machineFavoriteNames = FavoriteKeys
                    .Where(k => !k.Contains('/')) // Keys like "sf2" (machine names)
                    .ToHashSet();

                int updatedCount = 0;
                if (machineFavoriteNames.Any())
                {
                    var favoriteNameList = machineFavoriteNames.ToList();
                    // Builds numbered placeholders that ExecuteSqlRawAsync turns into parameters.
                    // Three names give {0},{1},{2}, and the list supplies their values, so the
                    // names never appear in the SQL text itself.
                    string inClause = string.Join(",", favoriteNameList.Select((n, i) => "{" + i + "}"));

                    // Update flags for these machines efficiently
                    updatedCount = await context.Database.ExecuteSqlRawAsync($"UPDATE Machines SET IsFavorite = 1 WHERE Name IN ({inClause});", favoriteNameList);
                    await context.Database.ExecuteSqlRawAsync($"UPDATE MachinesSummary SET IsFavorite = 1 WHERE Name IN ({inClause});", favoriteNameList);
                }

                LogDebug($"Set IsFavorite=true for {updatedCount} machines in database.");

                // --- Update timestamp in database ---
                var mameInfo = await context.MameInfo.FirstOrDefaultAsync();
                if (mameInfo != null && File.Exists(SettingsManager.favorites_ini))
                {
                    var fileInfo = new FileInfo(SettingsManager.favorites_ini);
                    // LastWriteTime is local time, read after the UPDATE statements have finished.
                    mameInfo.FavoritesTimestamp = fileInfo.LastWriteTime;
                    await context.SaveChangesAsync();
                    LogDebug("Updated FavoritesTimestamp in database.");
                }
            }
        }

        /// <summary>
        /// Returns the stored MameInfo only when the database opens, its SchemaVersion can be read,
        /// and that version is at least CURRENT_SCHEMA_VERSION. Every other case returns null.
        /// </summary>
        public MameInfo? GetMameInfo()
        {
            LogDebug("GetMameInfo called.");
            try
            {
                using (var context = GetContext())
                {
                    int version = 0;
                    try
                    {
                        // SchemaVersion is read with raw SQL before any EF query. An older table
                        // layout that no longer fits the current model is therefore detected
                        // without asking EF to map it.
                        using (var command = context.Database.GetDbConnection().CreateCommand())
                        {
                            command.CommandText = "SELECT SchemaVersion FROM MameInfo LIMIT 1";
                            // The command comes from the context's connection, which must be
                            // opened here explicitly, because EF Core opens it only for its own
                            // queries.
                            context.Database.OpenConnection();
                            using (var reader = command.ExecuteReader())
                            {
                                // An empty MameInfo table leaves version at 0, which counts as
                                // outdated whenever CURRENT_SCHEMA_VERSION is above 0.
                                if (reader.Read())
                                {
                                    version = reader.GetInt32(0);
                                }
                            }
                        }
                    }
                    catch
                    {
                        Logger.WriteToLog("Could not read SchemaVersion via raw SQL. Assuming new/corrupt database.");
                        return null;
                    }

                    if (version < CURRENT_SCHEMA_VERSION)
                    {
                        Logger.WriteToLog($"DB schema v{version} is outdated. Current app requires v{CURRENT_SCHEMA_VERSION}.");
                        return null; // Triggers rebuild prompt
                    }

                    // Reached only after the version check passes, so the EF mapping is used only
                    // on a current-schema database.
                    return context.MameInfo.AsNoTracking().FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                // This catches cases where the database is not initialized yet or another error occurs.
                Logger.WriteToLog($"Failed to get MAME info from DB. This can happen if the DB is corrupt or missing. Error: {ex.Message}");
                return null; // Returning null is a safe indicator that loading failed.
            }
        }

        /// <summary>
        /// Interns (deduplicates) a string using the given pool, so repeated metadata strings
        /// share a single instance across the machine list.
        /// </summary>
        private static string? InternString(string? s, Dictionary<string, string> pool)
        {
            // Null passes through without touching the pool. The pool maps each string to itself,
            // so the first instance seen for a value is handed out for every later equal value.
            // Comparison is case-sensitive, so values that differ only by case are kept as
            // separate strings.
            if (s == null) return null;
            if (pool.TryGetValue(s, out string? existing)) return existing!;
            pool[s] = s;
            return s;
        }
    }
}
