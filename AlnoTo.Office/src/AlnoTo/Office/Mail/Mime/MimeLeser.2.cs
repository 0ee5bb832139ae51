/*
 * Parses raw message bytes into a tree of MimeTeil objects. Lies starts a recursive descent
 * through Teil. For each part, Teil splits the header from the body with KopfEnde and unfolds the
 * header lines with Kopfzeilen. It then either cuts a multipart body into pieces with Stuecke and
 * parses each one, parses a message/rfc822 body as a nested message, or decodes the body with
 * Dekodiere as a leaf. One part counter is passed by reference through every call, so MaxTeile
 * limits the whole tree, while tiefe limits each branch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Unicode;

namespace AlnoTo.Office.Mail.Mime;

/// <summary>
/// <para>
/// Liest Nachrichten in das <see cref="MimeTeil"/>&#x2011;Modell.
/// Verschachtelung und Anzahl der Teile sind begrenzt.
/// </para>
/// </summary>
public static class MimeLeser
{
    /// <summary>Maximale Teil&#x2011;Verschachtelung</summary>
    public const int MaxTiefe = 32;

    /// <summary>Maximale Anzahl an Teilen</summary>
    public const int MaxTeile = 1000;

    /// <summary>Wertet die Nachricht aus die sich aus <paramref name="nachricht"/> ergibt.</summary>
    public static MimeTeil Lies(ReadOnlySpan<byte> nachricht)
    {
        int zähler = 0;
        // The counter starts at zero and is shared with every nested call, so the part limit
        // counts the whole message, not each level.
        return Teil(nachricht.ToArray(), tiefe: 0, ref zähler);
    }

    private static MimeTeil Teil(byte[] daten, int tiefe, ref int teile)
    {
        teile++;
        var ende = KopfEnde(daten, out int kopfLaenge);
        var vorKopf = daten.AsSpan(0, kopfLaenge);
        // Header bytes are read as UTF-8 when valid and otherwise as Latin-1, which maps every
        // byte to a character.
        var vormits = Utf8.IsValid(vorKopf) ? Encoding.UTF8.GetString(vorKopf) : Encoding.Latin1.GetString(vorKopf);
        var zeilen = Kopfzeilen(vormits);
        var rest = daten.AsSpan(ende);

        // This part with an empty body only serves to read the media type and boundary from the
        // parsed header lines before the body is handled.
        var leerTeil = new MimeTeil(zeilen, vormits, Array.Empty<byte>(), Array.Empty<MimeTeil>());
        var medientyp = leerTeil.Medientyp;
        // When depth or part count reaches its limit, the code falls through and the body is kept
        // as decoded bytes without further splitting.
        if (tiefe < MaxTiefe && teile < MaxTeile)
        {
            if (medientyp.StartsWith("multipart/", StringComparison.Ordinal) && leerTeil.Parameter("boundary") is { Length: > 0 } grenze)
            {
                var stücke = new List<MimeTeil>();
                foreach (var stück in Stuecke(rest, Encoding.Latin1.GetBytes("--" + grenze)))
                {
                    // The count is checked again for each piece because nested calls advance the
                    // shared counter.
                    if (teile >= MaxTeile) break;
                    stücke.Add(Teil(stück, tiefe + 1, ref teile));
                }
                return new MimeTeil(zeilen, vormits, Array.Empty<byte>(), stücke);
            }
            // An attached message is first transfer-decoded, then parsed as a complete message one
            // level deeper.
            if (medientyp == "message/rfc822")
                return new MimeTeil(zeilen, vormits, Array.Empty<byte>(), new[] { Teil(Dekodiere(rest, leerTeil), tiefe + 1, ref teile) });
        }
        return new MimeTeil(zeilen, vormits, Dekodiere(rest, leerTeil), Array.Empty<MimeTeil>());
    }

    /// <summary>
    /// <para>
    /// Sucht das Ende des Kopfes, die erste Leerzeile mit CRLF oder nur LF.
    /// Liefert den Anfang des Rumpfs; <paramref name="kopfLaenge"/> ist die Länge des Kopfes.
    /// </para>
    /// </summary>
    private static int KopfEnde(byte[] d, out int kopfLaenge)
    {
        kopfLaenge = 0;
        // Data starting with an empty line has an empty header.
        if (d.Length > 0 && d[0] == (byte)'\n') return 1;

        if (d.Length > 1 && d[0] == (byte)'\r' && d[1] == (byte)'\n') return 2;

        for (int i = 0; i < d.Length; i++)
        {
            if (d[i] != (byte)'\n') continue;
            var folge = i + 1;
            if (folge < d.Length && d[folge] == (byte)'\r') folge++;
            if (folge < d.Length && d[folge] == (byte)'\n')
            {
                // For "A: b\r\n\r\nX", the LF at index 5 is followed by CR LF, so the header
                // length is 6, including its own line break, and the body starts at 8.
                kopfLaenge = i + 1;
                return folge + 1;
            }
        }

        kopfLaenge = d.Length;
        return d.Length;	//nur Kopf, kein Rumpf
    }

    private static List<(string Name, string Wert)> Kopfzeilen(string text)
    {
        var zeilen = new List<(string Name, string Wert)>();
        foreach (var zeile in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            if (zeile.Length == 0)
                continue;
            // A line starting with a blank is appended to the previous value with its leading
            // whitespace; such a line before any header is dropped.
            if (zeile[0] is '\t' or ' ')
            {
                if (zeilen.Count > 0)
                {
                    var (name, wert) = zeilen[^1];
                    zeilen[^1] = (name, wert + zeile);
                }
                continue;		//Fortsetzungszeile
            }
            int doppelpunkt = zeile.IndexOf(':', StringComparison.Ordinal);
            // Lines without a colon, or with a blank inside the name, are ignored.
            if (doppelpunkt > 0 && !zeile.AsSpan(0, doppelpunkt).ContainsAny(' ', '\t'))
                zeilen.Add((zeile[..doppelpunkt], zeile[(doppelpunkt + 1)..].TrimStart()));
        }
        return zeilen;
    }

    private static List<byte[]> Stuecke(ReadOnlySpan<byte> rumpf, byte[] grenze)
    {
        var stücke = new List<byte[]>();
        int anfang = -1;
        for (int zeile = 0; zeile <= rumpf.Length;)
        {
            var zeilenPos = rumpf[zeile..].IndexOf((byte)'\n');
            // The last line has no LF, so the next start is set past the end and the loop stops
            // after it.
            int naehste = zeilenPos < 0 ? rumpf.Length + 1 : zeile + zeilenPos + 1;
            var eineZeile = rumpf.Slice(zeile, (zeilenPos < 0 ? rumpf.Length : zeile + zeilenPos) - zeile);
            if (eineZeile.StartsWith(grenze))
            {
                var rest = eineZeile[grenze.Length..];
                bool schluss = rest.StartsWith("--"u8);
                if (schluss)
                    rest = rest[2..];   //Schlussgrenze
                // Only whitespace may follow the boundary; otherwise the line is ordinary content.
                if (rest.Trim(" \t\r"u8).IsEmpty)
                {
                    // Text before the first delimiter has no start yet and is dropped as preamble.
                    if (anfang >= 0)
                        stücke.Add(UmbruchHinaus(rumpf[anfang..zeile]).ToArray());
                    if (schluss)
                        return stücke;
                    anfang = Math.Min(naehste, rumpf.Length);
                }
            }
            zeile = naehste;
        }

        // Without a closing delimiter, a non-empty last piece is still kept.
        if (anfang >= 0 && anfang < rumpf.Length)
            stücke.Add(UmbruchHinaus(rumpf[anfang..]).ToArray());	//ohne Schlussgrenze
        return stücke;
    }

    private static byte[] Dekodiere(ReadOnlySpan<byte> rumpf, MimeTeil teil)
    {
        // Any other or missing encoding, such as 7bit or 8bit, leaves the bytes as they are.
        return (teil.Kopfwert("Content-Transfer-Encoding") ?? "").Trim().ToLowerInvariant() switch
        {
            "base64" => Kodierung.Base64(rumpf),
            "quoted-printable" => Kodierung.QuotedPrintable(rumpf),
            _ => rumpf.ToArray(),
        };
    }

    /// <summary>
    /// <para>
    /// Entfernt den Zeilenumbruch vor einer Grenze (LF, CR oder CRLF).
    /// </para>
    /// </summary>
    internal static ReadOnlySpan<byte> UmbruchHinaus(ReadOnlySpan<byte> s)
    {
        // The LF is removed before the CR, so CRLF, a lone LF or a lone CR is stripped once.
        if (s.EndsWith("\n"u8)) s = s[..^1];
        if (s.EndsWith("\r"u8)) s = s[..^1];
        return s;
    }
}
