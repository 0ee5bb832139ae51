/*
 * Reads the zero-terminated names in the CAB header and directory, and holds the records that Lies
 * fills and extraction reads. Names are given their length, counting the terminator, so the caller
 * can move on to the next CFFILE. Ordnerstrom splits TypeCompress into the kind and the LZX
 * window.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Wellavik.PDFTools.Archives.Cab;

internal static partial class CabArchiveReader
{
    // ---- Lesen ------------------------------------------------------------

    private static void UeberspringeName( in ReadOnlySpan<byte> roh, ref int versatz )
    {
        var i = versatz;
        while ( i < roh.Length && roh[ i ] != 0 ) i++;
        if ( i >= roh.Length )
            throw new InvalidDataException( "Ein Kabinettname im CAB-Kopf ist nicht abgeschlossen." );
        // Without a zero byte before the end the read fails. Otherwise versatz lands just past the
        // terminator.
        versatz = i + 1;
    }

    private static string LiesNamen( in ReadOnlySpan<byte> roh, in int ab, in ushort attribute, out int laenge )
    {
        var ende = ab;
        while ( ende < roh.Length && roh[ ende ] != 0 ) ende++;
        if ( ende >= roh.Length )
            throw new InvalidDataException( "Ein Dateiname im CAB-Verzeichnis ist nicht abgeschlossen." );

        // The length counts the terminator. "a.txt" at ab = 100 gives ende 105 and laenge 6.
        laenge = ende - ab + 1;
        var span = roh[ ab..ende ];

        // Attribut 0x0080 heisst UTF-8; sonst wird der Name als ASCII gelesen.
        var name = ( attribute & 0x0080 ) != 0
            ? Encoding.UTF8.GetString( span )
            : Encoding.ASCII.GetString( span );
        // Separators are turned into '\' here, matching what Entpacke does to the name it searches
        // for.
        return name.Replace( '/', '\\' );
    }

    /// <summary>Ein Ordner-Strom der Kette.</summary>
    /// <param name="Stuecke">(Kabinett, Versatz des CFDATA-Kopfs, Anzahl Bloecke) in der Blockreihenfolge.</param>
    /// <param name="TypeCompress">Das Kompressionsfeld des CFFOLDER-Eintrags.</param>
    private sealed record Ordnerstrom( IReadOnlyList<(int Nummer, long Versatz, int Bloecke)> Stuecke, ushort TypeCompress )
    {
        /// <summary>
        /// Only the low four bits give the kind. The higher bits carry the LZX window.
        /// </summary>
        public CabKompression Art => (CabKompression)( TypeCompress & 0x000F );

        /// <summary>Window-Exponent des LZX-Stroms (typeCompress-Bits 8-12), 0 bei anderen Verfahren.</summary>
        public int FensterBits => ( TypeCompress >> 8 ) & 0x1F;
    }

    /// <summary>
    /// Kabinette is kept because the Stuecke offsets point into these buffers by cabinet number.
    /// </summary>
    private sealed record Archiv(
        IReadOnlyList<CabEintrag> Eintraege,
        IReadOnlyList<Ordnerstrom> Ordner,
        int ZusatzJeBlock,
        IReadOnlyList<ReadOnlyMemory<byte>> Kabinette );
}
