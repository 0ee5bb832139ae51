/*
 * Reads BibTeX source into entries and splits author and editor fields into name parts. Parse
 * scans for each '@', reads the entry type, finds the matching closer and dispatches on the type.
 * @string bodies fill a case-insensitive macro table that ParseFieldValue consults, so a macro
 * resolves only in entries that come after its definition. Other entries are split into key and
 * fields by SplitTopLevel, and their author and editor values go through ParseNames, which splits
 * on top-level "and" and sorts tokens by case into first, von, last and jr. Every splitting helper
 * tracks brace depth so that braced text stays together.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Wellavik.PDFTools.Latex {
    /// <summary>Parses a single BibTeX <c>author</c>/<c>editor</c> field into <see cref="BibTexName"/> parts, following the standard BibTeX name-parsing algorithm (von/last/first/jr).</summary>
    public static class BibTexParser {
        /// <summary>Splits an <c>author</c> field at its top-level <c>and</c> separators and
        /// parses each name. Returns an empty list for a blank field.</summary>
        public static IReadOnlyList<BibTexName> ParseNames(string namesField) {
            System.ArgumentNullException.ThrowIfNull(namesField);
            var names = new List<BibTexName>();
            foreach (var raw in SplitOnAnd(namesField)) {
                var n = raw.Trim();
                // Blank pieces are dropped, e.g. the " " between two separators in "A and and B",
                // or a leading or trailing "and", so no empty name is returned.
                if (n.Length == 0) continue;
                names.Add(ParseSingleName(n));
            }
            return names;
        }

        /// <summary>Liest eine .bib-Datei: @string-Definitionen werden aufgeloest, @comment und
        /// @preamble uebergangen; was sich nicht lesen laesst, steht in <see cref="BibTexDatabase.Unsupported"/>.</summary>
        public static BibTexDatabase Parse(string source) {
            System.ArgumentNullException.ThrowIfNull(source);
            var entries = new List<BibTexEntry>();
            var unsupported = new List<string>();
            // Macro names are matched case-insensitively, so "JAN" and "jan" are the same macro.
            var strings = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            int i = 0;
            // Text between entries is ignored; the scan only looks for the next '@' from i.
            while ((i = source.IndexOf('@', i)) >= 0) {
                i++;
                int typeStart = i;
                while (i < source.Length && char.IsLetter(source[i])) i++;
                // The type is the run of letters directly after '@', lowercased, so "@Article" and
                // "@article" are dispatched alike.
                var type = source[typeStart..i].ToLowerInvariant();
                SkipWhitespace(source, ref i);
                // An '@' that is not followed by letters and then an opening '{' or '(' is
                // skipped, and the scan resumes just after it.
                if (type.Length == 0 || i >= source.Length || (source[i] != '{' && source[i] != '(')) continue;
                char close = source[i] == '{' ? '}' : ')';
                int end = FindMatchingClose(source, i + 1, close);
                // An unclosed entry ends the parse: entries read so far are kept and the rest of
                // the source is ignored.
                if (end < 0) {
                    unsupported.Add($"@{type}: nicht geschlossener Eintrag");
                    break;
                }
                var body = source[(i + 1)..end];
                // Resuming after the closer means an '@' inside an entry body is never taken as a
                // new entry.
                i = end + 1;
                switch (type) {
                    case "comment":
                        break;
                    case "preamble":
                        // The preamble is recorded as unsupported, and its body is dropped.
                        unsupported.Add("@preamble");
                        break;
                    case "string":
                        // The table is updated in source order, so a definition sees only macros
                        // defined before it.
                        ParseStringDefinition(body, strings);
                        break;
                    default:
                        var entry = ParseEntryBody(type, body, strings);
                        if (entry is null) unsupported.Add($"@{type}: Eintrag ohne Schluessel");
                        else entries.Add(entry);
                        break;
                }
            }
            return new BibTexDatabase(entries, unsupported);
        }

        private static BibTexEntry? ParseEntryBody(string type, string body, IReadOnlyDictionary<string, string> strings) {
            var fields = SplitTopLevel(body, ',');
            // The key is the first top-level comma piece. An empty key, as in "@misc{,
            // title={x}}", makes the whole entry null.
            var key = fields.Count > 0 ? fields[0].Trim() : string.Empty;
            if (key.Length == 0) return null;

            var map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < fields.Count; i++) {
                var field = fields[i];
                if (field.Trim().Length == 0) continue;
                var kv = SplitTopLevel(field, '=');
                if (kv.Count < 2) continue;
                var name = kv[0].Trim().ToLowerInvariant();
                // The pieces after the first '=' are joined again, so a top-level '=' inside a
                // value survives: "note = a=b" splits into ["note ", " a", "b"] and gives the
                // value " a=b".
                var value = string.Join('=', kv.Skip(1));
                if (name.Length == 0) continue;
                // A repeated field name overwrites the earlier value, and names are compared
                // case-insensitively.
                map[name] = ParseFieldValue(value, strings);
            }
            // Names are parsed from the resolved value, so macros and concatenation are applied
            // before splitting.
            var authors = map.TryGetValue("author", out var a) ? ParseNames(a) : System.Array.Empty<BibTexName>();
            var editors = map.TryGetValue("editor", out var e) ? ParseNames(e) : System.Array.Empty<BibTexName>();
            return new BibTexEntry(type, key, map, authors, editors);
        }

        private static void ParseStringDefinition(string body, Dictionary<string, string> strings) {
            var kv = SplitTopLevel(body, '=');
            if (kv.Count < 2) return;
            var name = kv[0].Trim();
            if (name.Length == 0) return;
            var value = string.Join('=', kv.Skip(1));
            // The value is resolved before it is stored, so a redefinition that mentions its own
            // name gets the previous value.
            strings[name] = ParseFieldValue(value, strings);
        }

        /// <summary>Concatenates the top-level <c>#</c>-separated pieces of a field value; a
        /// piece is a braced/quoted literal, or a reference resolved via <paramref
        /// name="strings"/> (falling back to its own literal text when undefined).</summary>
        private static string ParseFieldValue(string valueText, IReadOnlyDictionary<string, string> strings) {
            var sb = new StringBuilder();
            foreach (var raw in SplitTopLevel(valueText, '#')) {
                var piece = raw.Trim();
                if (piece.Length == 0) continue;
                // Only one outer pair of delimiters is removed, and inner braces stay. With jan
                // defined as "January", the pieces "Intro " # jan # {2} give "Intro January2".
                if (piece.Length >= 2 && piece[0] == '{' && piece[^1] == '}') {
                    sb.Append(piece[1..^1]);
                } else if (piece.Length >= 2 && piece[0] == '"' && piece[^1] == '"') {
                    sb.Append(piece[1..^1]);
                } else if (strings.TryGetValue(piece, out var s)) {
                    sb.Append(s);
                } else {
                    // A bare piece such as a number like 2020, or an undefined macro name, is
                    // copied unchanged.
                    sb.Append(piece);
                }
            }
            return sb.ToString();
        }

        private static BibTexName ParseSingleName(string name) {
            // The number of top-level commas picks the form: none means "First von Last", one
            // means "von Last, First", and two or more mean "von Last, Jr, First".
            var commaParts = SplitTopLevel(name, ',');
            if (commaParts.Count == 1) {
                return SplitNoCommaForm(Tokenize(commaParts[0]));
            }
            var (von, last) = SplitVonLast(Tokenize(commaParts[0]));
            string jr, first;
            if (commaParts.Count == 2) {
                jr = string.Empty;
                first = StripBracesJoin(Tokenize(commaParts[1]));
            } else {
                jr = StripBracesJoin(Tokenize(commaParts[1]));
                // With more than three comma parts, every part after the jr part is joined with ",
                // " into first.
                first = string.Join(", ", commaParts.Skip(2).Select(p => StripBracesJoin(Tokenize(p))));
            }
            return new BibTexName(first, StripBracesJoin(von), StripBracesJoin(last), jr);
        }

        private static BibTexName SplitNoCommaForm(List<string> tokens) {
            if (tokens.Count == 0) return new BibTexName(string.Empty, string.Empty, string.Empty, string.Empty);
            int i = 0;
            while (i < tokens.Count - 1 && IsUpperToken(tokens[i])) i++;
            var first = tokens.Slice(0, i);
            var (von, last) = SplitVonLast(tokens.Slice(i, tokens.Count - i));
            return new BibTexName(StripBracesJoin(first), StripBracesJoin(von), StripBracesJoin(last), string.Empty);
        }

        private static (List<string> Von, List<string> Last) SplitVonLast(List<string> tokens) {
            if (tokens.Count == 0) return (new List<string>(), new List<string>());
            int i = 0;
            while (i < tokens.Count - 1 && IsLowerToken(tokens[i])) i++;
            return (tokens.Slice(0, i), tokens.Slice(i, tokens.Count - i));
        }

        /// <summary>
        /// A token with no letters, e.g. "123", is not lowercase and therefore counts as uppercase.
        /// </summary>
        private static bool IsUpperToken(string token) => !IsLowerToken(token);

        /// <summary>A token counts as lowercase when its first letter (after leading braces and
        /// other non-letters) is lowercase; a token that starts with a control sequence
        /// (<c>\</c>) counts as uppercase.</summary>
        private static bool IsLowerToken(string token) {
            int idx = 0;
            while (idx < token.Length && token[idx] == '{') idx++;
            if (idx < token.Length && token[idx] == '\\') return false;
            while (idx < token.Length && !char.IsLetter(token[idx])) idx++;
            // Braces and other non-letters are skipped before the test, so "{von}" counts as
            // lowercase and "{Von}" as uppercase.
            return idx < token.Length && char.IsLower(token[idx]);
        }

        /// <summary>
        /// Tokens that are empty after stripping, such as "{}", are dropped before joining with
        /// single spaces.
        /// </summary>
        private static string StripBracesJoin(List<string> tokens) => string.Join(' ', tokens.Select(StripOuterBraces).Where(s => s.Length > 0));
        private static string StripBracesJoin(string text) => StripOuterBraces(text.Trim());

        /// <summary>
        /// At most one pair is removed, and only when the token both starts with '{' and ends with
        /// '}'.
        /// </summary>
        private static string StripOuterBraces(string token) => token.Length >= 2 && token[0] == '{' && token[^1] == '}' ? token[1..^1] : token;

        /// <summary>Splits a name into elementary tokens: whitespace separates tokens, but a
        /// braced group containing spaces is one protected token.</summary>
        private static List<string> Tokenize(string s) {
            var tokens = new List<string>();
            int i = 0, n = s.Length;
            while (i < n) {
                while (i < n && char.IsWhiteSpace(s[i])) i++;
                if (i >= n) break;
                int start = i, depth = 0;
                // While depth is above zero, whitespace stays inside the token, so "{A B} C"
                // yields ["{A B}", "C"]. A '}' at depth 0 does not make depth negative.
                while (i < n && (depth > 0 || !char.IsWhiteSpace(s[i]))) {
                    if (s[i] == '{') depth++;
                    else if (s[i] == '}' && depth > 0) depth--;
                    i++;
                }
                tokens.Add(s[start..i]);
            }
            return tokens;
        }

        /// <summary>Splits a whole field on the word <c>and</c> at brace depth 0 (not inside
        /// <c>{}</c>).</summary>
        private static List<string> SplitOnAnd(string s) {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (c == '{') depth++;
                else if (c == '}' && depth > 0) depth--;
                else if (depth == 0 && IsAndWordAt(s, i)) {
                    parts.Add(s[start..i]);
                    // Adding 3 here, plus the loop's own increment, also steps over the whitespace
                    // that IsAndWordAt required after the word.
                    start = i + 3;
                    i += 3;
                }
            }
            parts.Add(s[start..]);
            return parts;
        }

        private static bool IsAndWordAt(string s, int i) {
            // This bounds check keeps the three-character lookahead inside the string.
            if (i + 3 > s.Length) return false;
            if (char.ToLowerInvariant(s[i]) != 'a' || char.ToLowerInvariant(s[i + 1]) != 'n' || char.ToLowerInvariant(s[i + 2]) != 'd') return false;
            bool before = i == 0 || char.IsWhiteSpace(s[i - 1]);
            bool after = i + 3 == s.Length || char.IsWhiteSpace(s[i + 3]);
            return before && after;
        }

        /// <summary>Returns the index of the closing brace/paren matching the one just before
        /// <paramref name="start"/> at depth 0, tracking nested <c>{}</c>.</summary>
        private static int FindMatchingClose(string source, int start, char close) {
            int depth = 0;
            for (int i = start; i < source.Length; i++) {
                char c = source[i];
                if (c == '{') depth++;
                else if (c == '}') {
                    // In a '{' entry only a '}' at depth 0 closes; nested braces just lower the
                    // depth.
                    if (close == '}' && depth == 0) return i;
                    if (depth > 0) depth--;
                } else if (c == close && close == ')' && depth == 0) return i;
            }
            return -1;
        }

        /// <summary>Splits <paramref name="s"/> on <paramref name="sep"/> at brace depth 0
        /// (ignoring any separators nested inside <c>{}</c>). <c>"</c> is treated as an opaque
        /// delimiter too: separators inside a quoted piece (e.g. <c>#" "#</c>, a quoted space)
        /// are not field separators.</summary>
        private static List<string> SplitTopLevel(string s, char sep) {
            var parts = new List<string>();
            int depth = 0, start = 0;
            bool inQuote = false;
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (c == '{') depth++;
                else if (c == '}') { if (depth > 0) depth--; }
                else if (c == '"' && depth == 0) inQuote = !inQuote;
                else if (c == sep && depth == 0 && !inQuote) {
                    parts.Add(s[start..i]);
                    start = i + 1;
                }
            }
            // At least one piece is always returned: the whole string when sep does not occur, and
            // one empty piece for empty input.
            parts.Add(s[start..]);
            return parts;
        }

        /// <summary>
        /// The index is advanced through ref, so the caller continues at the first non-whitespace
        /// character or at the end of the string.
        /// </summary>
        private static void SkipWhitespace(string s, ref int i) {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }
    }
}
