using System.Text;
using System.Text.RegularExpressions;
using IV_Play.Data;

namespace IV_Play
{
    /// <summary>
    /// Turns the plain words typed into the filter into the expression language of
    /// FilterExpressionParser. Expression parts (Field op value, Field:value, LIKE, IN, AND, OR,
    /// NOT, brackets, special_filter tokens) pass through, with field names written as the
    /// properties spell them; the other words become clauses. Clauses are joined with " AND ",
    /// and the flags that the list builders look for are written exactly as they test them:
    /// "IsWorking = true", "IsWorking = false", "CloneOf = \"\"".
    /// </summary>
    public static class NaturalLanguageParser
    {
        private const string Working = "IsWorking = true";
        private const string NonWorking = "IsWorking = false";
        private const string NoClones = "CloneOf = \"\"";

        // Several words that mean one thing; the longest is tried first.
        private static readonly (string[] Words, string Clause)[] Phrases =
        {
            (new[] { "working", "clones", "of", "nonworking", "parents" }, "special_filter:working_clones_of_nonworking_parents AND special_filter:override_all"),
            (new[] { "nonworking", "parents", "with", "working", "clones" }, "special_filter:nonworking_parents_with_working_clones AND special_filter:override_all"),
            (new[] { "softlist", "devices" }, "special_filter:softlist_devices"),
            (new[] { "software", "only" }, "special_filter:softlist_contents"),
            (new[] { "arcade", "only" }, "special_filter:arcade_only")
        };

        private static readonly Dictionary<string, string> Words = new(StringComparer.OrdinalIgnoreCase)
        {
            { "working", Working },
            { "nonworking", NonWorking },
            { "parents", NoClones },
            { "noclones", NoClones },
            { "clones", "special_filter:override_clones" },
            { "all", "special_filter:override_all" },
            { "vector", "DisplayType = \"vector\"" },
            { "vertical", "DisplayInfo LIKE \"%(V)%\"" },
            { "chd", "Roms LIKE \"%.chd%\"" },
            { "lightgun", "HasLightgun = true" },
            { "pal", "special_filter:target_region=PAL" },
            { "ntsc", "special_filter:target_region=NTSC" },
            { "only", "" },
            { "games", "" }
        };

        private static readonly Regex YearRegex = new(@"^(19[7-9]\d|20\d\d)$");
        private static readonly Regex YearRangeRegex = new(@"^(\d{2}|\d{4})-(\d{2}|\d{4})$");
        private static readonly Regex WaysRegex = new(@"^(\d+)-way$", RegexOptions.IgnoreCase);
        private static readonly Regex SourceFileRegex = new(@"\.(cpp|c)$", RegexOptions.IgnoreCase);
        private static readonly Regex ButtonsRegex = new(@"^buttons?$", RegexOptions.IgnoreCase);

        public static string Translate(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return "";

            var tokens = FilterLexer.Tokenize(filter);
            var output = new StringBuilder();
            // True after an operand, so the next operand needs an AND before it.
            bool afterOperand = false;
            // Target tokens are only written where the builders can cut them out cleanly: at the
            // top level and not next to NOT or OR.
            int depth = 0;
            bool afterNotOrOr = false;
            bool targetWritten = false;

            void Operand(string clause)
            {
                if (clause.Length == 0) return;
                if (afterOperand) output.Append(" AND ");
                output.Append(clause);
                afterOperand = true;
                afterNotOrOr = false;
            }

            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                switch (token.Kind)
                {
                    case FilterTokenKind.LeftParen:
                        if (afterOperand) output.Append(" AND ");
                        output.Append('(');
                        afterOperand = false;
                        depth++;
                        continue;
                    case FilterTokenKind.RightParen:
                        output.Append(')');
                        afterOperand = true;
                        depth--;
                        continue;
                    case FilterTokenKind.Comma:
                        continue;
                    case FilterTokenKind.Operator:
                        // A colon after a plain word is punctuation ("tron: deadly discs"); any other
                        // lone operator stays so the parser can point at it.
                        if (token.Value != ":") output.Append(' ').Append(token.Raw).Append(' ');
                        continue;
                    case FilterTokenKind.Special:
                        Operand(token.Raw);
                        continue;
                    case FilterTokenKind.Text:
                        Operand(Quote(token.Value));
                        continue;
                    case FilterTokenKind.Unterminated:
                        Operand(token.Raw);
                        continue;
                }

                // Words
                int phraseLength = MatchPhrase(tokens, i, out string phraseClause);
                if (phraseLength > 0)
                {
                    Operand(phraseClause);
                    i += phraseLength - 1;
                    continue;
                }

                if (token.IsWord("AND") || token.IsWord("OR"))
                {
                    output.Append(' ').Append(token.Value.ToUpperInvariant()).Append(' ');
                    afterOperand = false;
                    afterNotOrOr = token.IsWord("OR");
                    continue;
                }
                if (token.IsWord("NOT"))
                {
                    if (afterOperand) output.Append(" AND ");
                    output.Append("NOT ");
                    afterOperand = false;
                    afterNotOrOr = true;
                    continue;
                }

                if (IsFieldStart(tokens, i))
                {
                    Operand(FieldClause(tokens, ref i));
                    continue;
                }

                string word = token.Value;
                if (Words.TryGetValue(word, out var clause))
                {
                    Operand(clause);
                    continue;
                }

                var ways = WaysRegex.Match(word);
                if (ways.Success)
                {
                    Operand($"InputInfo LIKE \"%{ways.Groups[1].Value}-way%\"");
                    continue;
                }

                // "6 buttons": the InputInfo text writes each control's buttons as "(6 buttons)".
                if (word.All(char.IsDigit) && i + 1 < tokens.Count && tokens[i + 1].Kind == FilterTokenKind.Word && ButtonsRegex.IsMatch(tokens[i + 1].Value))
                {
                    Operand($"InputInfo LIKE \"%({word} button%\"");
                    i++;
                    continue;
                }

                if (YearRegex.IsMatch(word))
                {
                    Operand($"Year = \"{word}\"");
                    continue;
                }

                var range = YearRangeRegex.Match(word);
                if (range.Success)
                {
                    Operand($"(Year >= \"{FullYear(range.Groups[1].Value)}\" AND Year <= \"{FullYear(range.Groups[2].Value)}\")");
                    continue;
                }

                bool nextIsOr = i + 1 < tokens.Count && tokens[i + 1].IsWord("OR");
                if (!targetWritten && depth == 0 && !afterNotOrOr && !nextIsOr)
                {
                    // A machine that has software lists ("snes"), else a software list's name.
                    if (DatabaseManager.AllMachines.Any(m => !string.IsNullOrEmpty(m.SoftlistNameDb) && m.Name.Equals(word, StringComparison.OrdinalIgnoreCase)))
                    {
                        Operand("special_filter:target_system=" + word.ToLowerInvariant());
                        targetWritten = true;
                        continue;
                    }
                    // AllSystemNames is built once, on first use, so it is not asked before the
                    // software lists are loaded.
                    if (DatabaseManager.SoftlistIndex.Count > 0 && DatabaseManager.AllSystemNames.Contains(word))
                    {
                        Operand("special_filter:target_softlist=" + word.ToLowerInvariant());
                        targetWritten = true;
                        continue;
                    }
                }

                // A driver's source file: "cps2.cpp", or "cps2" when no machine is named so.
                if (SourceFileRegex.IsMatch(word) ||
                    !DatabaseManager.AllMachines.Any(m => m.Name.Equals(word, StringComparison.OrdinalIgnoreCase)) &&
                    DatabaseManager.AllMachines.Any(m => Path.GetFileNameWithoutExtension(m.SourceFile ?? "").Equals(word, StringComparison.OrdinalIgnoreCase)))
                {
                    string file = SourceFileRegex.IsMatch(word) ? word : word + ".%";
                    Operand($"(SourceFile LIKE {Quote(file)} OR SourceFile LIKE {Quote("%/" + file)})");
                    continue;
                }

                Operand(Quote(word));
            }

            return output.ToString().Trim();
        }

        private static int MatchPhrase(List<FilterToken> tokens, int start, out string clause)
        {
            foreach (var (words, phraseClause) in Phrases)
            {
                if (start + words.Length > tokens.Count) continue;
                bool match = true;
                for (int k = 0; k < words.Length && match; k++)
                {
                    match = tokens[start + k].IsWord(words[k]);
                }
                if (match)
                {
                    clause = phraseClause;
                    return words.Length;
                }
            }
            clause = "";
            return 0;
        }

        /// <summary>
        /// A word starts a comparison when a comparison operator follows it, or when it names a
        /// field and ":", LIKE or IN follows.
        /// </summary>
        private static bool IsFieldStart(List<FilterToken> tokens, int i)
        {
            if (i + 1 >= tokens.Count) return false;
            var next = tokens[i + 1];
            if (next.Kind == FilterTokenKind.Operator && next.Value != ":") return true;
            if (!FilterExpressionParser.IsKnownField(tokens[i].Value)) return false;
            return next.Value == ":" && next.Kind == FilterTokenKind.Operator ||
                   next.IsWord("LIKE") || next.IsWord("IN") ||
                   next.IsWord("NOT") && i + 2 < tokens.Count && (tokens[i + 2].IsWord("LIKE") || tokens[i + 2].IsWord("IN"));
        }

        /// <summary>
        /// Writes "Field op value" (or "Field IN (...)") from the tokens at i, leaving i on the last
        /// token used. Where the shape breaks off, what was read is written as typed, so the parser
        /// reports the fault.
        /// </summary>
        private static string FieldClause(List<FilterToken> tokens, ref int i)
        {
            var clause = new StringBuilder(FieldName(tokens[i].Value));
            var op = tokens[++i];
            if (op.IsWord("NOT"))
            {
                clause.Append(" NOT");
                op = tokens[++i];
            }
            string opText = op.Kind == FilterTokenKind.Operator ? op.Value : op.Value.ToUpperInvariant();
            clause.Append(opText == ":" ? ":" : " " + opText + " ");

            if (opText == "IN")
            {
                if (i + 1 >= tokens.Count || tokens[i + 1].Kind != FilterTokenKind.LeftParen) return clause.ToString().TrimEnd();
                clause.Append('(');
                i++;
                while (i + 1 < tokens.Count)
                {
                    var item = tokens[i + 1];
                    if (item.Kind == FilterTokenKind.RightParen) { clause.Append(')'); i++; break; }
                    if (item.Kind == FilterTokenKind.Comma) { clause.Append(", "); i++; continue; }
                    if (!IsValue(item)) break;
                    clause.Append(Value(item));
                    i++;
                }
                return clause.ToString().TrimEnd();
            }

            if (i + 1 < tokens.Count && IsValue(tokens[i + 1]))
            {
                clause.Append(Value(tokens[++i]));
            }
            return clause.ToString().TrimEnd();
        }

        private static bool IsValue(FilterToken token) =>
            token.Kind == FilterTokenKind.Text || token.Kind == FilterTokenKind.Unterminated ||
            token.Kind == FilterTokenKind.Word && !token.IsWord("AND") && !token.IsWord("OR") && !token.IsWord("NOT");

        private static string Value(FilterToken token)
        {
            if (token.Kind == FilterTokenKind.Unterminated) return token.Raw;
            if (token.Kind == FilterTokenKind.Word && (token.IsWord("true") || token.IsWord("false"))) return token.Value.ToLowerInvariant();
            return Quote(token.Value);
        }

        /// <summary>
        /// The field as the row types spell it; Working and IsWorking are both written IsWorking.
        /// </summary>
        private static string FieldName(string field)
        {
            if (field.Equals("Working", StringComparison.OrdinalIgnoreCase) || field.Equals("IsWorking", StringComparison.OrdinalIgnoreCase))
                return "IsWorking";
            var property = FilterExpressionParser.FindProperty(typeof(Data.Models.Machine), field) ??
                           FilterExpressionParser.FindProperty(typeof(Data.Models.SoftlistIndexItem), field);
            return property?.Name ?? field;
        }

        private static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        // Two-digit years: 70-99 are the 1900s, the rest the 2000s.
        private static string FullYear(string year) =>
            year.Length == 4 ? year : (int.Parse(year) >= 70 ? "19" : "20") + year;
    }
}
