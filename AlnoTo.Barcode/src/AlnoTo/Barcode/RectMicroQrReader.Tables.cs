namespace AlnoTo.Barcode;

public static partial class RectMicroQrReader
{
    /// <summary>Die Zahl der Versionen (R7x43 bis R17x139).</summary>
    internal const int VersionCount = 32;

    internal static int VersionHeight(int version) => Height[version];

    internal static int VersionWidth(int version) => Width[version];

    internal static int DataCodewordCount(int level, int version) => DataCodewords[level][version];

    internal static int TotalCodewordCount(int version) => TotalCodewords[version];

    internal static int BlockCount(int level, int version) => Blocks[level][version];

    /// <summary>Die Breite des Zeichenanzahlfeldes fuer Modus 1 (Ziffern), 2 (alphanumerisch) oder 3 (Bytes).</summary>
    internal static int CharacterCountBits(int mode, int version) => mode switch
    {
        1 => NumericCci[version],
        2 => AlphanumericCci[version],
        _ => ByteCci[version],
    };

    /// <summary>Das linke Formatwort fuer Stufe (0 = M, 1 = H) und Version.</summary>
    internal static int LeftFormatWord(int level, int version) => (int)FormatInfoLeft[level * 32 + version];

    /// <summary>Die Funktionsmodule wie beim Lesen: 0x10 oder 0x20 markiert sie, Bit 0 ist ihre Farbe.</summary>
    internal static byte[] FunctionGrid(int width, int height)
    {
        var grid = new byte[width * height];
        SetupGrid(grid, width, height);
        return grid;
    }
}
