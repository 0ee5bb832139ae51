using System.Text;

namespace Wellavik.Data.Sqlite.Datei;

/// <summary>
/// Kodierung nach Byte 56–59 des Kopfs (1 = UTF-8, 2 = UTF-16LE, 3 = UTF-16BE).
/// Ungültige Folgen werden beim Dekodieren zu U+FFFD.
/// </summary>
internal static class Textkodierung
{
    /// <summary>
    /// Encoding without a byte order mark.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    private static readonly Encoding Utf16le = new UnicodeEncoding(bigEndian: false, byteOrderMark: false);
    private static readonly Encoding Utf16be = new UnicodeEncoding(bigEndian: true, byteOrderMark: false);

    /// <summary>
    /// Every other value, including 0, falls back to UTF-8.
    /// </summary>
    internal static Encoding Fuer(int kodierung) => kodierung switch
    {
        2 => Utf16le,
        3 => Utf16be,
        _ => Utf8,
    };

    internal static string Dekodiere(ReadOnlySpan<byte> bytes, int kodierung)
        => Fuer(kodierung).GetString(bytes);
}
