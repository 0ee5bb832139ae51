using System;
using System.Collections.Generic;
using System.IO;

namespace Wellavik.PDFTools.PostScript;

/// <summary>
/// Scanner (Tokenizer) fuer PostScript Type-1-Schriften.
/// Er verwandelt den Klartext einer PFA/PFB-Schrift in eine Folge von Tokens (Namen, Zahlen,
/// Zeichenketten, Delimiter).
///
/// Der Scanner behandelt Kommentare, Zeichenketten in Klammern, hexadezimale Zeichenketten, Namen,
/// die Delimiter <c>[ ] { } &lt;&lt; &gt;&gt;</c>, Zahlen und Ausfuehrungsnamen.
/// </summary>
internal static class PostScriptScanner
{
    /// <summary>
    /// Tokenisiert einen Abschnitt (in der Regel den entschluesselten und gelesenen Klartext einer PFB/PFA-Schrift).
    /// </summary>
    public static IReadOnlyList<PostScriptToken> Scan(string text)
    {
        // Throws InvalidDataException for a lone '>' or ')', an unterminated string or a bad hex
        // digit. All other non-blank, non-comment text ends up in some token.
        ArgumentNullException.ThrowIfNull(text);

        var tokens = new List<PostScriptToken>();
        int i = 0;
        while (Next(text, ref i) is { } token)
        {
            tokens.Add(token);
        }

        return tokens;
    }

    /// <summary>
    /// Liest ab <paramref name="i"/> ein einzelnes Token und setzt <paramref name="i"/> dahinter;
    /// <c>null</c> am Ende des Textes. Wie der PostScript-Scanner verbraucht es das eine Leerzeichen
    /// (oder CR LF), das einen Namen oder eine Zahl beendet, damit ein folgendes <c>readstring</c>
    /// genau am ersten Datenbyte beginnt.
    /// </summary>
    internal static PostScriptToken? Next(string text, ref int i)
    {
        int n = text.Length;
        List<PostScriptToken> tokens = new(1);
        while (i < n)
        {
            char c = text[i];

            if (IsWhitespace(c)) { i++; continue; }

            // Ein Prozentzeichen leitet bis zum Zeilenende einen Kommentar ein.
            if (c == '%')
            {
                // The comment stops before the line break. That break is skipped as whitespace on
                // the next pass, and a comment at the end of the text just ends the loop.
                i++;
                while (i < n && text[i] != '\n' && text[i] != '\r') i++;
                continue;
            }

            // Captured before the helpers advance i. After the switch, i is the exclusive end of
            // the token.
            int tokenStart = i;
            int tokensBefore = tokens.Count;
            switch (c)
            {
                case '[':
                    tokens.Add(new PostScriptToken(PostScriptTokenKind.ArrayOpen, "["));
                    i++; break;
                case ']':
                    tokens.Add(new PostScriptToken(PostScriptTokenKind.ArrayClose, "]"));
                    i++; break;
                case '{':
                    tokens.Add(new PostScriptToken(PostScriptTokenKind.ProcedureOpen, "{"));
                    i++; break;
                case '}':
                    tokens.Add(new PostScriptToken(PostScriptTokenKind.ProcedureClose, "}"));
                    i++; break;
                case '(':
                    tokens.Add(ScanString(text, ref i));
                    break;
                case '<':
                    tokens.Add(ScanAngleString(text, ref i));
                    break;
                case '/':
                    tokens.Add(ScanName(text, ref i));
                    break;
                // A single '>' is always an error here, because a hex string's closing '>' is
                // consumed inside ScanAngleString.
                case '>':
                    // "<<" / ">>" werden als Ausfuehrungsnamen geliefert.
                    if (i + 1 < n && text[i + 1] == '>')
                    {
                        tokens.Add(new PostScriptToken(PostScriptTokenKind.ExecutableName, ">>"));
                        i += 2;
                    }
                    else
                    {
                        throw new InvalidDataException(
                            $"PostScript: unerwartetes '>' an Position {i}.");
                    }
                    break;
                // Balanced ')' characters are consumed by ScanString, so one arriving here has no
                // opening '('.
                case ')':
                    throw new InvalidDataException(
                        $"PostScript: unerwartetes ')' an Position {i}.");
                default:
                    // Every delimiter and whitespace character is handled above, so c is a regular
                    // character here.
                    tokens.Add(ScanBareToken(text, ref i));
                    break;
            }

            if (tokens.Count > tokensBefore)
            {
                // The helpers do not know where the token started, so both positions are stamped
                // here on a with-copy. For example, "/Foo bar" gives 0..4 and 5..8.
                tokens[^1] = tokens[^1] with { SourceStart = tokenStart, SourceEnd = i };
            }
            if (tokens.Count > 0)
            {
                if (tokens[0].Kind is PostScriptTokenKind.Integer or PostScriptTokenKind.Real
                        or PostScriptTokenKind.LiteralName or PostScriptTokenKind.ExecutableName
                    && i < n && IsWhitespace(text[i]))
                {
                    i += text[i] == '\r' && i + 1 < n && text[i + 1] == '\n' ? 2 : 1;
                }
                return tokens[0];
            }
        }
        return null;
    }

    // ------------------------------------------------------------------
    //  Einzelne Token-Arten
    // ------------------------------------------------------------------

    // Ein fuehrender Schraegstrich liefert einen woertlichen Namen,
    // zwei Schraegstriche liefern einen Ausfuehrungsnamen.
    private static PostScriptToken ScanName(string text, ref int i)
    {
        i++; // '/'
        // literal is true only for the doubled slash. So "/Foo" gives LiteralName "Foo" and
        // "//Foo" gives ExecutableName "Foo".
        bool literal = false;
        if (i < text.Length && text[i] == '/')
        {
            literal = true;
            i++;
        }
        // The name may be empty: "/" followed by a space gives LiteralName "".
        int start = i;
        while (i < text.Length && IsRegular(text[i])) i++;
        string name = text[start..i];
        return new PostScriptToken(literal ? PostScriptTokenKind.ExecutableName : PostScriptTokenKind.LiteralName, name);
    }

    // Ganzzahl, Realzahl, Radixzahl (zum Beispiel 16#FFFE) oder — falls nichts davon passt —
    // "executable name" (ein Bezeichner wie z.B. "cleartomark" oder Operator-Namen).
    private static PostScriptToken ScanBareToken(string text, ref int i)
    {
        int start = i;
        while (i < text.Length && IsRegular(text[i])) i++;
        string word = text[start..i];
        if (word.Length == 0)
        {
            // Steht an der Position kein regulaeres Zeichen, wird genau ein Zeichen verbraucht.
            i++;
            return new PostScriptToken(PostScriptTokenKind.StringLiteral, text[start..(start + 1)]);
        }

        // Anything that is not a number, such as "1.2.3" or "16#G", falls back to an
        // ExecutableName.
        if (TryParseNumber(word, out PostScriptToken numberToken))
        {
            return numberToken;
        }
        return new PostScriptToken(PostScriptTokenKind.ExecutableName, word);
    }

    // Radixzahlen haben die Form <Basis>#<Ziffern>.
    internal static bool TryParseNumber(string word, out PostScriptToken token)
    {
        // Preset so that every false return leaves an ExecutableName that carries the word.
        token = new PostScriptToken(PostScriptTokenKind.ExecutableName, word);

        int hash = word.IndexOf('#');
        // Requires a non-empty base and non-empty digits. "#10" and "16#" skip this path and end
        // up as names, since '#' fails the later tests.
        if (hash > 0 && hash < word.Length - 1)
        {
            // Radix-Zahl: "<base>#<digits>"
            if (!int.TryParse(word.AsSpan(0, hash), System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out int radix) ||
                radix is < 2 or > 36)
            {
                return false;
            }
            ReadOnlySpan<char> digits = word.AsSpan(hash + 1);
            // Digits accumulate most significant first: 16#FFFE gives 65534 and 8#777 gives 511.
            // NumberStyles.None on the base rejects a sign, so "-16#F" is a name.
            long value = 0;
            foreach (char d in digits)
            {
                // Each digit must be below the radix, so "2#102" fails at the '2'.
                int dv = DigitValue(d);
                if (dv < 0 || dv >= radix) return false; // nicht bestandene Ziffernpruefung
                value = value * radix + dv;
            }
            token = new PostScriptToken(PostScriptTokenKind.Integer, word, IntegerValue: value);
            return true;
        }

        // Accepts "+5" and "-5" but no decimal point, so "5." goes on to the real test.
        if (long.TryParse(word, System.Globalization.NumberStyles.AllowLeadingSign,
                          System.Globalization.CultureInfo.InvariantCulture, out long integer))
        {
            token = new PostScriptToken(PostScriptTokenKind.Integer, word, IntegerValue: integer);
            return true;
        }

        // Realzahl: muss mindestens eine Ziffer und einen Dezimalpunkt oder Exponenten enthalten
        if (LooksLikeReal(word) &&
            double.TryParse(word, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                out double real))
        {
            token = new PostScriptToken(PostScriptTokenKind.Real, word, RealValue: real);
            return true;
        }

        // Reached for words such as "1.2.3" that pass LooksLikeReal but fail double.TryParse, and
        // for words with other characters.
        return false;
    }

    // Grobe Pruefung der Realzahl-Syntax: erlaubt sind nur Ziffern, '.', 'e'/'E' und Vorzeichen.
    // Es muss mindestens eine Ziffer und ein Punkt oder Exponent vorkommen.
    private static bool LooksLikeReal(string word)
    {
        // ".5" and "-1e-3" pass this screen. "e5" also passes, but double.TryParse then rejects
        // it.
        bool hasDigit = false;
        bool words = false;
        for (int x = 0; x < word.Length; x++)
        {
            char c = word[x];
            if (c is >= '0' and <= '9')
            {
                hasDigit = true;
            }
            else if (c is '.' or 'e' or 'E')
            {
                // words is set by '.', 'e' or 'E'.
                words = true;
            }
            else if (c is '+' or '-')
            {
                // Vorzeichen nur am Anfang oder direkt nach dem Exponentenzeichen.
                if (x > 0 && word[x - 1] is not ('e' or 'E')) return false;
            }
            else
            {
                return false;
            }
        }
        return hasDigit && words;
    }

    // Zeichenketten in runden Klammern, beliebig geschachtelt, mit Escape-Sequenzen.
    private static PostScriptToken ScanString(string text, ref int i)
    {
        i++; // '('
        var bytes = new List<byte>();
        // Counts unescaped '(' characters, so balanced inner parentheses stay in the bytes:
        // "(a(b)c)" gives a(b)c.
        int depth = 1;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '\\')
            {
                i++;
                // A backslash at the very end leaves the loop and ends in the unterminated-string
                // exception.
                if (i >= text.Length) break;
                char e = text[i];
                switch (e)
                {
                    case 'n': bytes.Add(10); i++; continue;        // LF
                    case 'r': bytes.Add(13); i++; continue;        // CR
                    case 't': bytes.Add(9); i++; continue;         // HT
                    case 'b': bytes.Add(8); i++; continue;         // BS
                    case 'f': bytes.Add(12); i++; continue;        // FF
                    case '\\': bytes.Add((byte)'\\'); i++; continue;
                    case '(': bytes.Add((byte)'('); i++; continue;
                    case ')': bytes.Add((byte)')'); i++; continue;
                    // Backslash followed by CR, CR LF or LF is a line continuation and adds no
                    // byte.
                    case '\r':
                        i++;
                        if (i < text.Length && text[i] == '\n') i++; // Zeilenfortsetzung wird ignoriert
                        continue;
                    case '\n': i++; continue;
                    default:
                        if (e is >= '0' and <= '7')
                        {
                            // Bis zu drei oktale Ziffern
                            int value = 0;
                            // Up to three octal digits: "\101" gives 65. In "\1234" the '4' is an
                            // ordinary character.
                            int digits = 0;
                            while (digits < 3 && i < text.Length && text[i] is >= '0' and <= '7')
                            {
                                value = value * 8 + (text[i] - '0');
                                i++;
                                digits++;
                            }
                            // Only the low 8 bits are kept, so "\777" (511) is stored as 255.
                            bytes.Add((byte)(value & 0xFF));
                            continue;
                        }
                        // For any other escape the backslash is dropped and the character kept:
                        // "\q" gives q.
                        bytes.Add((byte)e); i++; continue;
                }
            }
            if (c == '(')
            {
                depth++;
                bytes.Add((byte)'(');
                i++;
                continue;
            }
            if (c == ')')
            {
                depth--;
                if (depth == 0)
                {
                    i++;
                    // Text is empty; the content is only in Bytes.
                    return new PostScriptToken(PostScriptTokenKind.StringLiteral, "", Bytes: bytes.ToArray());
                }
                bytes.Add((byte)')');
                i++;
                continue;
            }
            // (byte)c keeps only the low 8 bits of each char.
            bytes.Add((byte)c);
            i++;
        }
        throw new InvalidDataException("PostScript: nicht abgeschlossene Zeichenkette '(...'.");
    }

    // "<"-Folgen: "<<" als Ausfuehrungsname, "<~" als ASCII85-Zeichenkette, sonst hexadezimale Zeichenkette bis ">".
    private static PostScriptToken ScanAngleString(string text, ref int i)
    {
        // "<<" is checked first so that a dictionary opener is not read as a hex string.
        if (i + 1 < text.Length && text[i + 1] == '<')
        {
            i += 2;
            return new PostScriptToken(PostScriptTokenKind.ExecutableName, "<<");
        }
        if (i + 1 < text.Length && text[i + 1] == '~')
        {
            // ASCII85-Zeichenkette bis "~>", dekodiert wie der ASCII85Decode-Filter.
            int ende = text.IndexOf("~>", i + 2, StringComparison.Ordinal);
            if (ende < 0)
            {
                throw new InvalidDataException("PostScript: nicht abgeschlossene ASCII85-Zeichenkette '<~...'.");
            }
            byte[] roh = System.Text.Encoding.Latin1.GetBytes(text[(i + 2)..ende]);
            i = ende + 2;
            return new PostScriptToken(PostScriptTokenKind.HexString, "",
                Bytes: AlnoTo.Kompression.Ascii85Decoder.Decode(roh, long.MaxValue));
        }

        i++; // '<'
        var hexDigits = new List<int>();
        // Whitespace inside is ignored, so "<48 45>" gives bytes 0x48 0x45.
        while (i < text.Length && text[i] != '>')
        {
            char c = text[i];
            if (IsWhitespace(c)) { i++; continue; }
            int v = HexValue(c);
            if (v < 0)
            {
                throw new InvalidDataException($"PostScript: ungueltiges Hex-Zeichen '{c}'.");
            }
            hexDigits.Add(v);
            i++;
        }
        if (i >= text.Length)
        {
            throw new InvalidDataException("PostScript: nicht abgeschlossene Hex-Zeichenkette '<...'.");
        }
        i++; // '>'

        // An odd count is padded: "<ABC>" gives AB C0, and "<>" gives an empty array.
        if (hexDigits.Count % 2 != 0)
        {
            // Bei ungerader Anzahl Hex-Ziffern wird eine abschliessende 0 angehaengt
            hexDigits.Add(0);
        }
        var bytes = new byte[hexDigits.Count / 2];
        for (int x = 0; x < bytes.Length; x++)
        {
            bytes[x] = (byte)((hexDigits[2 * x] << 4) | hexDigits[(2 * x) + 1]);
        }
        return new PostScriptToken(PostScriptTokenKind.HexString, "", Bytes: bytes);
    }

    // ------------------------------------------------------------------
    //  Klassifizierung von Zeichen
    // ------------------------------------------------------------------

    // Whitespace: NUL, HT, LF, FF, CR, Leerzeichen
    private static bool IsWhitespace(char c) =>
        c is '\0' or '\t' or '\n' or '\f' or '\r' or ' ';

    private static bool IsDelimiter(char c) =>
        c is '(' or ')' or '<' or '>' or '[' or ']' or '{' or '}' or '/' or '%';

    /// <summary>
    /// '#', '.', '+' and '-' are regular, so radix and real words stay in one piece.
    /// </summary>
    private static bool IsRegular(char c) => !IsWhitespace(c) && !IsDelimiter(c);

    // Ziffernwert fuer Radixzahlen (0-9, a-z, A-Z), sonst -1.
    private static int DigitValue(char c) =>
        c is >= '0' and <= '9' ? c - '0' :
        c is >= 'a' and <= 'z' ? c - 'a' + 10 :
        c is >= 'A' and <= 'Z' ? c - 'A' + 10 :
        -1;

    private static int HexValue(char c) =>
        c is >= '0' and <= '9' ? c - '0' :
        c is >= 'a' and <= 'f' ? c - 'a' + 10 :
        c is >= 'A' and <= 'F' ? c - 'A' + 10 :
        -1;
}
