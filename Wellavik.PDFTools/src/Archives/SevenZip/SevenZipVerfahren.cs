namespace Wellavik.PDFTools.Archives.SevenZip;

/// <summary>
/// Kompressionsverfahren einer 7z-Codec-Kette.
/// </summary>
public enum SevenZipVerfahren
{
    /// <summary>Copy-Methode (7z-Methoden-ID <c>00</c>).</summary>
    Speichern,

    /// <summary>LZMA-Methode (7z-Methoden-ID <c>03 01 01</c>).</summary>
    Lzma,

    /// <summary>LZMA2-Methode (7z-Methoden-ID <c>21</c>).</summary>
    Lzma2,
}
