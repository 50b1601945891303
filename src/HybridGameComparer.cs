/*
 * Orders Game records for display, with every arcade game in one group ranked ahead of all the
 * rest. Other games are grouped by source file, or by system name when that is missing, and the
 * groups are compared by name without regard to case. Arcade games are then ordered by Sortkey.
 * Other games split Sortkey into a family part and a variant part, then compare family, then
 * parent before clone, then variant, then description.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;
using IV_Play.Data;
using IV_Play.Data.Models;

namespace IV_Play
{
    public static class HybridSortLogic
    {
        public static string GetGroupKey(Game game)
        {
            if (game.IsArcadeGame) return "Arcade Machines";
            // An empty SourceFile counts as missing, so it falls back to SystemName and then to a
            // fixed label.
            return !string.IsNullOrEmpty(game.SourceFile) ? game.SourceFile : (game.SystemName ?? "Unknown System");
        }

        public static int GetGroupRank(string groupKey)
        {
            return groupKey == "Arcade Machines" ? 0 : 1;
        }

        public static void SplitSoftlistSortKey(Game g, out string familyKey, out string variantKey)
        {
            string raw = g?.Sortkey ?? string.Empty;
            int sepIndex = raw.IndexOf('\u0001');
            if (sepIndex >= 0)
            {
                familyKey = raw.Substring(0, sepIndex);
                variantKey = raw.Substring(sepIndex + 1);
            }
            else
            {
                familyKey = raw;
                variantKey = string.Empty;
            }
        }
    }

    public class HybridGameComparer : IComparer<Game>
    {
        public int Compare(Game x, Game y)
        {
            // A null on either side compares equal to any game.
            if (x == null || y == null) return 0;

            string groupA = HybridSortLogic.GetGroupKey(x);
            string groupB = HybridSortLogic.GetGroupKey(y);

            if (!string.Equals(groupA, groupB, StringComparison.OrdinalIgnoreCase))
            {
                int rankA = HybridSortLogic.GetGroupRank(groupA);
                int rankB = HybridSortLogic.GetGroupRank(groupB);
                if (rankA != rankB) return rankA.CompareTo(rankB);
                // Equal ranks here mean both groups are non-arcade, so they are ordered by name
                // alone.
                return string.Compare(groupA, groupB, StringComparison.OrdinalIgnoreCase);
            }

            if (groupA == "Arcade Machines")
                return string.Compare(x.Sortkey, y.Sortkey, StringComparison.CurrentCultureIgnoreCase);

            // Family first, then parent/clone variant grouping, then title.
            HybridSortLogic.SplitSoftlistSortKey(x, out var familyX, out var variantX);
            HybridSortLogic.SplitSoftlistSortKey(y, out var familyY, out var variantY);

            int familyCmp = string.Compare(familyX, familyY, StringComparison.OrdinalIgnoreCase);
            if (familyCmp != 0) return familyCmp;

            // Within a family, parent sets (IsClone=false) sort before their clones.
            if (x.IsClone != y.IsClone) return x.IsClone ? 1 : -1;

            int variantCmp = string.Compare(variantX, variantY, StringComparison.OrdinalIgnoreCase);
            if (variantCmp != 0) return variantCmp;

            return string.Compare(x.Description, y.Description, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
