/*
 * Runs the catalogue pipeline stage by stage and asserts what each stage leaves behind.
 * ColdStartAsync parses, rebuilds, reloads and writes the meta json in that order, and most tests
 * start from it. DatabaseManager is driven through static state (AllMachines, SoftlistIndex,
 * FavoriteKeys, UseSummaryTableForLoad) and its shared Instance, so a test's result depends on
 * which load mode is set when it loads. The rebuild decision is expected to follow the emulator's
 * write time, its size and the meta json. The softlist cache is expected to survive a round trip
 * and to be refused after the emulator changes or when truncated.
 */
using System.Text.Json;
using IV_Play;
using IV_Play.Classes;
using IV_Play.Data;
using IV_Play.Data.Models;
using Microsoft.Data.Sqlite;

namespace IV_Play.Tests
{
    /// <summary>
    /// The catalogue as MainForm drives it: XmlParser reads the stand-in emulator's -listxml into
    /// SQLite, DatabaseManager loads it back, follows Favorites.ini and caches the software lists.
    /// Each test works on a copy of the stand-in emulator and its own data folder (TestEnvironment).
    /// </summary>
    public class DataLayerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own environment. The first
        /// checks of the first and last tests expect no database and no softlist cache at that
        /// point.
        /// </summary>
        private readonly TestEnvironment _env = new TestEnvironment();

        public DataLayerTests()
        {
            // The flag is static, so a test that switched it off would otherwise leave the next
            // test loading from the full table.
            DatabaseManager.UseSummaryTableForLoad = true;
        }

        public void Dispose() => _env.Dispose();

        /// <summary>
        /// MainForm's cold start: parse, write the database, load it back, save the meta json.
        /// </summary>
        private async Task<List<Machine>> ColdStartAsync()
        {
            // The progress callback is ignored. The parsed list is returned so callers can compare
            // its count with what the database loads back.
            var (machines, info) = await new XmlParser().GetDataForRebuild(_ => { });
            await DatabaseManager.Instance.RebuildDatabaseAsync(machines, info, new Progress<(int, int)>());
            await DatabaseManager.Instance.LoadAllMachinesIntoMemoryAsync();
            // ShouldRebuildDatabase reads this file, as the tests that damage it show, so it must
            // be in place for the next check to report no rebuild.
            File.WriteAllText(SettingsManager.DatabaseMetaPath, JsonSerializer.Serialize(info));
            return machines;
        }

        /// <summary>
        /// Joins every Machine field the two load paths must agree on into one string, so a single
        /// list comparison exposes any field that differs.
        /// </summary>
        private static string Row(Machine m) =>
            $"{m.Name}|{m.Description}|{m.Year}|{m.Manufacturer}|{m.CloneOf}|{m.SourceFile}|{m.Working}|{m.IsArcade}|{m.IsFavorite}|{m.DisplayInfo}|{m.DisplayType}|{m.InputInfo}|{m.Features}|{m.DriverInfo}|{m.SoftlistNameDb}|{m.sortkey}|{m.Roms}";

        [Fact]
        public async Task ColdStart_WritesTheCatalogue_AndTheEmulatorsFingerprintDecidesTheNextRebuild()
        {
            var parser = new XmlParser();
            // Nothing has been written yet, so a rebuild is due.
            Assert.True(parser.ShouldRebuildDatabase(SettingsManager.DatabasePath));

            var written = await ColdStartAsync();

            // ToDictionary throws on a repeated name, so this also checks that the load gives each
            // machine once.
            var byName = DatabaseManager.AllMachines.ToDictionary(m => m.Name);
            Assert.Equal(written.Count, byName.Count);
            Assert.DoesNotContain("z80", byName.Keys); // a device that can't run is not a machine
            Assert.Equal("puckman", byName["pacman"].CloneOf);
            Assert.True(byName["puckman"].Working && byName["puckman"].IsArcade);
            // A clone sorts right under its parent.
            Assert.StartsWith(byName["puckman"].sortkey + "\n", byName["pacman"].sortkey);
            // The load also fills the software-list-to-machine map; here the nes list resolves to
            // the machine of the same name.
            Assert.Equal("nes", DatabaseManager.SoftlistToMachineMap["nes"]);
            Assert.False(parser.ShouldRebuildDatabase(SettingsManager.DatabasePath));

            var exe = new FileInfo(_env.EmulatorExe);
            var mtime = exe.LastWriteTimeUtc;
            // Only the write time moves, by one minute, and that alone must force a rebuild.
            File.SetLastWriteTimeUtc(_env.EmulatorExe, mtime.AddMinutes(1));
            Assert.True(parser.ShouldRebuildDatabase(SettingsManager.DatabasePath));
            // One byte is appended and the old time restored, so only the size differs; that must
            // force a rebuild too.
            File.AppendAllText(_env.EmulatorExe, "\0");
            File.SetLastWriteTimeUtc(_env.EmulatorExe, mtime);
            Assert.True(parser.ShouldRebuildDatabase(SettingsManager.DatabasePath));
        }

        [Fact]
        public async Task ShouldRebuildDatabase_OnUnreadableOrOlderMeta()
        {
            await ColdStartAsync();
            var parser = new XmlParser();

            var info = JsonSerializer.Deserialize<MameInfo>(File.ReadAllText(SettingsManager.DatabaseMetaPath))!;
            // A schema version one below the current constant must force a rebuild.
            info.SchemaVersion = Constants.DB_SCHEMA_VERSION - 1;
            File.WriteAllText(SettingsManager.DatabaseMetaPath, JsonSerializer.Serialize(info));
            Assert.True(parser.ShouldRebuildDatabase(SettingsManager.DatabasePath));

            // Meta that fails to parse must also give a rebuild; an exception here would fail the
            // test.
            File.WriteAllText(SettingsManager.DatabaseMetaPath, "{ not json");
            Assert.True(parser.ShouldRebuildDatabase(SettingsManager.DatabasePath));
        }

        [Fact]
        public async Task WarmStart_SummaryTableGivesTheSameMachinesAsTheFullLoad()
        {
            await ColdStartAsync();
            // This is the reference: a load from the full Machines table.
            DatabaseManager.UseSummaryTableForLoad = false;
            await DatabaseManager.Instance.LoadAllMachinesIntoMemoryAsync();
            var full = DatabaseManager.AllMachines.OrderBy(m => m.Name).Select(Row).ToList();

            // With the Machines rows gone, only the summary table can give them back.
            using (var connection = new SqliteConnection($"Data Source={SettingsManager.DatabasePath}"))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                // With no Machines rows, a load can only fill AllMachines from the summary table,
                // so an equal result proves that table holds every field.
                command.CommandText = "DELETE FROM Machines";
                command.ExecuteNonQuery();
            }
            DatabaseManager.UseSummaryTableForLoad = true;
            await DatabaseManager.Instance.LoadAllMachinesIntoMemoryAsync();
            var fast = DatabaseManager.AllMachines.OrderBy(m => m.Name).Select(Row).ToList();

            Assert.NotEmpty(fast);
            // Both lists are sorted by name first, so the order in which each path loads doesn't
            // matter.
            Assert.Equal(full, fast);
            // A vertical screen reads back as the "WxH (H|V)" text the art view parses.
            var vertical = DatabaseManager.AllMachines.First(m => m.Name == "puckman");
            // DisplayInfo must start with one word without spaces, then 288x224 and (V), followed
            // by more text.
            Assert.Matches(@"^\S+ 288x224 \(V\) ", vertical.DisplayInfo);
        }

        [Fact]
        public async Task Favourites_FollowFavoritesIni_InMemoryAndInTheDatabase()
        {
            await ColdStartAsync();
            // " sf2 " must come back trimmed. "nes/smb" names no machine but must still be kept
            // among FavoriteKeys.
            File.WriteAllLines(SettingsManager.favorites_ini, new[] { "pacman", " sf2 ", "nes/smb" });

            await DatabaseManager.Instance.SyncFavoritesAsync();
            // Only machines get IsFavorite. AllMachines' order is not assumed, so the names are
            // sorted.
            Assert.Equal(new[] { "pacman", "sf2" }, DatabaseManager.AllMachines.Where(m => m.IsFavorite).Select(m => m.Name).OrderBy(n => n));
            Assert.Contains("nes/smb", DatabaseManager.FavoriteKeys);

            // Both tables the program loads from, the summary and the full one.
            async Task<string> StoredFavourites()
            {
                var stored = new List<string>();
                // Loads once from each table and gives "summary / full". It leaves
                // UseSummaryTableForLoad false afterwards.
                foreach (bool summary in new[] { true, false })
                {
                    DatabaseManager.UseSummaryTableForLoad = summary;
                    await DatabaseManager.Instance.LoadAllMachinesIntoMemoryAsync();
                    stored.Add(string.Join(",", DatabaseManager.AllMachines.Where(m => m.IsFavorite).Select(m => m.Name).OrderBy(n => n)));
                }
                return string.Join(" / ", stored);
            }

            // Writes the flags to the database; both tables must then read back the same two
            // machines.
            await DatabaseManager.Instance.UpdateFavoriteFlagsInDatabaseAsync();
            Assert.Equal("pacman,sf2 / pacman,sf2", await StoredFavourites());
            // The stored timestamp must equal Favorites.ini's local LastWriteTime, not its UTC
            // time.
            Assert.Equal(new FileInfo(SettingsManager.favorites_ini).LastWriteTime, DatabaseManager.Instance.GetMameInfo()!.FavoritesTimestamp);

            // Clearing empties the flags in both tables, which gives " / ", and resets the stored
            // timestamp to DateTime's default.
            await DatabaseManager.Instance.ClearAllFavoritesAsync();
            Assert.Equal(" / ", await StoredFavourites());
            Assert.Equal(default, DatabaseManager.Instance.GetMameInfo()!.FavoritesTimestamp);
        }

        [Fact]
        public async Task Softlists_ParseAll_CacheRoundTrip_AndAChangedEmulatorInvalidates()
        {
            await ColdStartAsync();

            var parsed = SoftlistParser.ParseAll(new Progress<string>());
            // Each key is "system/name", matched without regard to case against the item's own
            // fields, and every item has a parent system.
            Assert.All(parsed, kv => Assert.Equal($"{kv.Value.SystemName}/{kv.Value.Name}", kv.Key, StringComparer.OrdinalIgnoreCase));
            Assert.All(parsed.Values, i => Assert.NotNull(i.ParentSystemName));
            var combatp = parsed["a2600/combatp"];
            Assert.True(combatp.IsClone);
            // One tuple checks the compatibility, parent system, lowered title and year parsed to
            // an int together.
            Assert.Equal(("PAL", "a2600", "combat (pal)", 1977), (combatp.Compatibility, combatp.ParentSystemName, combatp.Title_lower, combatp.YearInt));
            Assert.Equal("NTSC", parsed["a2600/combat"].Compatibility);
            Assert.Equal("scharger", parsed["a2600/dragonst"].RequiredSoftware);

            // Every index field plus the first part's name, so the cache round trip below is
            // compared field by field.
            static string Item(SoftlistIndexItem i) =>
                $"{i.Name}|{i.SupportedString}|{i.CloneOf}|{i.Title}|{i.Year}|{i.Manufacturer}|{i.SystemName}|{i.ParentSystemName}|{i.RequiredSoftware}|{i.Compatibility}|{i.Interface}|{i.Parts?.FirstOrDefault()?.Name}|{i.Name_lower}|{i.Title_lower}|{i.Manufacturer_lower}|{i.YearInt}|{i.IsWorking}";

            // The parsed index is saved, the static index emptied and the cache loaded back, so
            // anything equal afterwards came from the cache file.
            DatabaseManager.SoftlistIndex = parsed;
            DatabaseManager.Instance.SaveSoftlistIndexCache();
            DatabaseManager.SoftlistIndex = new Dictionary<string, SoftlistIndexItem>();
            Assert.True(DatabaseManager.Instance.LoadSoftlistIndexCache());
            Assert.Equal(parsed.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + Item(kv.Value)),
                         DatabaseManager.SoftlistIndex.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + Item(kv.Value)));

            // A newer emulator write time alone must make the saved cache be refused.
            File.SetLastWriteTimeUtc(_env.EmulatorExe, DateTime.UtcNow.AddMinutes(1));
            Assert.False(DatabaseManager.Instance.LoadSoftlistIndexCache());
        }

        [Fact]
        public void LoadSoftlistIndexCache_MissingOrDamagedCacheIsRebuilt()
        {
            // Before any save there is no cache to load.
            Assert.False(DatabaseManager.Instance.LoadSoftlistIndexCache());

            DatabaseManager.SoftlistIndex = SoftlistParser.ParseAll(new Progress<string>());
            DatabaseManager.Instance.SaveSoftlistIndexCache();
            var bytes = File.ReadAllBytes(SettingsManager.SoftlistIndexCachePath);
            // Dropping the last six bytes damages the file. The load must report false and leave
            // the index empty rather than partly filled.
            File.WriteAllBytes(SettingsManager.SoftlistIndexCachePath, bytes.Take(bytes.Length - 6).ToArray());
            Assert.False(DatabaseManager.Instance.LoadSoftlistIndexCache());
            Assert.Empty(DatabaseManager.SoftlistIndex);
        }
    }
}
