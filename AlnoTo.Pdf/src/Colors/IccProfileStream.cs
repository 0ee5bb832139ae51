using System;
using AlnoTo.Fonts;
using AlnoTo.Kompression;
using AlnoTo.Pdf.Objects;
using Resources;

namespace AlnoTo.Pdf.Colors;

/// <summary>Hilfen für ICC-Profil-Objekte.</summary>
public static class IccProfileStream
{
    /// <summary><c>N</c> muss 1, 3 oder 4 sein.</summary>
    public static bool IsValidComponentCount(int n)
        => n is 1 or 3 or 4;

    /// <summary>Ein ICC-Profil-Objekt aus den Profil-Bytes; <paramref name="n"/> Komponenten (1, 3, 4), optional ein <paramref name="alternate"/>.</summary>
    public static PdfStream Build(ReadOnlyMemory<byte> profile, int n, PdfObject? alternate = null)
    {
        // n is written as given; IsValidComponentCount is not called here.
        var dictionary = new PdfDictionary { [StringTable.Bd()] = new PdfInteger(n) };
        // The entry is left out entirely when no alternate is given.
        if (alternate is not null) dictionary[StringTable.eL()] = alternate;
        return Filters.FlateEncoder.CompressStream(dictionary, profile);
    }
}
