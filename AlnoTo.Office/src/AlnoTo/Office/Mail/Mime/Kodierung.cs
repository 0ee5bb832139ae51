using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Unicode;

using AlnoTo.Office.Mail.Pst;

namespace AlnoTo.Office.Mail.Mime;

/// <summary>
/// <para>
/// Wandelt die in Nachrichten verwendeten Kodierungen um.
/// Über den Zeichensatz entscheidet die Angabe im Kopf;
/// fehlt sie, wird zwischen UTF&#x2011;8 und Windows&#x2011;1252 gewählt.
/// </para>
/// </summary>
internal static class Kodierung
{
    /// <summary>
    /// <para>
    /// Liefert die Kodierung zum Namen eines Zeichensatzes,
    /// oder <c>null</c> wenn der Name leer oder unbekannt ist.
    /// </para>
    /// </summary>
    public static Encoding? Zeichensatz(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        name = name.Trim().Trim('"');
        // Only a '*' after the first character is cut, so an RFC 2231 suffix such as "utf-8*de"
        // leaves "utf-8"; a leading '*' is kept.
        int strich = name.IndexOf('*', StringComparison.Ordinal);
        if (strich > 0)
            name = name[..strich];   //Sprachangabe nach RFC 2231
        try
        {
            return PstWert.KodierungAusName(name);
        }
        catch (ArgumentException)
        {
            return null;   //unbekannter Zeichensatz
        }
    }

    /// <summary>
    /// <para>
    /// Dekodiert Bytes zu Zeichen unter dem angegebenen Zeichensatz.
    /// Fehlt er oder ist er US&#x2011;ASCII, wird UTF&#x2011;8 verwendet
    /// wenn die Bytes gültiges UTF&#x2011;8 sind, sonst Windows&#x2011;1252.
    /// </para>
    /// </summary>
    /// <param name="bytes">Bytes des Nachrichtenkörpers.</param>
    /// <param name="zeichensatz">
    /// <para>
    /// Name des Zeichensatzes, etwa der Parameter <c>charset</c> aus <c>Content-Type</c>.
    /// </para>
    /// </param>
    /// <returns>Nachrichtenkörper als Zeichenkette.</returns>
    public static string Text(ReadOnlySpan<byte> bytes, string? zeichensatz)
    {
        var kodierung = Zeichensatz(zeichensatz);
        // us-ascii goes on to the guess, so 8-bit bytes in a part labelled ASCII are still read as
        // UTF-8 or Windows-1252.
        if (kodierung is not null && kodierung.CodePage != 20127)   //20127 = us-ascii
            return kodierung.GetString(bytes);
        // Windows-1252 accepts any byte sequence, so UTF-8 is only chosen after it has been
        // checked.
        if (!Utf8.IsValid(bytes))
            return Windows1252.GetString(bytes);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// <para>
    /// Windows&#x2011;1252 aus dem Codepage&#x2011;Anbieter, sonst Latin&#x2011;1.
    /// </para>
    /// </summary>
    public static Encoding Windows1252 { get; } =
        CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;

    /// <summary>
    /// Returns 0 to 15 for upper- or lower-case hex digits, null for any other byte.
    /// </summary>
    internal static int? HexWert(byte c) => c switch
    {
        >= (byte)'0' and <= (byte)'9' => c - '0',
        >= (byte)'A' and <= (byte)'F' => c - 'A' + 10,
        >= (byte)'a' and <= (byte)'f' => c - 'a' + 10,
        _ => null,
    };

    /// <summary>
    /// <para>Dekodiert einen Nachrichtenkörper aus Base64 zu Bytes.</para>
    /// </summary>
    /// <param name="text">
    /// <para>Bytes des Nachrichtenkörpers, aus Base64 zu dekodieren.</para>
    /// </param>
    /// <returns>Nachrichtenkörper als Bytes.</returns>
    public static byte[] Base64(ReadOnlySpan<byte> text)
    {
        var buntes = new List<byte>(text.Length * 3 / 4);
        int puffer = 0, bits = 0;
        foreach (var c in text)
        {
            int wert = c switch
            {
                >= (byte)'A' and <= (byte)'Z' => c - 'A',
                >= (byte)'a' and <= (byte)'z' => c - 'a' + 26,
                >= (byte)'0' and <= (byte)'9' => c - '0' + 52,
                (byte)'+' or (byte)'-' => 62,   //Rohform oder URL-sicher
                (byte)'/' or (byte)'_' => 63,
                (byte)'=' => -2,          //Füllung am Ende
                _ => -1,            //Umbruch oder sonstiges Rauschen
            };
            // Padding ends decoding: anything after the first '=' is ignored, and fewer than 8
            // leftover bits are dropped.
            if (wert == -2)
                break;
            if (wert < 0)
                continue;
            // puffer never holds more than 7 bits between characters. Example "TWE=": T=19 and
            // W=22 give 12 bits, byte 0x4D ('M'), 4 bits kept; E=4 gives byte 0x61 ('a'); the
            // result is "Ma".
            puffer = (puffer << 6) | wert;
            bits += 6;
            if (bits >= 8)
            {
                bits -= 8;
                buntes.Add((byte)(puffer >> bits));
                puffer &= (1 << bits) - 1;
            }
        }
        return buntes.ToArray();
    }

    /// <summary>
    /// <para>Dekodiert einen Nachricht aus Quoted&#x2011;Printable zu Bytes.</para>
    /// </summary>
    /// <param name="text">
    /// <para>Bytes des Nachrichtenkörpers, aus Quoted&#x2011;Printable zu dekodieren.</para>
    /// </param>
    /// <param name="kopf"><c>true</c> bei Kopf encoded&#x2011;word (<c>_</c> ist das Leerzeichen).</param>
    /// <returns>Nachrichtenkörper als Bytes.</returns>
    public static byte[] QuotedPrintable(ReadOnlySpan<byte> text, bool kopf = false)
    {
        var puffer = new List<byte>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            byte c = text[i];
            if (c == '_' && kopf) { puffer.Add((byte)' '); continue; }
            if (c != '=') { puffer.Add(c); continue; }
            // "=XX" needs two more bytes, so i+2 must still be inside the span.
            if (i + 2 < text.Length && HexWert(text[i + 1]) is int hoch
                                    && HexWert(text[i + 2]) is int tief) { puffer.Add((byte)((hoch << 4) | tief)); i += 2; continue; }

            // A soft line break is '=', optional spaces or tabs, then LF or CRLF; the '=' and the
            // break are both dropped.
            int nachsatz = i + 1;
            while (nachsatz < text.Length && (text[nachsatz] is (byte)' ' or (byte)'\t')) nachsatz++;
            if (nachsatz < text.Length && text[nachsatz] == '\r') nachsatz++;
            if (nachsatz < text.Length && text[nachsatz] == '\n') { i = nachsatz; continue; }

            // An '=' followed only by blanks at the end is dropped together with those blanks.
            if (nachsatz >= text.Length)
                break;   //weiches Zeilenende am Schluss
            // An '=' with no hex pair and no line break after it is kept as it is.
            puffer.Add(c);	//kein Umbruch nur Text
        }
        return puffer.ToArray();
    }

    /// <summary>
    /// <para>Kodiert einen Nachrichtenkörper als Quoted&#x2011;Printable (UTF&#x2011;8, Zeilen höchstens 76 Zeichen).</para>
    /// </summary>
    /// <param name="text">Nachrichtenkörper der Art Text (kein Anhang).</param>
    /// <returns>Quoted-Printable-Kodierung zu text.</returns>
    public static string QuotedPrintableSchreiben(string text)
    {
        var ausgabe = new StringBuilder();
        // CRLF, lone CR and LF all become CRLF between lines; input ending in a line break also
        // ends with CRLF.
        var zeilen = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        for (int z = 0; z < zeilen.Length; z++)
        {
            var rest = Encoding.UTF8.GetBytes(zeilen[z]);
            int spalte = 0;
            for (int i = 0; i < rest.Length; i++)
            {
                byte k = rest[i];
                // A tab or space at the end of a line is written as =09 or =20, so blanks at the
                // end of a line survive transport.
                string marke = k is >= 33 and <= 126 && k != '=' || ((k is 9 or 32) && i != rest.Length - 1)
                    ? ((char)k).ToString() : "=" + k.ToString("X2", CultureInfo.InvariantCulture);
                // 75 leaves room for the '=' of the soft break, so no line exceeds 76; an escape
                // is never split.
                if (spalte + marke.Length > 75) { ausgabe.Append("=\r\n"); spalte = 0; }
                ausgabe.Append(marke);
                spalte += marke.Length;
            }
            if (z < zeilen.Length - 1) ausgabe.Append("\r\n");
        }
        return ausgabe.ToString();
    }

    /// <summary>
    /// <para>Kodiert für Anhänge (Quelle sind die gelesenen Original&#x2011;Bytes).</para>
    /// </summary>
    /// <param name="daten">Bytes die als Base64 geschrieben werden.</param>
    /// <returns>Base64-Kodierung.</returns>
    public static string Base64Schreiben(ReadOnlySpan<byte> daten)
    {
        var roh = Convert.ToBase64String(daten);
        var ausgabe = new StringBuilder(roh.Length + roh.Length / 76 * 2 + 2);
        for (int i = 0; i < roh.Length; i += 76)
            ausgabe.Append(roh, i, Math.Min(76, roh.Length - i)).Append("\r\n");
        return ausgabe.ToString();
    }
}
