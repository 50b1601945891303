/*
 * Holds the outcome of an art audit, as sets of machine names and file counts, and renders it as a
 * fixed-width text report. GenerateSummaryText writes sections for missing and orphaned art,
 * cross-check counts, false parents, preserved BIOS art and a timing summary. Every name list goes
 * through FormatSetForDisplay, which lays the names out in five columns with presence markers
 * looked up in ExistingIcons and ExistingSnaps. The class only reads its sets and counts, so they
 * must be filled before the report is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IV_Play.Classes
{
    public class AuditResults
    {
        /// <summary>
        /// Sets use the default, case-sensitive string comparer unless a caller assigns sets built
        /// another way, and that comparer governs every Contains call in FormatSetForDisplay.
        /// </summary>
        public HashSet<string> WorkingSet { get; set; } = new HashSet<string>();
        public HashSet<string> FullPreservedSet { get; set; } = new HashSet<string>();
        public HashSet<string> FalseParents { get; set; } = new HashSet<string>();
        public HashSet<string> PreservedBios { get; set; } = new HashSet<string>();

        // Ground truth physically present on disk
        public HashSet<string> ExistingSnaps { get; set; } = new HashSet<string>();
        public HashSet<string> ExistingIcons { get; set; } = new HashSet<string>();

        // Results of comparison against Working Set
        public HashSet<string> MissingSnaps { get; set; } = new HashSet<string>();
        public HashSet<string> MissingIcons { get; set; } = new HashSet<string>();

        // Files or UI links that don't map to any machine in the set
        public HashSet<string> OrphanSnaps { get; set; } = new HashSet<string>();
        public HashSet<string> OrphanIcons { get; set; } = new HashSet<string>();

        /// <summary>
        /// These counts are kept apart from the Existing sets and are what the report prints as
        /// file totals; nothing here keeps them equal to the set sizes.
        /// </summary>
        public int ExistingSnapsCount { get; set; }
        public int ExistingIconsCount { get; set; }
        /// <summary>
        /// Elapsed audit time; it is used to derive the End time and printed with two decimals.
        /// </summary>
        public double DurationSeconds { get; set; }

        public string GenerateSummaryText()
        {
            StringBuilder sb = new StringBuilder();
            // Start is the moment the report is built, and End is Start plus DurationSeconds, so
            // both times are derived rather than recorded.
            DateTime startTime = DateTime.Now;

            sb.AppendLine("====== Missing / Orphaned ======");
            sb.AppendLine("Legend: ● = present, ○ = missing   [Icon][Snap]");
            sb.AppendLine($"Missing Snaps: {MissingSnaps.Count,-4}   Missing Icons: {MissingIcons.Count,-4}");

            // Missing names are merged case-insensitively, so a machine missing both a snap and an
            // icon is listed once, and its two markers show which is absent.
            var allMissing = MissingSnaps.Union(MissingIcons).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (allMissing.Any())
            {
                sb.Append(this.FormatSetForDisplay(allMissing, this.ExistingSnaps, this.ExistingIcons));
            }
            sb.AppendLine();

            sb.AppendLine($"Orphan Snaps : {OrphanSnaps.Count,-4}   Orphan Icons : {OrphanIcons.Count,-4}");
            var allOrphans = OrphanSnaps.Union(OrphanIcons).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (allOrphans.Any())
            {
                sb.Append(this.FormatSetForDisplay(allOrphans, this.ExistingSnaps, this.ExistingIcons));
            }
            sb.AppendLine();

            // Cross-Check
            sb.AppendLine("====== Cross-Check ======");
            // Expected Art Items = working set + false parents
            sb.AppendLine($"Expected Art Items : {WorkingSet.Count + FalseParents.Count,-5}");
            sb.AppendLine($"Snapshot Files     : {this.ExistingSnapsCount,-5}");
            sb.AppendLine($"Icon Files         : {this.ExistingIconsCount,-5}");
            sb.AppendLine();

            // Directory Counts
            sb.AppendLine("====== Directory File Counts ======");
            sb.AppendLine($"Snapshots dir : {this.ExistingSnapsCount,-5}");
            sb.AppendLine($"Icons dir     : {this.ExistingIconsCount,-5}");
            sb.AppendLine();

            // False Parents
            sb.AppendLine($"====== False Parents ======");
            sb.AppendLine($"Total False Parents: {this.FalseParents.Count}");
            sb.Append(this.FormatSetForDisplay(this.FalseParents, this.ExistingSnaps, this.ExistingIcons));
            sb.AppendLine();

            // Preserved BIOS Art
            sb.AppendLine($"====== Preserved BIOS Art ======");
            sb.AppendLine($"Total Preserved BIOS: {this.PreservedBios.Count}");
            sb.Append(this.FormatSetForDisplay(this.PreservedBios, this.ExistingSnaps, this.ExistingIcons));
            sb.AppendLine();

            // Summary
            sb.AppendLine("====== Summary ======");
            sb.AppendLine($"Snaps: {this.ExistingSnapsCount,-5}  Icons: {this.ExistingIconsCount,-5}  Working: {this.WorkingSet.Count,-5}  False Parents: {this.FalseParents.Count,-3}");
            sb.AppendLine($"Start: {startTime:hh:mm:ss tt}   End: {startTime.AddSeconds(DurationSeconds):hh:mm:ss tt}   Duration: {DurationSeconds:N2} sec");
            sb.AppendLine();
            sb.AppendLine("(Press ESC to close)");

            return sb.ToString();
        }

        /// <summary>
        /// Pads every name to the longest name, at least 12 characters, and fills five columns top
        /// to bottom. For 12 names, rows = ceil(12/5) = 3, so row 0 shows items 0, 3, 6, 9, row 1
        /// shows 1, 4, 7, 10 and row 2 shows 2, 5, 8, 11; index 12 and up is past the end and
        /// skipped.
        /// </summary>
        private string FormatSetForDisplay(HashSet<string> machineSet, HashSet<string> existingSnaps, HashSet<string> existingIcons)
        {
            // An empty set prints a placeholder line instead of an empty block.
            if (!machineSet.Any()) return "  (None)\n";

            // OrderBy uses the default string comparer, so the order follows the current culture
            // rather than ordinal character codes.
            var sortedList = machineSet.OrderBy(m => m).ToList();
            
            int longestName = 12;
            try { if (sortedList.Any()) longestName = sortedList.Max(m => m.Length); } catch { }
            
            int displayColumnWidth = Math.Max(longestName, 12);
            const int numberOfColumns = 5;
            int numberOfRows = (int)Math.Ceiling((double)sortedList.Count / numberOfColumns);
            
            StringBuilder sb = new StringBuilder();

            for (int r = 0; r < numberOfRows; r++)
            {
                for (int c = 0; c < numberOfColumns; c++)
                {
                    int itemIndex = r + (c * numberOfRows);
                    if (itemIndex < sortedList.Count)
                    {
                        string machine = sortedList[itemIndex];
                        // The icon marker comes before the snap marker, matching the [Icon][Snap]
                        // order in the legend.
                        char iconPresent = existingIcons.Contains(machine) ? '●' : '○';
                        char snapPresent = existingSnaps.Contains(machine) ? '●' : '○';
                        sb.Append($"{machine.PadRight(displayColumnWidth)} {iconPresent}{snapPresent}   ");
                    }
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
