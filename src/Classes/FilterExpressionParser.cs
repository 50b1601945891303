/*
 * Compiles a filter string into a LINQ expression tree that tests a row. FilterLexer splits the
 * text into tokens without ever throwing; Parse<T> first rejects an unclosed quote, then a
 * recursive-descent Parser consumes the tokens with OR binding loosest, then AND, then NOT, then a
 * primary. Field comparisons find a public property by reflection and, by its type, become calls
 * into FilterFunctions or plain relational nodes. Every syntax or type error is thrown as
 * FilterParseException carrying the offending text. FindProperty and IsKnownField are also used by
 * NaturalLanguageParser to recognise and spell field names.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using IV_Play.Data.Models;

namespace IV_Play
{
    /// <summary>
    /// Thrown when a filter expression cannot be parsed. FailedToken holds the text at which
    /// parsing stopped; it is empty when the filter ended too early.
    /// </summary>
    public class FilterParseException : Exception
    {
        /// <summary>
        /// For a type error this holds the value or field name instead of a token's Raw text.
        /// </summary>
        public string FailedToken { get; }

        public FilterParseException(string message, string failedToken) : base(message)
        {
            FailedToken = failedToken;
        }
    }

    /// <summary>
    /// Text is a closed quoted string, Special a whole special_filter token, Unterminated an
    /// unclosed quote.
    /// </summary>
    internal enum FilterTokenKind { Word, Text, Operator, LeftParen, RightParen, Comma, Special, Unterminated }

    /// <summary>
    /// One piece of a filter: Value is the text without quotes, Raw the text as it was typed.
    /// </summary>
    internal sealed class FilterToken
    {
        public FilterTokenKind Kind;
        public string Value = "";
        /// <summary>
        /// Raw keeps the quotes and backslashes, e.g. typed "a\"b" has Value a"b, so error messages
        /// echo what the user wrote.
        /// </summary>
        public string Raw = "";

        /// <summary>
        /// Only Word tokens match, so a quoted "and" stays plain text and is never taken as a
        /// keyword.
        /// </summary>
        public bool IsWord(string word) => Kind == FilterTokenKind.Word && Value.Equals(word, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits a filter into words, "quoted text", operators (= != &lt; &lt;= &gt; &gt;= :), parentheses,
    /// commas and special_filter:name[=value] tokens. It never throws: an unclosed quote becomes an
    /// Unterminated token holding the rest of the text.
    /// </summary>
    internal static class FilterLexer
    {
        /// <summary>
        /// Characters that end a bare word; '!' ends one only when '=' follows, which the word loop
        /// checks separately.
        /// </summary>
        private const string Breaks = "()\",=<>:";

        public static List<FilterToken> Tokenize(string text)
        {
            var tokens = new List<FilterToken>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }

                if (c == '(' || c == ')' || c == ',')
                {
                    // Each bracket or comma is a one-character token of its own.
                    var kind = c == '(' ? FilterTokenKind.LeftParen : c == ')' ? FilterTokenKind.RightParen : FilterTokenKind.Comma;
                    tokens.Add(new FilterToken { Kind = kind, Value = c.ToString(), Raw = c.ToString() });
                    i++;
                    continue;
                }

                if (c == '"')
                {
                    // A backslash keeps the next character, so \" is a quote inside the text.
                    var sb = new StringBuilder();
                    // start marks the opening quote so Raw can include it.
                    int start = i++;
                    bool closed = false;
                    while (i < text.Length)
                    {
                        // A backslash at the very end has no next character and falls through to
                        // be kept as itself.
                        if (text[i] == '\\' && i + 1 < text.Length) { sb.Append(text[i + 1]); i += 2; continue; }
                        if (text[i] == '"') { closed = true; i++; break; }
                        sb.Append(text[i++]);
                    }
                    // If no closing quote was found, i is at the end of the text, so the token
                    // holds everything from the quote onward.
                    tokens.Add(new FilterToken { Kind = closed ? FilterTokenKind.Text : FilterTokenKind.Unterminated, Value = sb.ToString(), Raw = text.Substring(start, i - start) });
                    continue;
                }

                // && binds tighter than ||, so '!' counts only with '=' after it; a lone '!' is
                // read as part of a word.
                if (c == '!' && i + 1 < text.Length && text[i + 1] == '=' || c == '<' || c == '>' || c == '=' || c == ':')
                {
                    // Only "!=", "<=" and ">=" are two characters; "==" becomes two "=" tokens and
                    // "=<" becomes "=" then "<".
                    string op = (c == '!' || ((c == '<' || c == '>') && i + 1 < text.Length && text[i + 1] == '=')) ? text.Substring(i, 2) : c.ToString();
                    tokens.Add(new FilterToken { Kind = FilterTokenKind.Operator, Value = op, Raw = op });
                    i += op.Length;
                    continue;
                }

                int wordStart = i;
                // For example, "a!=b" splits into a, != and b, while "a!b" stays one word.
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && Breaks.IndexOf(text[i]) < 0 &&
                       !(text[i] == '!' && i + 1 < text.Length && text[i + 1] == '='))
                {
                    i++;
                }
                string word = text.Substring(wordStart, i - wordStart);

                // special_filter:name=value is one token; it runs up to the next space or bracket.
                if (word.Equals("special_filter", StringComparison.OrdinalIgnoreCase) && i < text.Length && text[i] == ':')
                {
                    // Skips the colon; the name then runs to whitespace or a bracket or comma, so
                    // "special_filter:target_region=PAL" has Value "target_region=PAL" and Raw the
                    // whole text.
                    i++;
                    int nameStart = i;
                    while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '(' && text[i] != ')' && text[i] != ',') i++;
                    tokens.Add(new FilterToken { Kind = FilterTokenKind.Special, Value = text.Substring(nameStart, i - nameStart), Raw = text.Substring(wordStart, i - wordStart) });
                    continue;
                }

                // AND, OR, NOT, LIKE and IN stay Word tokens; only the parser gives them meaning.
                tokens.Add(new FilterToken { Kind = FilterTokenKind.Word, Value = word, Raw = word });
            }
            return tokens;
        }
    }

    /// <summary>
    /// Turns a filter expression into a predicate over the public properties of a row type
    /// (Machine or SoftlistIndexItem). The language:
    /// <code>
    /// Field = value, !=, &lt;, &lt;=, &gt;, &gt;=   text compares without case; numbers compare as numbers
    /// Field:value                  text contains value (equality for true/false and numbers)
    /// Field [NOT] LIKE "a%b_"      % any run of characters, _ one character, whole value, no case
    /// Field [NOT] IN ("a", "b")
    /// "text" or word               found in Name, Description or Manufacturer
    /// special_filter:name[=value]  the list's own selections (screens_N, softlist_devices, override_all, ...)
    /// NOT, AND, OR, ( )            in that order of precedence
    /// </code>
    /// IsWorking and Working name the same flag on both row types. A field that only the other row
    /// type has never matches; a field neither has is an error.
    /// </summary>
    public static class FilterExpressionParser
    {
        private static readonly Type[] RowTypes = { typeof(Machine), typeof(SoftlistIndexItem) };

        /// <summary>
        /// The mapping runs both ways, so either spelling finds whichever of the two properties a
        /// row type has.
        /// </summary>
        private static readonly Dictionary<string, string> FieldAliases = new(StringComparer.OrdinalIgnoreCase)
        {
            { "IsWorking", "Working" },
            { "Working", "IsWorking" }
        };

        // Selections that BuildGameLists carries out itself on machines; software never meets them.
        private static readonly HashSet<string> MachineOnlySpecials = new(StringComparer.OrdinalIgnoreCase)
        {
            "machines_only", "arcade_only", "working_clones_of_nonworking_parents", "nonworking_parents_with_working_clones"
        };

        // Switches and targets read by the list builders; they select nothing here.
        private static readonly HashSet<string> SwitchSpecials = new(StringComparer.OrdinalIgnoreCase)
        {
            "override_all", "override_clones", "override_softlist", "no_parent_grouping",
            "target_system", "target_softlist", "target_region", "target_software"
        };

        public static Expression<Func<T, bool>> Parse<T>(string filter)
        {
            // A null filter is treated as empty text.
            var tokens = FilterLexer.Tokenize(filter ?? "");
            var bad = tokens.FirstOrDefault(t => t.Kind == FilterTokenKind.Unterminated);
            if (bad != null)
                throw new FilterParseException($"Missing closing quote in {bad.Raw}", bad.Raw);

            var parameter = Expression.Parameter(typeof(T), "row");
            // Empty or whitespace-only text yields no tokens and a predicate that accepts every
            // row.
            if (tokens.Count == 0)
                return Expression.Lambda<Func<T, bool>>(Expression.Constant(true), parameter);

            var parser = new Parser(tokens, parameter);
            var body = parser.ParseOr();
            // Leftover tokens fail here: "a)" reports ')', and two operands with no AND between
            // them, as in "a b", report the second.
            if (!parser.AtEnd)
                throw Unexpected(parser.Current);
            return Expression.Lambda<Func<T, bool>>(body, parameter);
        }

        /// <summary>
        /// The property a field name stands for on a row type (case-insensitive, IsWorking and
        /// Working interchangeable), or null.
        /// </summary>
        internal static PropertyInfo? FindProperty(Type type, string field)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            // IgnoreCase lets "year" find Year; the alias is tried only when the name itself is
            // not found.
            var property = type.GetProperty(field, flags);
            if (property == null && FieldAliases.TryGetValue(field, out var alias))
                property = type.GetProperty(alias, flags);
            // Properties without a getter are treated as absent.
            return property != null && property.CanRead ? property : null;
        }

        /// <summary>
        /// True when Machine or SoftlistIndexItem has the field.
        /// </summary>
        internal static bool IsKnownField(string field) => RowTypes.Any(t => FindProperty(t, field) != null);

        /// <summary>
        /// A null token means the tokens ran out.
        /// </summary>
        private static FilterParseException Unexpected(FilterToken? token) =>
            token == null
                ? new FilterParseException("Unexpected end of filter", "")
                : new FilterParseException($"Unexpected '{token.Raw}'", token.Raw);

        private sealed class Parser
        {
            private readonly List<FilterToken> _tokens;
            private readonly ParameterExpression _row;
            /// <summary>
            /// Index of the next unread token; it only moves forward.
            /// </summary>
            private int _pos;

            public Parser(List<FilterToken> tokens, ParameterExpression row)
            {
                _tokens = tokens;
                _row = row;
            }

            public bool AtEnd => _pos >= _tokens.Count;
            public FilterToken? Current => AtEnd ? null : _tokens[_pos];
            /// <summary>
            /// Peek(1) is the token after Current, used to tell "NOT LIKE" and "NOT IN" from a
            /// separate NOT.
            /// </summary>
            private FilterToken? Peek(int ahead) => _pos + ahead < _tokens.Count ? _tokens[_pos + ahead] : null;

            private FilterToken Next()
            {
                if (AtEnd) throw Unexpected(null);
                return _tokens[_pos++];
            }

            private void Expect(FilterTokenKind kind)
            {
                var token = Next();
                if (token.Kind != kind) throw Unexpected(token);
            }

            public Expression ParseOr()
            {
                var left = ParseAnd();
                // Builds left-associatively, so a OR b OR c becomes (a OR b) OR c, with
                // short-circuit evaluation.
                while (Current?.IsWord("OR") == true)
                {
                    _pos++;
                    left = Expression.OrElse(left, ParseAnd());
                }
                return left;
            }

            private Expression ParseAnd()
            {
                var left = ParseNot();
                while (Current?.IsWord("AND") == true)
                {
                    _pos++;
                    left = Expression.AndAlso(left, ParseNot());
                }
                return left;
            }

            /// <summary>
            /// The recursion allows NOT NOT x; NOT binds tighter than AND, so NOT a AND b is (NOT
            /// a) AND b.
            /// </summary>
            private Expression ParseNot()
            {
                if (Current?.IsWord("NOT") == true)
                {
                    _pos++;
                    return Expression.Not(ParseNot());
                }
                return ParsePrimary();
            }

            private Expression ParsePrimary()
            {
                var token = Next();
                switch (token.Kind)
                {
                    case FilterTokenKind.LeftParen:
                        var inner = ParseOr();
                        // The bracket has to close right after the inner expression.
                        Expect(FilterTokenKind.RightParen);
                        return inner;
                    case FilterTokenKind.Special:
                        return SpecialFilter(token);
                    case FilterTokenKind.Text:
                        return FreeText(token.Value);
                    case FilterTokenKind.Word:
                        // A word is a field only when an operator, LIKE, IN, NOT LIKE or NOT IN
                        // follows; otherwise it is searched as free text.
                        var next = Current;
                        bool isComparison = next != null &&
                            (next.Kind == FilterTokenKind.Operator || next.IsWord("LIKE") || next.IsWord("IN") ||
                             next.IsWord("NOT") && (Peek(1)?.IsWord("LIKE") == true || Peek(1)?.IsWord("IN") == true));
                        if (isComparison)
                            return Comparison(token);
                        // A keyword with no operand, such as a leading AND, is an error rather
                        // than text to search for.
                        if (IsKeyword(token))
                            throw Unexpected(token);
                        return FreeText(token.Value);
                    default:
                        throw Unexpected(token);
                }
            }

            private static bool IsKeyword(FilterToken token) =>
                token.IsWord("AND") || token.IsWord("OR") || token.IsWord("NOT") || token.IsWord("LIKE") || token.IsWord("IN");

            private string ParseValue()
            {
                var token = Next();
                // A value is quoted text or a non-keyword word; an operator, bracket or comma here
                // is an error.
                if (token.Kind == FilterTokenKind.Text || token.Kind == FilterTokenKind.Word && !IsKeyword(token))
                    return token.Value;
                throw Unexpected(token);
            }

            private Expression Comparison(FilterToken fieldToken)
            {
                bool negate = false;
                string op;
                var opToken = Next();
                if (opToken.IsWord("NOT"))
                {
                    negate = true;
                    opToken = Next();
                }
                // Operators are kept as typed and words are uppercased, so "like" and "LIKE" both
                // become LIKE.
                op = opToken.Kind == FilterTokenKind.Operator ? opToken.Value : opToken.Value.ToUpperInvariant();

                var values = new List<string>();
                // IN needs brackets and at least one value; "Field IN ()" fails when ParseValue
                // reads the ')'.
                if (op == "IN")
                {
                    Expect(FilterTokenKind.LeftParen);
                    values.Add(ParseValue());
                    while (Current?.Kind == FilterTokenKind.Comma)
                    {
                        _pos++;
                        values.Add(ParseValue());
                    }
                    Expect(FilterTokenKind.RightParen);
                }
                else
                {
                    values.Add(ParseValue());
                }

                // The values are read before the field is looked up, so a syntax error in them is
                // reported ahead of an unknown field.
                var property = FindProperty(_row.Type, fieldToken.Value);
                if (property == null)
                {
                    // A field that only the other row type has gives a constant false, for example
                    // one that SoftlistIndexItem has and Machine lacks.
                    if (!IsKnownField(fieldToken.Value))
                        throw new FilterParseException($"Unknown field '{fieldToken.Value}'", fieldToken.Raw);
                    // The other kind of row has this field; this one never matches it.
                    return Expression.Constant(false);
                }

                var access = Expression.Property(_row, property);
                // IN becomes an OR of "=" tests, e.g. Year IN ("1980", "1981") is Year = "1980" OR
                // Year = "1981", each using the field type's equality.
                Expression result = op == "IN"
                    ? values.Select(v => Compare(access, "=", v, opToken)).Aggregate(Expression.OrElse)
                    : Compare(access, op, values[0], opToken);
                return negate ? Expression.Not(result) : result;
            }

            private static Expression Compare(MemberExpression access, string op, string value, FilterToken opToken)
            {
                var type = access.Type;
                if (type == typeof(string))
                {
                    switch (op)
                    {
                        case "=": return Call(nameof(FilterFunctions.TextEquals), access, Expression.Constant(value));
                        case "!=": return Expression.Not(Call(nameof(FilterFunctions.TextEquals), access, Expression.Constant(value)));
                        case ":": return Call(nameof(FilterFunctions.TextContains), access, Expression.Constant(value));
                        // The LIKE pattern becomes a Regex once, at parse time, and is embedded as
                        // a constant.
                        case "LIKE": return Call(nameof(FilterFunctions.TextLike), access, Expression.Constant(FilterFunctions.LikePattern(value)));
                        default:
                            // For the orderings, TextCompare's sign is compared with 0, e.g. Year
                            // >= "1985" is TextCompare(Year, "1985") >= 0, which compares
                            // numerically when both sides parse as numbers.
                            var order = Call(nameof(FilterFunctions.TextCompare), access, Expression.Constant(value));
                            return Relation(op, order, Expression.Constant(0));
                    }
                }

                if (type == typeof(bool))
                {
                    // Only true and false, in any case, are accepted, and only =, : and != can
                    // compare them.
                    if (!bool.TryParse(value, out bool flag))
                        throw new FilterParseException($"'{value}' is not true or false", value);
                    if (op == "=" || op == ":") return Expression.Equal(access, Expression.Constant(flag));
                    if (op == "!=") return Expression.NotEqual(access, Expression.Constant(flag));
                    throw new FilterParseException($"'{opToken.Raw}' cannot compare true/false", opToken.Raw);
                }

                if (type == typeof(int))
                {
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                        throw new FilterParseException($"'{value}' is not a number", value);
                    if (op == "LIKE")
                        throw new FilterParseException($"'{opToken.Raw}' cannot compare numbers", opToken.Raw);
                    // For numbers ':' means equality, so Players:2 is the same as Players = 2.
                    return Relation(op == ":" ? "=" : op, access, Expression.Constant(number));
                }

                // Any other property type, such as long, double or an enum, cannot be filtered.
                throw new FilterParseException($"Field '{access.Member.Name}' cannot be filtered", access.Member.Name);
            }

            /// <summary>
            /// Only =, !=, &lt;, &lt;=, &gt; and &gt;= reach here, so the default arm is &gt;=.
            /// </summary>
            private static Expression Relation(string op, Expression left, Expression right) => op switch
            {
                "=" => Expression.Equal(left, right),
                "!=" => Expression.NotEqual(left, right),
                "<" => Expression.LessThan(left, right),
                "<=" => Expression.LessThanOrEqual(left, right),
                ">" => Expression.GreaterThan(left, right),
                _ => Expression.GreaterThanOrEqual(left, right)
            };

            /// <summary>
            /// Methods are looked up by name, which works because no FilterFunctions method is
            /// overloaded.
            /// </summary>
            private static Expression Call(string method, params Expression[] arguments) =>
                Expression.Call(typeof(FilterFunctions).GetMethod(method)!, arguments);

            /// <summary>
            /// A bare word or quoted text: found in the row's Name, Description or Manufacturer.
            /// </summary>
            private Expression FreeText(string text)
            {
                Expression? result = null;
                // Fields the row type lacks, or that are not strings, are skipped; if none remain,
                // the text matches no row.
                foreach (var field in new[] { "Name", "Description", "Manufacturer" })
                {
                    var property = FindProperty(_row.Type, field);
                    if (property == null || property.PropertyType != typeof(string)) continue;
                    var test = Call(nameof(FilterFunctions.TextContains), Expression.Property(_row, property), Expression.Constant(text));
                    result = result == null ? test : Expression.OrElse(result, test);
                }
                return result ?? Expression.Constant(false);
            }

            private Expression SpecialFilter(FilterToken token)
            {
                // Anything after '=' is ignored here, e.g. target_region=PAL is checked as
                // target_region.
                string name = token.Value.Split('=')[0];
                bool isMachine = _row.Type == typeof(Machine);

                // For example, screens_2 on a machine row calls MachineHasAtLeastScreens(row, 2);
                // software rows never match.
                var screens = Regex.Match(name, @"^screens_(\d+)$", RegexOptions.IgnoreCase);
                if (screens.Success)
                {
                    return isMachine
                        ? Expression.Call(typeof(GameList).GetMethod(nameof(GameList.MachineHasAtLeastScreens))!, _row, Expression.Constant(int.Parse(screens.Groups[1].Value)))
                        : Expression.Constant(false);
                }

                if (name.Equals("softlist_devices", StringComparison.OrdinalIgnoreCase))
                {
                    // True where the row type has SoftlistNameDb and it is not null or empty; a
                    // row type without it never matches.
                    var softlists = FindProperty(_row.Type, nameof(Machine.SoftlistNameDb));
                    return softlists == null
                        ? Expression.Constant(false)
                        : Expression.Not(Expression.Call(typeof(string).GetMethod(nameof(string.IsNullOrEmpty))!, Expression.Property(_row, softlists)));
                }

                // These are constants per row type: softlist_contents keeps only software rows,
                // the machine-only names keep only machines, and switches keep every row so they
                // never narrow the result.
                if (name.Equals("softlist_contents", StringComparison.OrdinalIgnoreCase))
                    return Expression.Constant(!isMachine);
                if (MachineOnlySpecials.Contains(name))
                    return Expression.Constant(isMachine);
                if (SwitchSpecials.Contains(name))
                    return Expression.Constant(true);

                throw new FilterParseException($"Unknown special filter '{token.Raw}'", token.Raw);
            }
        }
    }

    /// <summary>
    /// The tests that parsed filters call; all of them read a null field as empty text.
    /// </summary>
    internal static class FilterFunctions
    {
        /// <summary>
        /// Case is ignored, so "Vector" equals "vector".
        /// </summary>
        public static bool TextEquals(string? value, string text) => string.Equals(value ?? "", text, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// An empty search text is found in every value, even a null one.
        /// </summary>
        public static bool TextContains(string? value, string text) => (value ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;

        public static bool TextLike(string? value, Regex pattern) => pattern.IsMatch(value ?? "");

        /// <summary>
        /// Numbers compare as numbers ("9" &lt; "10"); anything else as text without case.
        /// </summary>
        public static int TextCompare(string? value, string text)
        {
            // Both sides must parse as whole numbers to compare as numbers, e.g. "9" < "10"; "9"
            // against "abc" falls back to text order.
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long left) &&
                long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long right))
                return left.CompareTo(right);
            return string.Compare(value ?? "", text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The whole value must match, e.g. "%(V)%" becomes ^.*\(V\).*$; every other character is
        /// escaped, and Singleline lets % span newlines.
        /// </summary>
        public static Regex LikePattern(string pattern)
        {
            var regex = new StringBuilder("^");
            foreach (char c in pattern)
            {
                regex.Append(c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()));
            }
            regex.Append('$');
            return new Regex(regex.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
    }
}
