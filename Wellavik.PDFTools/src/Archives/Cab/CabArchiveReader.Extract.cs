/*
 * Turns one folder stream back into bytes and cuts an entry out of it. HoleHeraus works out where
 * the entry ends in the stream and passes that end to PackeOrdnerAus as the least amount of output
 * it needs. PackeOrdnerAus walks the folder's pieces cabinet by cabinet and reads each CFDATA
 * header through LiesBlockkopf. It checks the checksum, then decodes the block by the folder's
 * compression kind. It stops as soon as it has enough output. MSZIP state passes from block to
 * block through the previous output, and LZX state through a single decoder per folder.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;

namespace Wellavik.PDFTools.Archives.Cab;

internal static partial class CabArchiveReader
{
    private static byte[] HoleHeraus( Archiv archiv, int index )
    {
        var e = archiv.Eintraege[ index ];
        // Entries of size zero return before the folder is read, so they come back empty even when
        // their folder uses an unreadable compression.
        if ( e.Groesse == 0 ) return [];

        if ( e.Groesse > int.MaxValue )
            throw new NotSupportedException( "Eintraege ueber 2 GB werden nicht ausgepackt." );

        // Der Ordner-Strom wird nur bis zum Ende des Eintrags ausgepackt.
        var ende    = e.VersatzImOrdner + e.Groesse;
        // Decoding stops early. For example, an entry at folder offset 40000 with size 1000 ends
        // at 41000. After one 32768-byte block the output is still short, and after the second it
        // is 65536, so only two blocks are decoded.
        var strom   = PackeOrdnerAus( archiv, archiv.Ordner[ e.OrdnerNummer ], ende );
        // The stream comes out short when the pieces run out of blocks before the entry's end.
        if ( strom.Length < ende )
            throw new InvalidDataException( $"Der Ordner-Strom liefert nur {strom.Length} Bytes, '{e.Name}' braucht aber {ende}." );

        return strom[ (int)e.VersatzImOrdner..(int)ende ];
    }

    /// <summary>
    /// mindestens is only a lower bound: whole blocks are always decoded, so the result may run
    /// past it.
    /// </summary>
    private static byte[] PackeOrdnerAus( Archiv archiv, Ordnerstrom ordner, long mindestens )
    {
        // Quantum wird nicht gelesen; es wird benannt abgelehnt, statt etwas zu raten.
        if ( ordner.Art == CabKompression.Quantum )
            throw new NotSupportedException(
                "Die Quantum-Kompression wird nicht gelesen; sie ist ein eigenes Verfahren und wird benannt abgelehnt, statt etwas zu raten." );

        if ( ordner.Art is not ( CabKompression.Store or CabKompression.MsZip or CabKompression.Lzx ) )
            throw new NotSupportedException( $"Unbekannte CAB-Kompressionsart 0x{ordner.TypeCompress:X4}." );

        using var ausgabe   = new MemoryStream();
        byte[]? letzteAusgabe   = null;   // MSZIP: die Ausgabe des vorigen Blocks ist das Woerterbuch des naechsten
        LzxDecoder? lzx         = null;
        if ( ordner.Art == CabKompression.Lzx )
        {
            var fenster = ordner.FensterBits;
            // The exponent comes from bits 8 to 12 of TypeCompress. For example, 0x1503 gives
            // (0x1503 >> 8) & 0x1F = 21, the largest window accepted.
            if ( fenster is < 15 or > 21 )
                throw new NotSupportedException( $"LZX mit einer Fenstergroesse von 2^{fenster} wird nicht gelesen (erlaubt sind 2^15 bis 2^21)." );
            // One decoder serves the whole folder, so its window carries across blocks and across
            // cabinet borders.
            lzx = new LzxDecoder( fenster );
        }

        // Ein Block, der ueber eine Kabinettgrenze reicht, nennt in seinem ersten Teil keine
        // ausgepackten Bytes; seine Teile werden hier gesammelt.
        using var rest  = new MemoryStream();

        foreach (var (nr, versatz, anzahl) in ordner.Stuecke)
        {
            // The check comes before each piece, so cabinets after the needed range are never
            // touched.
            if (ausgabe.Length >= mindestens) break;     // genug ausgepackt: ab hier nichts lesen

            var roh     = archiv.Kabinette[ nr ].Span;
            var offs    = (int)versatz;
            for ( var i = 0; i < anzahl && ausgabe.Length < mindestens; i++ )
            {
                // offs moves past the payload, so the next call finds the next block header.
                var (summe, gepackt, ungepackt) = LiesBlockkopf( roh, ref offs, archiv.ZusatzJeBlock, out var nutzdaten );

                if ( ungepackt > 32768 )
                    throw new InvalidDataException( $"Ein CFDATA-Block nennt {ungepackt} ausgepackte Bytes; erlaubt sind hoechstens 32768." );

                // A stored checksum of 0 means the block has none, so it is not compared.
                if ( summe != 0 && summe != CabChecksum.FuerBlock( nutzdaten, gepackt, ungepackt ) )
                    throw new InvalidDataException( $"Die Pruefsumme des CFDATA-Blocks {i} stimmt nicht." );

                // A block with no decoded length but a payload is the first part of a block split
                // across cabinets. Its bytes wait in rest, which is capped at 65536 bytes.
                if ( ungepackt == 0 && gepackt > 0 )
                {
                    // Erster Teil eines ueber Kabinette verteilten Blocks: er wird mit dem Rest zusammen ausgepackt.
                    if ( rest.Length + gepackt > 65536 )
                        throw new InvalidDataException( "Ein ueber Kabinette verteilter CFDATA-Block waechst ueber jedes vertretbare Mass." );
                    rest.Write( nutzdaten );
                    continue;
                }
                else
                {
                    // The closing part goes after the earlier parts, and rest is then cleared so
                    // the next block starts on its own.
                    if ( rest.Length > 0 ) { rest.Write(nutzdaten); nutzdaten = rest.ToArray(); rest.SetLength(0); }

                    byte[] ausgepackt;
                    switch ( ordner.Art )
                    {
                        case CabKompression.Store:
                            if ( nutzdaten.Length != ungepackt ) throw new InvalidDataException("Ein unkomprimierter CFDATA-Block nennt verschiedene gepackte und ausgepackte Laengen.");
                            ausgepackt = nutzdaten.ToArray();
                            break;
                        case CabKompression.MsZip:
                            // Each MSZIP block uses the previous block's output as its dictionary.
                            // The first block starts with an empty one.
                            ausgepackt      = MsZipCodec.Entpacke(nutzdaten, letzteAusgabe ?? [], ungepackt);
                            letzteAusgabe   = ausgepackt;
                            break;
                        case CabKompression.Lzx:
                            ausgepackt      = lzx!.EntpackeBlock( nutzdaten, ungepackt );
                            break;
                        default:
                            throw new NotSupportedException( $"Unbekannte CAB-Kompressionsart 0x{ordner.TypeCompress:X4}." );
                    }

                    ausgabe.Write( ausgepackt, 0, ausgepackt.Length );
                }
            }
        }

        return ausgabe.ToArray();
    }

    /// <summary>
    /// Liest den Kopf eines Datenblocks (8 Byte CFDATA plus die Zusatzbytes), bricht bei
    /// abgeschnittener Datei mit einem lesbaren Fehler ab und setzt den Versatz hinter
    /// die Nutzdaten des Blocks.
    /// </summary>
    private static ( uint Pruefsumme, ushort Gepackt, ushort Ungepackt ) LiesBlockkopf( ReadOnlySpan<byte> roh, ref int versatz, int zusatzJeBlock, out ReadOnlySpan<byte> nutzdaten )
    {
        // After the 8 header bytes, the reserved bytes are skipped without being read.
        Brauche( roh, versatz, 8 );
        var summe       = BinaryPrimitives.ReadUInt32LittleEndian( roh[ versatz.. ] );
        var gepackt     = BinaryPrimitives.ReadUInt16LittleEndian( roh[ ( versatz + 4 ).. ] );
        var ungepackt   = BinaryPrimitives.ReadUInt16LittleEndian( roh[ ( versatz + 6 ).. ] );
        versatz         += 8 + zusatzJeBlock;

        Brauche( roh, versatz, gepackt );
        nutzdaten       = roh.Slice( versatz, gepackt );
        versatz         += gepackt;

        return ( summe, gepackt, ungepackt );
    }

    private static void Brauche( in ReadOnlySpan<byte> roh, in int ab, in int laenge )
    {
        // The comparison subtracts instead of adding, so ab + laenge cannot overflow. For example,
        // ab = 10 and laenge = int.MaxValue on 100 bytes fails because 90 is less than laenge.
        if ( ab < 0 || laenge < 0 || ab > roh.Length || laenge > roh.Length - ab )
            throw new InvalidDataException( "Das CAB ist abgeschnitten: ein Abschnitt liegt hinter dem Dateiende." );
    }
}
