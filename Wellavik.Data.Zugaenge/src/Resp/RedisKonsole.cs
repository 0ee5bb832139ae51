namespace Wellavik.Data.Zugaenge.Resp;

/// <summary>
/// Führt in einer Zugangs-Konsole geschriebene Redis-Befehle aus und liefert, was sie antworten.
/// </summary>
/// <remarks>
/// Je Befehlszeile eine Zeile des Ergebnisses: der Befehl und, was der Dienst geantwortet hat. Eine
/// zurückgewiesene Antwort steht mit "(Fehler)" davor, eine Zugangsmeldung. Datenströme wie
/// SUBSCRIBE werden nicht ausgeführt — sie antworten damit, dass sie es nicht tun; wer sie
/// verfolgen will, braucht eine eigene Verbindung.
/// </remarks>
public static class RedisKonsole
{
    /// <summary>Befehle, die einen Datenstrom eröffnen statt eine Antwort zu liefern.</summary>
    internal static readonly HashSet<string> Datenstroeme = new(StringComparer.OrdinalIgnoreCase)
    {
        "SUBSCRIBE",
        "PSUBSCRIBE",
        "SSUBSCRIBE",
        "MONITOR",
    };

    /// <summary>
    /// Führt die Zeilen des Textes als Redis-Befehle aus und liefert Befehl und Antwort je Zeile.
    /// </summary>
    /// <param name="ziel">Der Redis-Zugang.</param>
    /// <param name="text">
    /// Je nicht leerer und nicht mit # beginnender Zeile ein Befehl; angeführte Bestandteile gelten
    /// am Stück. Leerraum und ein CR aus CRLF werden an beiden Enden der Zeile abgenommen.
    /// </param>
    /// <param name="abbruch">Bricht das Warten ab.</param>
    public static async Task<Zugangsergebnis> AusfuehrenAsync(
        Zugangsziel ziel,
        string text,
        CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        ArgumentNullException.ThrowIfNull(text);

        // The clock starts before connecting, so the reported time includes connecting and any
        // AUTH, not just the commands.
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        var zeilen = new List<IReadOnlyList<string>>();
        var meldungen = new List<Zugangsmeldung>();

        // One connection serves every line in order. It is disposed when the method leaves, also
        // through an exception. A failed connection or login throws before any line runs, so there
        // is no partial result.
        await using var verbindung = await RespClient.VerbindenAsync(ziel, abbruch)
            .ConfigureAwait(false);

        foreach (var befehlszeile in Befehlszeilen(text))
        {
            List<string> teile;

            try
            {
                // A malformed line becomes a message and an error row. Nothing is sent for it, and
                // the next line still runs.
                teile = Zerlegen(befehlszeile);
            }
            catch (FormatException fehlform)
            {
                meldungen.Add(new Zugangsmeldung(null, fehlform.Message, IstFehler: true));
                zeilen.Add(new[] { befehlszeile, "(Fehler) " + fehlform.Message });
                continue;
            }

            // This is checked before sending because the console reads exactly one reply per
            // command. teile[0] always exists because Zerlegen never returns an empty list. The
            // match ignores case, so "subscribe" is caught too.
            if (Datenstroeme.Contains(teile[0]))
            {
                var hinweis = teile[0].ToUpperInvariant()
                    + " liefert einen Datenstrom statt einer Antwort; die Konsole schickt ihn nicht.";
                meldungen.Add(new Zugangsmeldung(null, hinweis, IstFehler: true));
                zeilen.Add(new[] { befehlszeile, "(Fehler) " + hinweis });
                continue;
            }

            // A broken connection here throws out of the whole loop, so rows already gathered are
            // not returned.
            var antwort = await verbindung.BefehlAsync(teile, abbruch).ConfigureAwait(false);

            // A Redis rejection is not fatal. It is recorded both as a message and as a row, and
            // the loop goes on.
            if (antwort is RespFehler zurueck)
            {
                meldungen.Add(new Zugangsmeldung(null, zurueck.Meldung, IstFehler: true));
                zeilen.Add(new[] { befehlszeile, "(Fehler) " + zurueck.Meldung });
            }
            else
            {
                zeilen.Add(new[] { befehlszeile, RespWert.Format(antwort) });
            }
        }

        uhr.Stop();
        return new Zugangsergebnis(
            new[] { new Ergebnismenge(new[] { "Befehl", "Antwort" }, zeilen) },
            meldungen,
            uhr.Elapsed);
    }

    /// <summary>
    /// Liefert die Zeilen des Textes ohne Leerraum an den Enden, sofern sie nicht leer sind und
    /// nicht mit # beginnen.
    /// </summary>
    internal static IEnumerable<string> Befehlszeilen(string text) =>
        text.Split('\n')
            .Select(zeile => zeile.TrimEnd('\r').Trim())
            .Where(zeile => zeile.Length > 0 && zeile[0] != '#');

    /// <summary>
    /// Zerlegt eine Befehlszeile in ihre Worte, wie redis-cli sie trennt.
    /// </summary>
    /// <remarks>
    /// Leerraum trennt, ein angeführtes Wort gilt am Stück; in doppelten Anführungszeichen gelten
    /// \xNN, \n, \r, \t, \b, \a und die Schrägstrich-Auslassung, in einfachen nur \'.
    /// </remarks>
    internal static List<string> Zerlegen(string zeile)
    {
        var teile = new List<string>();
        var i = 0;

        while (true)
        {
            while (i < zeile.Length && char.IsWhiteSpace(zeile[i]))
            {
                i++;
            }

            if (i == zeile.Length)
            {
                break;
            }

            // The word is built as bytes so \xNN escapes and plain text can mix. It is decoded at
            // the end, e.g. "a\x41" gives "aA".
            var wort = new List<byte>();
            var doppelt = false;
            var einfach = false;
            var beendet = false;

            while (!beendet)
            {
                if (i == zeile.Length)
                {
                    if (!doppelt && !einfach)
                    {
                        break;
                    }

                    throw new FormatException(
                        "Ungeschlossenes Anführungszeichen in: " + zeile);
                }

                var zeichen = zeile[i];

                if (doppelt)
                {
                    // \x needs exactly two hex digits. Otherwise the generic escape below applies,
                    // so "\x4" yields "x4".
                    if (zeichen == '\\' && i + 3 < zeile.Length
                        && zeile[i + 1] == 'x'
                        && Uri.IsHexDigit(zeile[i + 2]) && Uri.IsHexDigit(zeile[i + 3]))
                    {
                        wort.Add(byte.Parse(
                            zeile.AsSpan(i + 2, 2),
                            System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.InvariantCulture));
                        i += 4;
                        continue;
                    }

                    // Any other escaped character stands for itself, so \" and \\ give " and \.
                    if (zeichen == '\\' && i + 1 < zeile.Length)
                    {
                        var stelle = zeile[i + 1];
                        var ersatz = stelle switch
                        {
                            'n' => '\n',
                            'r' => '\r',
                            't' => '\t',
                            'b' => '\b',
                            'a' => '\a',
                            _ => stelle,
                        };
                        AppendUtf8(wort, ersatz.ToString());
                        i += 2;
                        continue;
                    }

                    // Ending the word here rather than at the loop test lets "" produce an empty
                    // word, which is sent as a zero-length argument.
                    if (zeichen == '"')
                    {
                        Schluss(zeile, i);
                        beendet = true;
                        i++;
                        continue;
                    }
                }
                else if (einfach)
                {
                    // In single quotes only \' is an escape. Every other backslash is kept as is.
                    if (zeichen == '\\' && i + 1 < zeile.Length && zeile[i + 1] == '\'')
                    {
                        wort.Add((byte)'\'');
                        i += 2;
                        continue;
                    }

                    if (zeichen == '\'')
                    {
                        Schluss(zeile, i);
                        beendet = true;
                        i++;
                        continue;
                    }
                }
                else
                {
                    if (char.IsWhiteSpace(zeichen))
                    {
                        break;
                    }

                    // A quote opens a quoted word only at its start. Inside a word, as in ab"c, it
                    // is an ordinary character.
                    if (zeichen == '"' && wort.Count == 0)
                    {
                        doppelt = true;
                        i++;
                        continue;
                    }

                    if (zeichen == '\'' && wort.Count == 0)
                    {
                        einfach = true;
                        i++;
                        continue;
                    }
                }

                // A surrogate pair is encoded together so UTF-8 gets the whole code point instead
                // of two lone halves.
                var laenge = char.IsHighSurrogate(zeichen) && i + 1 < zeile.Length ? 2 : 1;
                AppendUtf8(wort, zeile.Substring(i, laenge));
                i += laenge;
            }

            teile.Add(System.Text.Encoding.UTF8.GetString(wort.ToArray()));
        }

        // Reached only by a line of whitespace. The guarantee of at least one word is what lets
        // callers read teile[0].
        if (teile.Count == 0)
        {
            throw new FormatException("Leere Befehlszeile.");
        }

        return teile;
    }

    private static void Schluss(string zeile, int i)
    {
        // A closing quote must be followed by whitespace or the end of the line, so "a"b is
        // refused.
        if (i + 1 < zeile.Length && !char.IsWhiteSpace(zeile[i + 1]))
        {
            throw new FormatException(
                "Nach dem schliessenden Anführungszeichen muss Leerraum folgen: " + zeile);
        }
    }

    private static void AppendUtf8(List<byte> ziel, string text) =>
        ziel.AddRange(System.Text.Encoding.UTF8.GetBytes(text));
}
