using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Eingabemodell fuer <see cref="EotWriter.Write"/>.
/// </summary>
/// <param name="FontData">Fontdaten: ein einzelnes TrueType- oder OpenType-Face.</param>
/// <param name="FamilyName">Fontfamilie (entspricht dem CSS-Familiennamen).</param>
/// <param name="SubfamilyName">Stilname (Regular, Bold, Italic, ...).</param>
/// <param name="FullName">Vollname; null = Ableitung aus Familie+Stil.</param>
/// <param name="VersionName">Typ-Versionszeichenfolge; null = "Version 1.0".</param>
/// <param name="Italic">Italic-Flag im EOT-Header.</param>
/// <param name="Weight">CSS-Fontgewicht; wird auf 1-999 begrenzt.</param>
public sealed record EotFont(
    byte[] FontData,
    string FamilyName,
    string SubfamilyName,
    string FullName,
    string VersionName,
    bool Italic,
    int Weight);

/// <summary>
/// Schreibt eine unkomprimierte EOT-Datei (Embedded OpenType) aus einem einzelnen Font.
/// </summary>
public static class EotWriter
{
    private const int MagicNumber = 0x504c;

    /// <summary>
    /// Schreibt den Font samt EOT-Kopf und Namensfeldern.
    /// </summary>
    public static byte[] Write(EotFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        if (font.FontData == null || font.FontData.Length == 0)
        {
            throw new ArgumentException(
                "FontData darf nicht leer sein.",
                nameof(font));
        }

        var family = Utf16(font.FamilyName);
        var subfamily = Utf16(font.SubfamilyName);
        var version = Utf16(font.VersionName ?? "Version 1.0");
        var full = Utf16(
            font.FullName ??
            (font.FamilyName + " " + font.SubfamilyName).Trim());

        var nameBlock = 4 + family.Length + 2 + 2 + subfamily.Length + 2 +
                        2 + version.Length + 2 + 2 + full.Length + 2;
        // 82 = 80 bytes of fixed header fields plus the 2-byte padding before the names. Each name
        // adds a 2-byte size, its bytes and 2 zero bytes, and a final 2 zero bytes close the
        // block, so pos ends exactly at buf.Length.
        var total = 82 + nameBlock + font.FontData.Length;
        var buf = new byte[total];

        var pos = 0;
        void W32(uint v)
        {
            BitConverter.GetBytes(v).CopyTo(buf, pos);
            pos += 4;
        }

        void W16(ushort v)
        {
            BitConverter.GetBytes(v).CopyTo(buf, pos);
            pos += 2;
        }

        void WBytes(byte[] b)
        {
            b.CopyTo(buf, pos);
            pos += b.Length;
        }

        void WriteName(byte[] name)
        {
            // The size is in bytes, not characters: "Bold" gives 8.
            W16((ushort)name.Length);
            WBytes(name);
            W16(0);
        }

        // The first field holds the whole file length, the second only the font data length.
        W32((uint)total);
        W32((uint)font.FontData.Length);
        W32(0x00020001); // Version 2.1
        W32(0); // Flags
        // PANOSE
        for (var i = 0; i < 10; i++) { buf[pos++] = 0; }

        buf[pos++] = 0x01; // Charset
        buf[pos++] = (byte)(font.Italic ? 0x01 : 0x00);
        // The weight is clamped: 0 becomes 1 and 1200 becomes 999.
        W32((uint)Math.Clamp(font.Weight, 1, 999));
        W16(0); // fsType
        W16(MagicNumber);
        for (var i = 0; i < 11; i++) { W32(0); }

        // Namenstabelle
        W16(0); // Padding
        WriteName(family);
        WriteName(subfamily);
        WriteName(version);
        WriteName(full);
        W16(0);
        WBytes(font.FontData);

        return buf;
    }

    /// <summary>
    /// Encoding.Unicode gives UTF-16 little-endian without a byte order mark. Null becomes an empty
    /// name of size 0.
    /// </summary>
    private static byte[] Utf16(string s) => Encoding.Unicode.GetBytes(
        s ?? string.Empty);
}
