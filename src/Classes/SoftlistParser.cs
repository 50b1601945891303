using System.Xml;
using System.Xml.Serialization;
using IV_Play.Data.Models;

namespace IV_Play
{
    /// <summary>
    /// Reads the software lists that sit beside the emulator (hash/*.xml) into the softlist index.
    /// </summary>
    public class SoftlistParser
    {
        /// <summary>
        /// Returns every software item keyed "list/name" (case ignored). Each item is parented to its
        /// own list, so ParentSystemName is never null; the callers that read the catalogue link it
        /// to the owning machine afterwards (SoftlistToMachineMap). A file that can't be read is
        /// logged and skipped.
        /// </summary>
        public static Dictionary<string, SoftlistIndexItem> ParseAll(IProgress<string> progress)
        {
            var index = new Dictionary<string, SoftlistIndexItem>(StringComparer.OrdinalIgnoreCase);

            string mameDir = string.IsNullOrEmpty(SettingsManager.MAME_EXE) ? "" : Path.GetDirectoryName(SettingsManager.MAME_EXE);
            string hashDir = Path.Combine(mameDir, "hash");
            if (string.IsNullOrEmpty(mameDir) || !Directory.Exists(hashDir))
            {
                progress?.Report($"No software lists found (no folder '{hashDir}').");
                return index;
            }

            var files = Directory.GetFiles(hashDir, "*.xml");
            var serializer = new XmlSerializer(typeof(SoftwareList));
            // The list files declare a DTD that is not shipped beside them.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };

            for (int i = 0; i < files.Length; i++)
            {
                progress?.Report($"Parsing software list {Path.GetFileName(files[i])} ({i + 1}/{files.Length})...");
                try
                {
                    SoftwareList? list;
                    using (var reader = XmlReader.Create(files[i], settings))
                    {
                        list = (SoftwareList?)serializer.Deserialize(reader);
                    }
                    if (list?.SoftwareItems == null) continue;

                    string listName = !string.IsNullOrEmpty(list.Name) ? list.Name : Path.GetFileNameWithoutExtension(files[i]);

                    foreach (var item in list.SoftwareItems)
                    {
                        if (string.IsNullOrEmpty(item.Name)) continue;

                        item.SystemName = listName;
                        item.ParentSystemName = listName;
                        item.Name_lower = item.Name.ToLowerInvariant();
                        item.Title_lower = item.Title?.ToLowerInvariant();
                        item.Manufacturer_lower = item.Manufacturer?.ToLowerInvariant();
                        // A year that does not parse, such as "199?", gives 0, as for machines.
                        int.TryParse(item.Year, out int year);
                        item.YearInt = year;
                        item.Compatibility = item.SharedFeats?.FirstOrDefault(f => f.Name == "compatibility")?.Value;

                        index[$"{listName}/{item.Name}"] = item;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog($"[SLP] Could not read software list '{files[i]}': {ex.Message}");
                }
            }

            progress?.Report($"Software lists parsed: {index.Count} items from {files.Length} lists.");
            return index;
        }
    }
}
