namespace Wellavik.PDFTools.Archives.Cab;

/// <summary>
/// Compression method stored in a cabinet folder header.
/// </summary>
public enum CabKompression
{
    /// <summary>Unkomprimiert (Methode 0).</summary>
    Store = 0,

    /// <summary>MSZIP-Blöcke (DEFLATE).</summary>
    MsZip = 1,

    /// <summary>Quantum-kodiertes Cabinet.</summary>
    Quantum = 2,

    /// <summary>LZX-kodiertes Cabinet.</summary>
    Lzx = 3,
}
