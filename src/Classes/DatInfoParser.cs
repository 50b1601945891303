/*
 * Loads a DAT text file into the inherited _infoDictionary, mapping each listed name to the body
 * text of its entry. A missing file adds nothing. DatCache pairs such a dictionary with a source
 * timestamp.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace IV_Play.Classes;

[Serializable]
public class DatCache
{
    public DateTime SourceTimestamp { get; set; }
    public Dictionary<string, string> Data { get; set; }
    public DatCache() { Data = []; }
}

class DatInfoParser : InfoParser
{
    private bool _debugMode;
    private void LogDebug(string message) { if (_debugMode) { Logger.WriteToLog($"[DIP] {message}"); } }

    public DatInfoParser(string datPath)
    {
        _debugMode = SettingsManager.debug_mode;
        LogDebug($"Parsing DAT file: {datPath}");

        if (!File.Exists(datPath))
        {
            LogDebug("File not found, aborting parse.");
            return;
        }

        try
        {
            string fileContent = File.ReadAllText(datPath);
            // The lookahead split keeps $info at the start of each chunk; text before the first
            // marker fails the StartsWith test and is skipped.
            string[] entries = Regex.Split(fileContent, @"(?=\$info)");

            foreach (string entry in entries)
            {
                if (string.IsNullOrWhiteSpace(entry) || !entry.StartsWith("$info")) continue;

                // Group 1 is the comma-separated name list and group 3 is the body up to the first
                // $end. Example: lines $info=foo,foo2 then $bio then Text then $end map both foo
                // and foo2 to Text.
                var infoMatch = Regex.Match(entry, @"^\$info=([^\r\n]*)\s*(\$bio|\$mame)\s*([\s\S]*?)\s*\$end", RegexOptions.Multiline);
                if (infoMatch.Success)
                {
                    string romList = infoMatch.Groups[1].Value;
                    string infoText = infoMatch.Groups[3].Value.Trim();

                    string[] romNames = romList.Split(',');
                    if (romNames.Length > 0 && !string.IsNullOrEmpty(infoText))
                    {
                        foreach (string name in romNames)
                        {
                            string key = name.Trim();
                            // The first entry for a name wins, and later duplicates are ignored.
                            if (!string.IsNullOrWhiteSpace(key) && !_infoDictionary.ContainsKey(key))
                            {
                                _infoDictionary.Add(key, infoText);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged only in debug mode, and entries added before the failure remain.
            LogDebug($"ERROR parsing DAT file: {ex.Message}");
        }
    }
}
