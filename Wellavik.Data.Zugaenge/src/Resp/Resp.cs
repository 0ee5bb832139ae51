/*
 * Parses RESP2 and RESP3 replies from a stream into a tree of RespWert records, and renders such
 * trees as text. RespLeser keeps a 16 KiB buffer over the stream; ZeileAsync, BulkAsync and
 * ByteAsync consume from it and refill it only when it is empty, so bytes past the end of one
 * reply stay buffered for the next LiesAsync call. WertAsync reads a type line, dispatches on its
 * first byte and recurses for aggregates. The RespDeckel passed in sets the limits for line
 * length, bulk size, element counts, nesting depth and the total bytes of one reply.
 */
namespace Wellavik.Data.Zugaenge.Resp;

using System.Globalization;
using System.Text;
using Wellavik.Data.Gemeinsam;

/// <summary>Ein Wert aus dem RESP-Protokoll. Die Art legt fest, welche Unterklasse vorliegt.</summary>
public abstract record RespWert
{
    /// <summary>Rendert einen Wert als lesbaren Text.</summary>
    public static string Format(RespWert wert) => wert switch
    {
        RespNull => "(nil)",
        RespFehler fehler => fehler.Meldung,
        RespText text => text.Wert,
        RespZahl zahl => zahl.Wert.ToString(CultureInfo.InvariantCulture),
        RespGrosseZahl grosszahl => grosszahl.Ziffern,
        RespKommazahl zahl => zahl.Wert.ToString("R", CultureInfo.InvariantCulture),
        RespWahrheit wahrheit => wahrheit.Wert ? "(true)" : "(false)",
        RespListe liste => "[" + string.Join(", ", liste.Elemente.Select(Format)) + "]",
        RespTabelle tabelle => "{" + string.Join(", ", tabelle.Paare.Select(
            p => Format(p.Schluessel) + ": " + Format(p.Wert))) + "}",
        _ => wert.ToString() ?? string.Empty,
    };
}

/// <summary>Abgegrenzter Leser für RESP2 und RESP3.</summary>
internal sealed class RespLeser
{
    private readonly Stream strom;
    private readonly RespDeckel deckel;
    /// <summary>
    /// _anfang and _ende mark the unread bytes in _puffer, and the buffer counts as empty whenever
    /// the two are equal.
    /// </summary>
    private readonly byte[] _puffer = new byte[16 * 1024];
    private int _anfang, _ende;
    /// <summary>
    /// Counts the bytes of the current reply only and is checked against deckel.Gesamt in Zaehle.
    /// </summary>
    private long _gelesen;

    public RespLeser(Stream strom, RespDeckel deckel)
    {
        this.strom = strom;
        this.deckel = deckel;
    }

    public async ValueTask<RespWert> LiesAsync(CancellationToken abbruch)
    {
        // The counter is reset per reply, while the buffer indices are kept so that already-read
        // bytes of the next reply are not lost.
        _gelesen = 0;
        return await WertAsync(0, abbruch).ConfigureAwait(false);
    }

    private async ValueTask<RespWert> WertAsync(int tiefe, CancellationToken abbruch)
    {
        // The loop lets a '|' attribute be read and dropped, after which the value that follows it
        // is parsed in its place.
        while (true)
        {
            var zeile = await ZeileAsync(abbruch).ConfigureAwait(false);
            // A bare CR LF leaves no type byte, so it is rejected here before zeile[0] is read.
            if (zeile.Length == 0) throw new ZugangProtokollException("Leere RESP-Zeile ohne Typ.");
            var art = (char)zeile[0];
            // The header is everything after the type byte, already stripped of CR LF by
            // ZeileAsync.
            var kopf = Encoding.UTF8.GetString(zeile.AsSpan(1));
            switch (art)
            {
                case '+': return new RespText(kopf);
                case '-': return new RespFehler(kopf);
                case ':': return new RespZahl(Ganzzahl(kopf));
                case '_': return RespNull.Wert;
                case ',': return new RespKommazahl(Kommazahl(kopf));
                case '#': return kopf switch
                {
                    "t" => new RespWahrheit(true),
                    "f" => new RespWahrheit(false),
                    _ => throw new ZugangProtokollException(
                        "Ungültiger RESP3-Wahrheitswert \"" + Deckel.Kurz(kopf, 40) + "\"."),
                };
                case '(': return GrosseZahl(kopf);
                // A length of -1 means null only for '$'; for '!' and '=', BulkAsync rejects the
                // negative length.
                case '!':
                case '$':
                case '=':
                    var laenge = Ganzzahl(kopf);
                    if (laenge == -1 && art == '$') return RespNull.Wert;
                    var bulk = await BulkAsync(laenge, abbruch).ConfigureAwait(false);
                    return art switch
                    {
                        '!' => new RespFehler(bulk),
                        '=' => new RespText(bulk.Length >= 4 && bulk[3] == ':' ? bulk[4..] : bulk),
                        _ => new RespText(bulk),
                    };
                case '*':
                case '>':
                case '~':
                    var anzahl = Ganzzahl(kopf);
                    // A count of -1 means null only for '*'; for '>' and '~', PruefeAnzahl rejects
                    // it.
                    if (anzahl == -1 && art == '*') return RespNull.Wert;
                    var elemente = await ElementeAsync(anzahl, tiefe, abbruch).ConfigureAwait(false);
                    return new RespListe(elemente, art switch
                    {
                        '>' => RespListenart.Push,
                        '~' => RespListenart.Menge,
                        _ => RespListenart.Feld,
                    });
                case '%':
                case '|':
                    var paare = Ganzzahl(kopf);
                    // Each pair is two values, so a map of n pairs reads 2n nested values at depth
                    // tiefe + 1.
                    PruefeAnzahl(paare, tiefe);
                    var satz = new List<(RespWert Name, RespWert Wert)>(
                        (int)Math.Min(paare, 1024));
                    for (var i = 0; i < paare; i++)
                    {
                        var name = await WertAsync(tiefe + 1, abbruch).ConfigureAwait(false);
                        var wert = await WertAsync(tiefe + 1, abbruch).ConfigureAwait(false);
                        satz.Add((name, wert));
                    }
                    if (art == '%') return new RespTabelle(satz);
                    // Attribute pairs are parsed fully to keep the stream aligned, then discarded.
                    continue;
            }
            // Control characters are shown as '?' so that the message stays printable.
            throw new ZugangProtokollException(
                $"Unbekannte RESP-Antwortart '{(char.IsControl(art) ? '?' : art)}'.");
        }
    }

    private async ValueTask<List<RespWert>> ElementeAsync(long anzahl, int tiefe, CancellationToken abbruch)
    {
        PruefeAnzahl(anzahl, tiefe);
        var elemente = new List<RespWert>((int)Math.Min(anzahl, 1024));
        for (var i = 0; i < anzahl; i++)
        {
            elemente.Add(await WertAsync(tiefe + 1, abbruch).ConfigureAwait(false));
        }
        return elemente;
    }

    /// <summary>
    /// The depth check makes an aggregate at tiefe need tiefe + 1 ≤ deckel.Tiefe; with Tiefe 1 a
    /// top-level list is allowed but a list inside it is not.
    /// </summary>
    private void PruefeAnzahl(long anzahl, int tiefe)
    {
        if (anzahl < 0 || anzahl > deckel.Elemente)
            throw new ZugangProtokollException(
                $"RESP-Liste mit {anzahl.ToString(CultureInfo.InvariantCulture)} Elementen " +
                $"(erlaubt 0 bis {deckel.Elemente.ToString(CultureInfo.InvariantCulture)}).");
        if (tiefe + 1 > deckel.Tiefe)
            throw new ZugangProtokollException(
                "RESP-Antwort tiefer als " + deckel.Tiefe.ToString(CultureInfo.InvariantCulture) +
                " Ebenen verschachtelt.");
    }

    private async ValueTask<string> BulkAsync(long laenge, CancellationToken abbruch)
    {
        if (laenge < 0 || laenge > deckel.Bulk)
            throw new ZugangProtokollException(
                $"RESP-Text mit {laenge.ToString(CultureInfo.InvariantCulture)} Bytes " +
                $"(erlaubt 0 bis {deckel.Bulk.ToString(CultureInfo.InvariantCulture)}).");
        // The size is charged, including CR LF, before any payload is read, so an oversized reply
        // fails before its bytes are copied.
        Zaehle(laenge + 2);
        var daten = new byte[laenge];
        var gefuellt = 0;
        // The payload may span several refills; each pass copies whatever part of it is buffered.
        while (gefuellt < laenge)
        {
            if (_anfang == _ende) await FuelleAsync(abbruch).ConfigureAwait(false);
            var n = (int)Math.Min(laenge - gefuellt, _ende - _anfang);
            Buffer.BlockCopy(_puffer, _anfang, daten, gefuellt, n);
            _anfang += n;
            gefuellt += n;
        }
        // The payload must be followed by exactly CR LF, read byte by byte because they may lie
        // beyond the current buffer.
        if (await ByteAsync(abbruch).ConfigureAwait(false) != 13 ||
            await ByteAsync(abbruch).ConfigureAwait(false) != 10)
            throw new ZugangProtokollException("RESP-Text ohne abschliessendes CR LF.");
        return Encoding.UTF8.GetString(daten);
    }

    /// <summary>
    /// Collects bytes up to the next LF across refills, then requires and strips the preceding CR;
    /// for "+OK\r\n" it returns the three bytes "+OK" and charges 5 bytes.
    /// </summary>
    private async ValueTask<byte[]> ZeileAsync(CancellationToken abbruch)
    {
        using var zeile = new MemoryStream();
        while (true)
        {
            if (_anfang == _ende) await FuelleAsync(abbruch).ConfigureAwait(false);
            var index = Array.IndexOf(_puffer, (byte)10, _anfang, _ende - _anfang);
            var ende = index < 0 ? _ende : index;
            // The +1 allows the trailing CR, which is still part of zeile at this point, on top of
            // deckel.Zeile.
            if (zeile.Length + (ende - _anfang) > deckel.Zeile + 1)
                throw new ZugangProtokollException(
                    "RESP-Zeile länger als " + deckel.Zeile.ToString(CultureInfo.InvariantCulture) +
                    " Bytes.");
            zeile.Write(_puffer, _anfang, ende - _anfang);
            if (index >= 0)
            {
                // The position moves past the LF, so the next read starts at the following line.
                _anfang = index + 1;
                break;
            }
            // No LF is buffered yet, so the whole chunk is consumed and the loop refills.
            _anfang = _ende;
        }
        Zaehle(zeile.Length + 1);
        var text = zeile.ToArray();
        if (text.Length == 0 || text[^1] != 13)
            throw new ZugangProtokollException("RESP-Zeile endet mit LF ohne CR.");
        return text[..^1];
    }

    private async ValueTask<byte> ByteAsync(CancellationToken abbruch)
    {
        if (_anfang == _ende) await FuelleAsync(abbruch).ConfigureAwait(false);
        return _puffer[_anfang++];
    }

    private async ValueTask FuelleAsync(CancellationToken abbruch)
    {
        _anfang = 0;
        _ende = await strom.ReadAsync(_puffer, abbruch).ConfigureAwait(false);
        // A read of zero bytes means the stream has ended, which is only reached when more bytes
        // of a reply are still needed.
        if (_ende == 0) throw new EndOfStreamException("Die Verbindung endete mitten in einer RESP-Antwort.");
    }

    private void Zaehle(long bytes)
    {
        _gelesen += bytes;
        if (_gelesen > deckel.Gesamt)
            throw new ZugangProtokollException(
                "RESP-Antwort grösser als " + deckel.Gesamt.ToString(CultureInfo.InvariantCulture) +
                " Bytes.");
    }

    private static long Ganzzahl(string text)
    {
        // Only an optional leading sign and digits are accepted; whitespace, separators and
        // decimal points make the parse fail.
        if (!long.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out var wert))
            throw new ZugangProtokollException(
                "Ungültige RESP-Zahl \"" + Deckel.Kurz(text, 40) + "\".");
        return wert;
    }

    /// <summary>
    /// The lowercase words inf, -inf and nan are matched exactly before the general float parse.
    /// </summary>
    private static double Kommazahl(string text) => text switch
    {
        "inf" => double.PositiveInfinity,
        "-inf" => double.NegativeInfinity,
        "nan" => double.NaN,
        _ => double.TryParse(text, System.Globalization.NumberStyles.Float,
                 CultureInfo.InvariantCulture, out var wert) ? wert :
             throw new ZugangProtokollException(
                 "Ungültige RESP3-Kommazahl \"" + Deckel.Kurz(text, 40) + "\"."),
    };

    private static RespGrosseZahl GrosseZahl(string text)
    {
        // An optional sign is allowed, followed by at least one ASCII digit, with at most 1024
        // characters including the sign; "+" alone or "12a" is rejected.
        var vorzeichen = text.StartsWith('-') || text.StartsWith('+') ? 1 : 0;
        if (text.Length == vorzeichen || text.Length > 1024)
            throw new ZugangProtokollException(
                "Ungültige RESP3-Grosszahl \"" + Deckel.Kurz(text, 40) + "\".");
        for (var i = vorzeichen; i < text.Length; i++)
            if (!char.IsAsciiDigit(text[i]))
                throw new ZugangProtokollException(
                    "Ungültige RESP3-Grosszahl \"" + Deckel.Kurz(text, 40) + "\".");
        return new RespGrosseZahl(text);
    }
}

/// <summary>Einfache Zeichenkette aus RESP2 oder RESP3.</summary>
public sealed record RespText(string Wert) : RespWert;

/// <summary>Ganzzahl aus RESP2 oder RESP3.</summary>
public sealed record RespZahl(long Wert) : RespWert;

/// <summary>RESP3-Grosszahl in ihrer ursprünglichen Textform.</summary>
public sealed record RespGrosseZahl(string Ziffern) : RespWert;

/// <summary>RESP3-Kommazahl.</summary>
public sealed record RespKommazahl(double Wert) : RespWert;

/// <summary>RESP3-Wahrheitswert.</summary>
public sealed record RespWahrheit(bool Wert) : RespWert;

/// <summary>Fehler aus einfacher Antwort, Bulk-Fehler oder RESP3-Fehler.</summary>
public sealed record RespFehler(string Meldung) : RespWert;

/// <summary>RESP-Null oder RESP3-Null.</summary>
public sealed record RespNull : RespWert
{
    /// <summary>
    /// One shared instance is returned for every null the reader sees.
    /// </summary>
    public static readonly RespNull Wert = new();
}
