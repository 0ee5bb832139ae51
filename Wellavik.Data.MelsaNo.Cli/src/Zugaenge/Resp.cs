/*
 * Encodes commands as RESP arrays of bulk strings and reads replies byte by byte from a stream
 * into RespWert trees. LiesAsync dispatches on the first byte of a reply. Lines are read up to a
 * carriage return, bulk strings by their announced byte length, and aggregates by reading their
 * announced number of values through LiesAsync again. RESP3 kinds are folded into the six RespArt
 * values: booleans become Einfach text, and sets, pushes and maps become Liste. Zerlege does not
 * touch the stream and splits a typed command line into the arguments that Kodiere sends.
 */
using System.Text;
using Wellavik.Data.Zugaenge;

namespace Wellavik.Data.MelsaNo.Cli.Zugaenge;

/// <summary>Ein Wert im RESP-Protokoll – wie Redis spricht.</summary>
internal sealed record RespWert(RespArt Art, string? Text = null, IReadOnlyList<RespWert>? Liste = null);

/// <summary>Die Arten eines RESP-Werts.</summary>
internal enum RespArt
{
    /// <summary>Leer – das Redis-„nil“.</summary>
    Null,

    /// <summary>Eine einfache Zeile.</summary>
    Einfach,

    /// <summary>Ein Fehler.</summary>
    Fehler,

    /// <summary>Eine ganze Zahl.</summary>
    Ganzzahl,

    /// <summary>Ein Textblock.</summary>
    Bulk,

    /// <summary>Eine Liste.</summary>
    Liste,
}

/// <summary>Übersetzt Redis-Befehle und -Antworten in das RESP-Protokoll – das, was Redis versteht.</summary>
internal static class Resp
{
    /// <summary>Baut einen Redis-Befehl als eine Folge von Blöcken.</summary>
    public static byte[] Kodiere(IReadOnlyList<string> teile)
    {
        StringBuilder sb = new();
        // Every argument goes out as a bulk string; for ["GET", "k"] the bytes are
        // *2\r\n$3\r\nGET\r\n$1\r\nk\r\n.
        sb.Append('*').Append(teile.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");

        foreach (string teil in teile)
        {
            // The length is counted in UTF-8 bytes, not characters, so "ä" is announced as $2.
            int laenge = Encoding.UTF8.GetByteCount(teil);
            sb.Append('$').Append(laenge.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n").Append(teil).Append("\r\n");
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>Liest eine Redis-Antwort.</summary>
    public static async Task<RespWert> LiesAsync(Stream strom, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(strom);

        int kennung = await LiesByteAsync(strom, abbruch).ConfigureAwait(false);
        switch (kennung)
        {
            case '+':
                return new RespWert(RespArt.Einfach, await LiesZeileAsync(strom, abbruch).ConfigureAwait(false));

            case '-':
                return new RespWert(RespArt.Fehler, await LiesZeileAsync(strom, abbruch).ConfigureAwait(false));

            case ':':
                return new RespWert(RespArt.Ganzzahl, await LiesZeileAsync(strom, abbruch).ConfigureAwait(false));

            // Doubles (,) and big numbers (() keep their digits as text under Ganzzahl.
            case '(':
            case ',':
            {
                string zeile = await LiesZeileAsync(strom, abbruch).ConfigureAwait(false);
                return new RespWert(RespArt.Ganzzahl, zeile);
            }

            case '#':
            {
                string zeile = await LiesZeileAsync(strom, abbruch).ConfigureAwait(false);
                return new RespWert(RespArt.Einfach, zeile == "t" ? "true" : "false");
            }

            case '_':
                // The RESP3 null is followed by an empty line, which still has to be read off the
                // stream before the next value.
                return Verschlucke(await LiesZeileAsync(strom, abbruch).ConfigureAwait(false), new RespWert(RespArt.Null));

            case '$':
            case '=':
                // Verbatim strings (=) are read like bulk strings, so their format prefix stays in
                // the text.
                return await LiesBulkAsync(strom, abbruch).ConfigureAwait(false);

            case '*':
            case '~':
            case '>':
                return await LiesListeAsync(strom, 1, abbruch).ConfigureAwait(false);

            case '%':
                // A map announces pairs, so its count is doubled and keys and values alternate in
                // one flat list; %2 reads four values.
                return await LiesListeAsync(strom, 2, abbruch).ConfigureAwait(false);

            case -1:
                throw new ZugangProtokollException("Der Redis-Server hat die Verbindung geschlossen, bevor er antwortete.");

            default:
                throw new ZugangProtokollException($"Unerwartete RESP-Kennung '{(char)kennung}' (0x{kennung:X2}).");
        }
    }

    /// <summary>Nimmt einen Wert und gibt ihn wieder her – manchmal interessiert nicht, worum es ging.</summary>
    private static RespWert Verschlucke(string? _, RespWert wert)
    {
        return wert;
    }

    private static async Task<RespWert> LiesBulkAsync(Stream strom, CancellationToken abbruch)
    {
        long laenge = LiesZahl(await LiesZeileAsync(strom, abbruch).ConfigureAwait(false));
        // A negative length, as in $-1, is the nil bulk string: RespArt.Bulk with no text, which
        // ElementText shows as null.
        if (laenge < 0)
        {
            return new RespWert(RespArt.Bulk);
        }

        byte[] puffer = new byte[laenge];
        await strom.ReadExactlyAsync(puffer, abbruch).ConfigureAwait(false);
        // These two reads consume the CRLF after the payload; their bytes are not checked.
        await LiesByteAsync(strom, abbruch).ConfigureAwait(false);
        await LiesByteAsync(strom, abbruch).ConfigureAwait(false);

        return new RespWert(RespArt.Bulk, Encoding.UTF8.GetString(puffer));
    }

    private static async Task<RespWert> LiesListeAsync(Stream strom, int jeElement, CancellationToken abbruch)
    {
        long anzahl = LiesZahl(await LiesZeileAsync(strom, abbruch).ConfigureAwait(false));
        // *-1 is the nil array: a Liste with no list at all, distinct from an empty list.
        if (anzahl < 0)
        {
            return new RespWert(RespArt.Liste);
        }

        long gesamt = anzahl * jeElement;
        // Capacity is capped at 1024 so a large announced count does not allocate up front; the
        // list still grows to the full count.
        List<RespWert> liste = new((int)Math.Min(gesamt, 1024));
        for (long i = 0; i < gesamt; i++)
        {
            liste.Add(await LiesAsync(strom, abbruch).ConfigureAwait(false));
        }

        return new RespWert(RespArt.Liste, null, liste);
    }

    private static long LiesZahl(string zeile) => long.TryParse(zeile, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long wert)
        ? wert
        : throw new ZugangProtokollException($"Ungültige RESP-Länge „{zeile}“.");

    private static async Task<int> LiesByteAsync(Stream strom, CancellationToken abbruch)
    {
        byte[] puffer = new byte[1];
        int gelesen = await strom.ReadAsync(puffer.AsMemory(0, 1), abbruch).ConfigureAwait(false);

        // A read of zero bytes means the stream ended, and it is reported as -1 so it cannot clash
        // with a byte value of 0 to 255.
        return gelesen == 0 ? -1 : puffer[0];
    }

    private static async Task<string> LiesZeileAsync(Stream strom, CancellationToken abbruch)
    {
        List<byte> bau = new(32);

        while (true)
        {
            int b = await LiesByteAsync(strom, abbruch).ConfigureAwait(false);
            if (b == -1)
            {
                throw new ZugangProtokollException("Der Redis-Server hat die Antwort mittendrin abgebrochen.");
            }

            if (b == '\r')
            {
                // The byte after \r is taken as the \n of the line end and discarded.
                await LiesByteAsync(strom, abbruch).ConfigureAwait(false);
                break;
            }

            bau.Add((byte)b);
        }

        return Encoding.UTF8.GetString([.. bau]);
    }

    /// <summary>Zerlegt einen Redis-Befehl in seine Teile – Anführungsstriche schützen ein Leerzeichen.</summary>
    public static List<string> Zerlege(string befehl)
    {
        List<string> teile = [];
        System.Text.StringBuilder bau = new();
        // begonnen records that a part has started even if it is empty, so "" still yields an
        // empty argument.
        bool begonnen = false;

        for (int i = 0; i < befehl.Length;)
        {
            char zeichen = befehl[i];

            if (char.IsWhiteSpace(zeichen))
            {
                if (begonnen)
                {
                    teile.Add(bau.ToString());
                    bau.Clear();
                    begonnen = false;
                }

                i++;
                continue;
            }

            // A quote may follow unquoted text in the same part: a"b c" gives the single part ab
            // c.
            if (zeichen is '"' or '\'')
            {
                begonnen = true;
                char anfuehrung = zeichen;
                i++;

                while (i < befehl.Length && befehl[i] != anfuehrung)
                {
                    // Only double quotes have an escape: the backslash is dropped and the next
                    // character is kept literally, so \" gives ", while single quotes keep every
                    // character as written.
                    if (anfuehrung == '"' && befehl[i] == '\\' && i + 1 < befehl.Length)
                    {
                        i++;
                    }

                    bau.Append(befehl[i]);
                    i++;
                }

                // Skips the closing quote; if the quote was never closed, i passes the end and the
                // loop stops with the part collected so far.
                i++;
                continue;
            }

            begonnen = true;
            bau.Append(zeichen);
            i++;
        }

        if (begonnen)
        {
            teile.Add(bau.ToString());
        }

        return teile;
    }
}
