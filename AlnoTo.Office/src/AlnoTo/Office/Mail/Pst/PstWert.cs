/*
 * Turns MAPI property lists into plain values, matching entries by property id. Text takes the
 * first matching entry it can decode, and the other readers use only the first match. A missing id
 * gives null or 0.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Unicode;
using Localization;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>
/// Liest typisierte Werte aus MAPI-Eigenschaftslisten. Binaere Texte werden anhand einer
/// UTF-8-Kennung, einer charset-Angabe, gueltigem UTF-8 oder zuletzt der in der Nachricht
/// hinterlegten Codepage dekodiert; ohne Codepage gilt Windows-1252.
/// </summary>
public static class PstWert
{
    public static string? Text(IReadOnlyList<MapiProperty> liste, ushort id)
    {
        foreach (var e in liste)
        {
            if (e.PropertyId != id)
                continue;

            // A byte[] of any other type breaks only the switch, so the loop goes on to later
            // entries with the same id.
            switch (e.Value)
            {
                case string gedeutet:
                    return gedeutet;
                case byte[] q:
                    if (e.PropertyType == MapiPropertyType.String8)
                        return PstWert.DekodiereCodepage(q, PstWert.Zahl(liste, 0x3FFD));
                    if (e.PropertyType == MapiPropertyType.Binary)
                        return PstWert.DekodiereBinaer(q, liste);
                    break;
            }
        }
        return null;
    }

    /// <summary>
    /// Unknown value types and missing ids both give 0; a long is cast to int, and true counts as
    /// 1.
    /// </summary>
    public static int Zahl(IReadOnlyList<MapiProperty> liste, ushort id) =>
        liste.FirstOrDefault(p => p.PropertyId == id)?.Value is {} obj ? obj switch
        {
            int q => q, short v => v, long a => (int)a, bool b => b ? 1 : 0, _ => 0
        } : 0;

    public static DateTime? Zeit(IReadOnlyList<MapiProperty> liste, ushort id)
    {
        // DateTime.MinValue is reported as absent, just like a missing id.
        if (liste.FirstOrDefault(p => p.PropertyId == id)?.Value is DateTime a &&
            a != DateTime.MinValue)
            return a;
        return null;
    }

    /// <summary>
    /// Example: a 24-byte value whose bytes 20 to 23 are 01 02 00 00 gives 0x0201 = 513; a shorter
    /// or non-binary value gives 0.
    /// </summary>
    public static uint Eintrag(IReadOnlyList<MapiProperty> liste, ushort id) =>
        liste.FirstOrDefault(p => p.PropertyId == id)?.Value is byte[] b && b.Length >= 24
            ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(20))
            : 0;

    private static string DekodiereBinaer(byte[] c, IReadOnlyList<MapiProperty> d)
    {
        if (c.Length >= 3 && c[0] == 0xEF && c[1] == 0xBB && c[2] == 0xBF)
            return Encoding.UTF8.GetString(c, 3, c.Length - 3).TrimEnd('\0');

        // Latin1 maps each byte to one char, so the match index in f is also a byte offset. The
        // name is read from eight chars after the match, skipping quotes and spaces.
        var f = Encoding.Latin1.GetString(c, 0, Math.Min(c.Length, 4096));
        var a = f.IndexOf(StringTable.GetString526(), StringComparison.OrdinalIgnoreCase);
        if (a >= 0)
        { var a1 = PstWert.GetEncodingByName(new string(f[Math.Min(a + 8, f.Length)..].TrimStart('"', '\'', ' ').TakeWhile(static c1 => char.IsLetterOrDigit(c1) || c1 == '-' || c1 == '_').ToArray())); if (a1 is not null) return a1.GetString(c).TrimEnd('\0'); }

        // Pure ASCII input is left to the code page step below.
        if (c.AsSpan().ContainsAnyExceptInRange((byte)0, (byte)0x7F) &&
            Utf8.IsValid(c))
            return Encoding.UTF8.GetString(c).TrimEnd('\0');

        var g = PstWert.Zahl(d, 0x3FDE);
        return PstWert.DekodiereCodepage(c, g != 0 ? g : PstWert.Zahl(d, 0x3FFD));
    }

    internal static Encoding? GetEncodingByName(string c)
    {
        if (c.Length == 0)
            return null;
        try
        {
            // An unknown name throws ArgumentException, and the code pages provider is asked next,
            // which may still return null.
            return Encoding.GetEncoding(c);
        }
        catch (ArgumentException)
        {
            return CodePagesEncodingProvider.Instance.GetEncoding(c);
        }
    }

    private static string DekodiereCodepage(byte[] c, int d)
    {
        // Zero, negative values and 1200 fall to the default. 65001 falls back to Encoding.UTF8
        // when the provider has none, and Latin1 is the last resort.
        Encoding? encoding = d > 0 && d != 1200
            ? CodePagesEncodingProvider.Instance.GetEncoding(d) ?? (d == 65001 ? Encoding.UTF8 : null)
            : null;
        return (encoding ?? CodePagesEncodingProvider.Instance.GetEncoding(1252) ??
                Encoding.Latin1).GetString(c).TrimEnd('\0');
    }
}
