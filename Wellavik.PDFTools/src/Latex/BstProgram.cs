/*
 * Parses the text of a BibTeX style into a BstProgram. Read fetches one command word at a time and
 * reads that command's brace groups through Group. For FUNCTION it parses the body with Ops, which
 * recurses once per nested {...} block. Every helper shares an index passed by ref and leaves it
 * just past what it consumed. Any syntax error stops parsing with an InvalidDataException that
 * names the problem.
 */
using System.Globalization;
using System.Text;

namespace Wellavik.PDFTools.Latex;

/// <summary>Ein Kommando einer .bst-Datei (EXECUTE, ITERATE, REVERSE mit Funktionsnamen; READ, SORT ohne).</summary>
public sealed record BstCommand(BstCommandKind Kind, string FunctionName);

/// <summary>
/// Ein gelesener BibTeX-Stil: Felder und Variablen aus ENTRY, INTEGERS und STRINGS, die
/// Funktionen und Makros (Namen ohne Beachtung der Gross-/Kleinschreibung) und die Kommandos in
/// Dateireihenfolge.
/// </summary>
public sealed class BstProgram
{
    /// <summary>Enthaelt immer <c>crossref</c>, das BibTeX jedem Stil als Feld vorgibt.</summary>
    public List<string> EntryFields { get; } = ["crossref"];
    public List<string> EntryIntegers { get; } = [];
    /// <summary>Enthaelt immer <c>sort.key$</c>, das BibTeX jedem Eintrag mitgibt.</summary>
    public List<string> EntryStrings { get; } = ["sort.key$"];
    public List<string> GlobalIntegers { get; } = [];
    public List<string> GlobalStrings { get; } = [];
    public Dictionary<string, BstFunctionBody> Functions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Macros { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<BstCommand> Commands { get; } = [];
}

/// <summary>Liest den Quelltext einer .bst-Datei; ein Syntaxfehler wirft <see cref="InvalidDataException"/>.</summary>
public static class BstReader
{
    public static BstProgram Read(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var program = new BstProgram();
        // Cursor into source, advanced only through the helpers' ref parameters.
        int i = 0;
        while (true)
        {
            string command = Word(source, ref i);
            // An empty word means the next non-space character is not an ASCII letter. That is
            // either the end of input, which finishes the program, or a stray character such as
            // '{', which throws.
            if (command.Length == 0)
            {
                if (SkipSpace(source, ref i) && i < source.Length)
                    throw new InvalidDataException($"unerwartetes Zeichen '{source[i]}' an Stelle {i}.");
                return program;
            }
            // Commands are matched ignoring case, so "execute" works like "EXECUTE".
            switch (command.ToUpperInvariant())
            {
                case "ENTRY":
                    // ENTRY takes exactly three groups in this order: fields, entry integers,
                    // entry strings. They are appended after the predefined crossref and
                    // sort.key$.
                    program.EntryFields.AddRange(Names(Group(source, ref i)));
                    program.EntryIntegers.AddRange(Names(Group(source, ref i)));
                    program.EntryStrings.AddRange(Names(Group(source, ref i)));
                    break;
                case "INTEGERS":
                    program.GlobalIntegers.AddRange(Names(Group(source, ref i)));
                    break;
                case "STRINGS":
                    program.GlobalStrings.AddRange(Names(Group(source, ref i)));
                    break;
                case "MACRO":
                {
                    // Only the first whitespace-separated name counts. An empty group throws.
                    string name = Names(Group(source, ref i)).FirstOrDefault()
                        ?? throw new InvalidDataException("MACRO ohne Namen.");
                    // Group copies quoted strings with their quotes, so {"January"} gives
                    // "January" and the quotes are stripped below. Length below 2 rejects a lone
                    // '"'.
                    string text = Group(source, ref i).Trim();
                    if (text.Length < 2 || text[0] != '"' || text[^1] != '"')
                        throw new InvalidDataException($"MACRO {name}: der Text steht nicht in Anfuehrungszeichen.");
                    // A later MACRO with the same name, in any case, replaces the earlier text.
                    program.Macros[name] = text[1..^1];
                    break;
                }
                case "FUNCTION":
                {
                    string name = Names(Group(source, ref i)).FirstOrDefault()
                        ?? throw new InvalidDataException("FUNCTION ohne Namen.");
                    string body = Group(source, ref i);
                    // Separate cursor into the function body, which Ops walks independently of
                    // source.
                    int at = 0;
                    program.Functions[name] = new BstFunctionBody(Ops(body, ref at, nested: false), name);
                    break;
                }
                case "READ":
                    program.Commands.Add(new BstCommand(BstCommandKind.Read, string.Empty));
                    break;
                case "SORT":
                    program.Commands.Add(new BstCommand(BstCommandKind.Sort, string.Empty));
                    break;
                case "EXECUTE":
                case "ITERATE":
                case "REVERSE":
                {
                    // REVERSE is the only case left for the fallback arm.
                    var kind = command.ToUpperInvariant() switch
                    {
                        "EXECUTE" => BstCommandKind.Execute,
                        "ITERATE" => BstCommandKind.Iterate,
                        _ => BstCommandKind.Reverse,
                    };
                    string name = Names(Group(source, ref i)).FirstOrDefault()
                        ?? throw new InvalidDataException($"{command} ohne Funktionsnamen.");
                    program.Commands.Add(new BstCommand(kind, name));
                    break;
                }
                default:
                    throw new InvalidDataException($"unbekanntes Kommando '{command}'.");
            }
        }
    }

    /// <summary>Die Schritte eines Rumpfs bis zu seinem Ende oder (geschachtelt) bis zur schliessenden Klammer.</summary>
    private static List<BstOp> Ops(string body, ref int i, bool nested)
    {
        var ops = new List<BstOp>();
        // SkipSpace always returns true, so the loop runs while non-space, non-comment text
        // remains.
        while (SkipSpace(body, ref i) && i < body.Length)
        {
            char c = body[i];
            if (c == '}')
            {
                // At the top level the outer braces were already removed by Group, so a '}' here
                // has no opening partner.
                if (!nested) throw new InvalidDataException("eine '}' zu viel in einem Funktionsrumpf.");
                i++;
                return ops;
            }
            if (c == '{')
            {
                i++;
                // The recursive call consumes up to and including the matching '}'. The block gets
                // an empty name.
                ops.Add(new BstOp(BstOpKind.PushBlock, Block: new BstFunctionBody(Ops(body, ref i, nested: true), string.Empty)));
            }
            else if (c == '"')
            {
                // There is no escape for '"'. A string ends at the next quote, so "ab" pushes ab.
                int end = body.IndexOf('"', i + 1);
                if (end < 0) throw new InvalidDataException("eine Zeichenkette ist nicht geschlossen.");
                ops.Add(new BstOp(BstOpKind.PushString, body[(i + 1)..end]));
                i = end + 1;
            }
            else if (c == '#')
            {
                i++;
                // "#-1" pushes -1 and "#+2" pushes 2. "#x" or a bare "#" throws.
                string number = Token(body, ref i);
                if (!int.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value))
                    throw new InvalidDataException($"'#{number}' ist keine Zahl.");
                ops.Add(new BstOp(BstOpKind.PushInteger, Integer: value));
            }
            else if (c == '\'')
            {
                i++;
                // A quoted name such as 'skip$ pushes the name itself instead of invoking it.
                ops.Add(new BstOp(BstOpKind.PushQuoted, Token(body, ref i)));
            }
            else
            {
                // Any other token, for example add.period$ or a variable name, becomes an
                // invocation that is resolved later.
                ops.Add(new BstOp(BstOpKind.Invoke, Token(body, ref i)));
            }
        }
        // Reaching the end of the body inside a nested block means its '}' is missing.
        if (nested) throw new InvalidDataException("ein Block ist nicht geschlossen.");
        return ops;
    }

    /// <summary>Ein Name bis zum naechsten Leerraum, Klammer, Anfuehrungszeichen oder Kommentar.</summary>
    private static string Token(string s, ref int i)
    {
        int start = i;
        while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] is not ('{' or '}' or '"' or '%')) i++;
        // For example, a '#' or '\'' followed directly by whitespace or a brace leaves no name.
        if (i == start) throw new InvalidDataException($"an Stelle {start} fehlt ein Name.");
        return s[start..i];
    }

    private static string Word(string s, ref int i)
    {
        SkipSpace(s, ref i);
        int start = i;
        while (i < s.Length && char.IsAsciiLetter(s[i])) i++;
        return s[start..i];
    }

    /// <summary>Der Inhalt der naechsten Klammergruppe (ohne die aeusseren Klammern).</summary>
    private static string Group(string s, ref int i)
    {
        SkipSpace(s, ref i);
        // After whitespace and comments the group must open with '{'.
        if (i >= s.Length || s[i] != '{') throw new InvalidDataException($"an Stelle {i} fehlt eine '{{'.");
        var content = new StringBuilder();
        int depth = 0;
        for (; i < s.Length; i++)
        {
            char c = s[i];
            // The comment up to the line end becomes a newline, so tokens on either side stay
            // separated. The loop's increment then steps over the '\n' itself.
            if (c == '%')
            {
                while (i < s.Length && s[i] != '\n') i++;
                content.Append('\n');
                continue;
            }
            if (c == '"')
            {
                // Strings may hold braces and percent signs of their own.
                int end = s.IndexOf('"', i + 1);
                if (end < 0) throw new InvalidDataException("eine Zeichenkette ist nicht geschlossen.");
                // The whole quoted string, quotes included, is copied without counting its braces.
                // i stops on the closing quote and the loop steps past it.
                content.Append(s, i, end - i + 1);
                i = end;
                continue;
            }
            // Only the outermost '{' is dropped; inner braces are kept, so "{ a {b} }" yields " a
            // {b} ".
            if (c == '{' && depth++ == 0) continue;
            // The '}' that brings depth back to 0 ends the group, and i moves past it.
            if (c == '}' && --depth == 0)
            {
                i++;
                return content.ToString();
            }
            content.Append(c);
        }
        // The input ended while a brace was still open.
        throw new InvalidDataException("eine Gruppe ist nicht geschlossen.");
    }

    private static IEnumerable<string> Names(string group)
        => group.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Ueberspringt Leerraum und Kommentare; gibt immer true zurueck.</summary>
    private static bool SkipSpace(string s, ref int i)
    {
        while (i < s.Length)
        {
            if (char.IsWhiteSpace(s[i])) i++;
            else if (s[i] == '%') { while (i < s.Length && s[i] != '\n') i++; }
            else break;
        }
        // The constant true lets callers chain the call inside && conditions.
        return true;
    }
}
