/*
 * Reads a text file into named lists. Each [name] or <name> header starts a section, and each
 * later non-comment line becomes one trimmed entry of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace IV_Play.Classes
{
    public static class CustomIniParser
    {
        private static void LogDebug(string message)
        {
            if (SettingsManager.debug_mode)
            {
                Logger.WriteToLog($"[CIP] {message}");
            }
        }

        // Reads a file at a given path.
        public static Dictionary<string, List<string>> Parse(string filePath)
        {
            LogDebug($"Attempting to parse custom gamelist INI from: {filePath}");

            var customLists = new Dictionary<string, List<string>>();
            if (!File.Exists(filePath))
            {
                LogDebug("File not found. Returning empty dictionary.");
                return customLists; // Return an empty dictionary if the file doesn't exist
            }

            string? currentSection = null;
            
            // Reading as ASCII turns any non-ASCII byte into '?'. Comment markers are tested on
            // the untrimmed line, so an indented # line is kept as an entry.
            foreach (string line in File.ReadAllLines(filePath, Encoding.ASCII))
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#") || line.StartsWith(";"))
                    continue;

                // The opening and closing characters are matched separately, so [name> is accepted
                // as well.
                var sectionMatch = Regex.Match(line.Trim(), @"^[\[<](.+?)[\]>]$");
                if (sectionMatch.Success)
                {
                    currentSection = sectionMatch.Groups[1].Value.Trim();
                    // A repeated header reuses its list and merges both sections; names are
                    // compared case-sensitively.
                    if (!customLists.ContainsKey(currentSection))
                    {
                        LogDebug($"Found new section: '{currentSection}'");
                        customLists[currentSection] = [];
                    }
                    continue;
                }

                // Lines before the first header are dropped.
                if (currentSection != null)
                {
                    customLists[currentSection].Add(line.Trim());
                }
            }
            LogDebug($"Parsing complete. Found {customLists.Count} custom lists.");
            return customLists;
        }
    }
}
