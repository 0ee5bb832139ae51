namespace Wellavik.PDFTools.Archives.Zip;

/// <summary>Numeric data-compression method as stored per entry, decoded into a friendly enum.</summary>
public enum ZipCompressionMethod
{
    /// <summary>Kein Datenkompressions-Verfahren (Methode 0).</summary>
    Store = 0,

    /// <summary>DEFLATE in der in ZIP üblichen 32-KiB-Fenstergeometrie.</summary>
    Deflate = 8,

    /// <summary>Bzip2-Datenstrom eines ZIP-Eintrags.</summary>
    Bzip2 = 12,

    /// <summary>LZMA1-Datenstrom mit ZIP-Methodenkopf.</summary>
    Lzma = 14,
}
