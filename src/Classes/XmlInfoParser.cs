/*
 * Fills the inherited _infoDictionary from a history- or mameinfo-style XML file in one streaming
 * pass inside the constructor. Each entry element is read on its own into a small XmlDocument. Its
 * system names and "list/name" software keys are collected, and the entry's text is stored under
 * every one of those keys. Nothing is added when the file is missing, and a parse error stops
 * reading but keeps the entries already added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using IV_Play.Data.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

using IV_Play.Data;

namespace IV_Play.Classes
{
    /// <summary>
    /// An implementation of InfoParser that reads from history.xml or mameinfo.xml.
    /// This parser uses a streaming reader.
    /// </summary>
    internal class XmlInfoParser : InfoParser
    {
        private bool _debugMode;

        private void LogDebug(string message)
        {
            if (_debugMode)
            {
                Logger.WriteToLog("[XIP] " + message);
            }
        }

        /// <summary>
        /// _debugMode must be set before the first LogDebug call, otherwise that first message
        /// would be skipped.
        /// </summary>
        public XmlInfoParser(string datPath)
        {
            _debugMode = SettingsManager.debug_mode;
            LogDebug("Parsing XML file: " + datPath);

            if (!File.Exists(datPath))
            {
                LogDebug("File not found, aborting parse.");
                return;
            }

            try
            {
                var xmlReaderSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
                using (var stream = File.OpenRead(datPath))
                using (var reader = XmlReader.Create(stream, xmlReaderSettings))
                {
                    var machineNames = new List<string>();
                    // ReadSubtree below consumes one entry, and disposing it leaves the reader at
                    // that entry's end, so the next ReadToFollowing resumes with the following
                    // entry.
                    while (reader.ReadToFollowing("entry"))
                    {
                        // The list is reused across entries and cleared here, so names from the
                        // previous entry are not carried over.
                        machineNames.Clear();
                        var entryDoc = new XmlDocument();
                        // Use ReadSubtree to capture the entire entry from the stream.
                        using (var subtree = reader.ReadSubtree())
                        {
                            entryDoc.Load(subtree);
                        }

                        // Extract machine names
                        var systemNodes = entryDoc.SelectNodes("//systems/system");
                        if (systemNodes != null)
                        {
                            foreach (XmlNode node in systemNodes)
                            {
                                var name = node.Attributes?["name"]?.Value;
                                if (!string.IsNullOrEmpty(name))
                                {
                                    machineNames.Add(name);
                                }
                            }
                        }

                        var softwareNodes = entryDoc.SelectNodes("//software/item");
                        if (softwareNodes != null)
                        {
                            foreach (XmlNode node in softwareNodes)
                            {
                                var list = node.Attributes?["list"]?.Value;
                                var name = node.Attributes?["name"]?.Value;
                                if (!string.IsNullOrEmpty(list) && !string.IsNullOrEmpty(name))
                                {
                                    // Software keys combine list and item name; for example, list
                                    // "nes" and name "smb" give "nes/smb".
                                    machineNames.Add(list + "/" + name);
                                }
                            }
                        }

                        // Extract the information text
                        var textNode = entryDoc.SelectSingleNode("//text");
                        // Entries with no text or no names are skipped. The first entry seen for a
                        // key wins, and later entries for the same key are ignored.
                        if (textNode != null && machineNames.Count > 0)
                        {
                            string infoText = textNode.InnerText.Trim();
                            foreach (var name in machineNames)
                            {
                                if (!_infoDictionary.ContainsKey(name))
                                {
                                    _infoDictionary.Add(name, infoText);
                                }
                            }
                        }
                    }
                }
                LogDebug($"Parsing complete. Found {_infoDictionary.Count} entries.");
            }
            catch (Exception ex)
            {
                LogDebug("ERROR parsing XML file: " + ex.Message);
                Logger.WriteToLog(ex);
            }
        }
    }
}
