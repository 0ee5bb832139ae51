using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Wellavik.PDFTools.Archives.Cab;

/// <summary>
/// Liest Cabinet-Dateien (.cab), einzeln oder als Kette aus mehreren Kabinetten.
/// Gelesen werden unkomprimierte, MSZIP- und LZX-Ordner-Stroeme; Quantum wird abgelehnt.
/// </summary>
internal static partial class CabArchiveReader
{
    /// <summary>Listet die Verzeichniseintraege.</summary>
    public static IReadOnlyList<CabEintrag> Liste( ReadOnlyMemory<byte> daten )
        => Lies( daten ).Eintraege;

    /// <summary>Packt einen Eintrag aus. Der Name wird ohne Ruecksicht auf Gross- und
    /// Kleinschreibung verglichen; '/' gilt wie '\'.</summary>
    public static byte[] Entpacke( ReadOnlyMemory<byte> daten, string name )
    {
        // The null check runs before any parsing, so a null name fails with ArgumentNullException
        // instead of after the whole archive has been read.
        ArgumentNullException.ThrowIfNull( name );

        var archiv   = Lies( daten );
        // LiesNamen turns every '/' into '\' in stored names, so the search name is converted the
        // same way; for example "sub/A.TXT" matches "sub\a.txt".
        var gesucht = name.Replace( '/', '\\' );

        // The first match in directory order wins, and later entries with the same name are never
        // reached.
        for ( var i = 0; i < archiv.Eintraege.Count; i++ )
            if ( string.Equals( archiv.Eintraege[ i ].Name, gesucht, StringComparison.OrdinalIgnoreCase ) )
                return HoleHeraus( archiv, i );

        // In this single-cabinet overload a missing name throws; the chain overload returns null
        // instead.
        throw new InvalidDataException( $"Das CAB enthaelt keinen Eintrag '{name}'." );
    }

    /// <summary>
    /// Liest eine CAB-Kette aus ihren Kabinetten: dem ersten und den Folgefragmenten in
    /// ihrer Reihenfolge. Die Eintraege treten zusammen, wie sie in den Verzeichissen
    /// stehen; die Ordner-Stroeme werden ueber die Kabinettgrenzen hinweg zu einem
    /// gemeinsamen Strom gelesen.
    /// </summary>
    public static IReadOnlyList<CabEintrag> Liste(IReadOnlyList<byte[]> kabinette)
    {
        ArgumentNullException.ThrowIfNull(kabinette);
        // The whole chain is parsed together so that entries from every cabinet appear in one
        // list; an empty list is rejected in Lies.
        return Lies(kabinette.Select(k => (ReadOnlyMemory<byte>)k).ToList()).Eintraege;
    }

    /// <summary>Packt einen Eintrag aus einer CAB-Kette aus; <c>null</c>, wenn er nicht
    /// vorkommt. Der Ordner-Strom einer Datei kann ueber mehrere Kabinette verteilt
    /// liegen: er wird aus der ganzen Kette gelesen.</summary>
    public static byte[]? Entpacke(IReadOnlyList<byte[]> kabinette, string name)
    {
        ArgumentNullException.ThrowIfNull(kabinette);
        ArgumentNullException.ThrowIfNull(name);

        var archiv = Lies(kabinette.Select(k => (ReadOnlyMemory<byte>)k).ToList());
        var gesucht = name.Replace('/', '\\');

        for (var i = 0; i < archiv.Eintraege.Count; i++)
            if (string.Equals(archiv.Eintraege[i].Name, gesucht, StringComparison.OrdinalIgnoreCase))
                return HoleHeraus(archiv, i);

        // A missing entry gives null here, unlike the single-cabinet Entpacke, which throws.
        return null;
    }

    /// <summary>
    /// Packt alle Eintraege in einem Zug aus, in der Reihenfolge des Verzeichnisses.
    /// Jeder Ordner-Strom wird hoechstens einmal und nur so weit ausgepackt, wie seine
    /// Eintraege reichen.
    /// </summary>
    public static IReadOnlyList<(string Name, byte[] Daten)> EntpackeAlle(ReadOnlyMemory<byte> daten)
    {
        var archiv = Lies(daten);

        // For each folder this holds the highest end offset that any of its entries reaches, so
        // the folder is decoded only that far. For example, entries covering 0..100 and 4000..4500
        // in folder 2 give bedarf[2] = 4500.
        var bedarf = new long[archiv.Ordner.Count];
        foreach (var e in archiv.Eintraege)
        {
            var ende = e.VersatzImOrdner + e.Groesse;
            if (ende > bedarf[e.OrdnerNummer]) bedarf[e.OrdnerNummer] = ende;
        }

        // This holds one decoded stream per folder, filled the first time the folder is needed and
        // shared by all of its entries.
        var rohe = new byte[archiv.Ordner.Count][];
        var ergebnis = new List<(string, byte[])>(archiv.Eintraege.Count);

        foreach (var e in archiv.Eintraege)
        {
            // Empty entries never touch their folder, so a folder that holds only empty files is
            // never decoded.
            if (e.Groesse == 0)
            {
                ergebnis.Add((e.Name, []));
                continue;
            }

            // Ein Ordner wird hoechstens einmal ausgepackt; die Daten eines Eintrags sind
            // danach nur noch ein Abschnitt daraus.
            if (e.Groesse > int.MaxValue) throw new NotSupportedException("Eintraege ueber 2 GB werden nicht ausgepackt.");

            var nr = e.OrdnerNummer;
            // The folder is decoded only for the first entry that needs it, and later entries of
            // the same folder reuse the array.
            rohe[nr] ??= PackeOrdnerAus(archiv, archiv.Ordner[nr], bedarf[nr]);
            var strom = rohe[nr];

            var ende = e.VersatzImOrdner + e.Groesse;
            // A damaged stream can end early; this check turns that into a named error before the
            // slice below would fail with a range exception.
            if (strom.Length < ende)
                throw new InvalidDataException($"Der Ordner-Strom liefert nur {strom.Length} Bytes, '{e.Name}' braucht aber {ende}.");

            // The range expression copies the bytes, so each entry gets its own array rather than
            // a view into the shared stream.
            ergebnis.Add((e.Name, strom[(int)e.VersatzImOrdner..(int)ende]));
        }

        return ergebnis;
    }

    /// <summary>
    /// Prueft alle Block-Pruefsummen. Ein Block mit der Summe 0 traegt keine und gilt als richtig.
    /// </summary>
    public static bool PruefeBlockpruefsummen(ReadOnlyMemory<byte> daten)
    {
        var archiv = Lies(daten);
        foreach (var o in archiv.Ordner)
            foreach (var (nr, versatz, anzahlBloecke) in o.Stuecke)
            {
                // Each piece names its cabinet, so its blocks are read from that cabinet's own
                // bytes at the stored offset of the first CFDATA header.
                var roh = archiv.Kabinette[nr].Span;
                var offs = (int)versatz;
                for (var i = 0; i < anzahlBloecke; i++)
                {
                    var (summe, gepackt, ungepackt) = LiesBlockkopf(roh, ref offs, archiv.ZusatzJeBlock, out var nutzdaten);
                    if (summe != 0 && summe != CabChecksum.FuerBlock(nutzdaten, gepackt, ungepackt))
                        return false;
                }
            }
        return true;
    }

    // ---- Lesen ------------------------------------------------------------

    private static Archiv Lies( ReadOnlyMemory<byte> daten )
        => Lies( [ daten ] );

    private static Archiv Lies( IReadOnlyList<ReadOnlyMemory<byte>> kabinette )
    {
        // An empty chain has no header to read.
        if ( kabinette.Count == 0 )
            throw new InvalidDataException( "Die CAB-Kette hat kein einziges Kabinett." );

        var stroeme     = new List<List<(int Nummer, long Versatz, int Bloecke)>>(); // je Ordner-Strom seine Stuecke ueber die Kette
        var typen       = new List<ushort>();                               // TypeCompress je Strom
        var eintraege   = new List<CabEintrag>();
        // The key is folder, offset and name, because a file continued across a cabinet boundary
        // appears in the directories of both cabinets.
        var gesehen     = new HashSet<(int Ordner, uint Versatz, string Name)>(); // ein Eintrag kann in zwei Kabinetten stehen

        // Zusatzbytes je CFDATA-Kopf; sie muessen in allen Kabinetten gleich sein.
        var zusatzJeBlock = 0;

        for ( var k = 0; k < kabinette.Count; k++ )
        {
            var roh = kabinette[ k ].Span;

            // 36 bytes is the fixed header that the reads below touch; shorter input or a wrong
            // signature is rejected before any field is read.
            if ( roh.Length < 36 || !roh[ ..4 ].SequenceEqual( CabKonstanten.Signatur ) )
                throw new InvalidDataException( $"Kabinett {k + 1} ist keine CAB-Datei: die Signatur 'MSCF' fehlt." );

            var coffFiles   = BinaryPrimitives.ReadUInt32LittleEndian( roh[ 16.. ] );
            var stromzahl   = BinaryPrimitives.ReadUInt16LittleEndian( roh[ 26.. ] );
            var dateizahl   = BinaryPrimitives.ReadUInt16LittleEndian( roh[ 28.. ] );
            var kopfflags   = BinaryPrimitives.ReadUInt16LittleEndian( roh[ 30.. ] );

            // Flag 0x0001 means a previous cabinet exists, 0x0002 a next one, and 0x0004 that
            // reserve fields are present.
            var hatVorlauf     = ( kopfflags & 0x0001 ) != 0;
            var hatNachlauf    = ( kopfflags & 0x0002 ) != 0;
            // A lone cabinet that belongs to a set would yield cut-off data for the continued
            // files, so it is refused outright.
            if ( kabinette.Count == 1 && ( hatVorlauf | hatNachlauf ) )
                throw new NotSupportedException(
                    "Das CAB ist Teil eines mehrteiligen Satzes (einer Kette), aber die uebrigen Kabinette liegen nicht vor. "
                    + "Eine geratene Ausgabe saehe vollstaendig aus und waere es nicht." );
            // With no streams collected yet, the offset computed below would be -1.
            if ( hatVorlauf && stroeme.Count == 0 )
                throw new InvalidDataException( $"Kabinett {k + 1} nennt ein voriges, ist aber das erste der Kette." );
            if ( stromzahl == 0 || dateizahl == 0 )
                throw new InvalidDataException( $"Kabinett {k + 1} nennt keine Ordner-Stroeme oder keine Dateien." );

            var zeiger = 36;   // hinter dem festen Kabinettkopf
            var zusatzJeOrdner = 0;
            var zusatzHier = 0;
            // The reserve block consists of a 2-byte header reserve length, 1 byte of reserve per
            // folder and 1 byte of reserve per data block, followed by the header reserve itself,
            // which is skipped.
            if ( ( kopfflags & 0x0004 ) != 0 )
            {
                Brauche( roh, zeiger, 4 );
                var zusatzlaenge = BinaryPrimitives.ReadUInt16LittleEndian( roh[ zeiger.. ] );
                zusatzJeOrdner  = roh[ zeiger + 2 ];
                zusatzHier      = roh[ zeiger + 3 ];
                zeiger          += 4;
                Brauche( roh, zeiger, zusatzlaenge );
                zeiger += zusatzlaenge;
            }

            // Archiv keeps a single per-block reserve value for every block of every folder, so
            // all cabinets have to agree on it.
            if ( k == 0 )
                zusatzJeBlock = zusatzHier;
            else if ( zusatzHier != zusatzJeBlock )
                throw new NotSupportedException(
                    $"Kabinett {k + 1} nennt {zusatzHier} Zusatzbytes je Datenblock, das erste "
                    + $"aber {zusatzJeBlock}. Wechselnde Zusatzfelder werden nicht gelesen." );

            // The order matters: the previous-cabinet names come before the next-cabinet names,
            // and both lie between the header and the CFFOLDER entries.
            if ( hatVorlauf )
            {
                UeberspringeName( roh, ref zeiger );   // Vorangehender Kabinettname
                UeberspringeName( roh, ref zeiger );   // Vorangehender Datentraegername
            }
            if ( hatNachlauf )
            {
                UeberspringeName( roh, ref zeiger );   // Kabinettnachlauf
                UeberspringeName( roh, ref zeiger );   // Datentraegernachlauf
            }

            // Setzt das Kabinett einen Strom des vorigen fort, ist sein erster CFFOLDER der
            // letzte Strom der Kette; die uebrigen kommen dahinter.
            var offset  = hatVorlauf ? stroeme.Count - 1 : stroeme.Count;

            for ( var i = 0; i < stromzahl; i++ )
            {
                Brauche( roh, zeiger, 8 );
                var dataoffset  = BinaryPrimitives.ReadUInt32LittleEndian( roh[ zeiger.. ] );
                var blockzahl   = BinaryPrimitives.ReadUInt16LittleEndian( roh[ ( zeiger + 4 ).. ] );
                var typ         = BinaryPrimitives.ReadUInt16LittleEndian( roh[ ( zeiger + 6 ).. ] );
                // Each CFFOLDER entry is 8 bytes plus the per-folder reserve.
                zeiger          += 8 + zusatzJeOrdner;

                if ( dataoffset > roh.Length )
                    throw new InvalidDataException( "Ein Ordner-Strom zeigt hinter das Ende der Datei." );

                // A continuing first folder only adds a piece and no type, so typen keeps exactly
                // one entry per stream.
                if ( i == 0 && hatVorlauf )
                    // Die Bloecke gehoeren zum letzten Strom des vorigen Kabinetts.
                    stroeme[ offset ].Add( (k, dataoffset, blockzahl) );
                else
                {
                    stroeme.Add( [ ( k, dataoffset, blockzahl ) ] );
                    typen.Add( typ );
                }
            }

            // Die CFFILE-Eintraege beginnen bei coffFiles.
            zeiger = (int)Math.Min( coffFiles, int.MaxValue );
            // Each CFFILE entry is 16 fixed bytes plus a zero-terminated name; 17 bytes is the
            // minimum, for an empty name with its terminator.
            for ( var i = 0; i < dateizahl; i++ )
            {
                Brauche( roh, zeiger, 17 );
                var dateigroesse    = BinaryPrimitives.ReadUInt32LittleEndian( roh[ zeiger.. ] );
                var ordnerversatz   = BinaryPrimitives.ReadUInt32LittleEndian( roh[ ( zeiger + 4 ).. ] );
                var ordnernummer    = BinaryPrimitives.ReadUInt16LittleEndian( roh[ ( zeiger + 8 ).. ] );
                var datum           = BinaryPrimitives.ReadUInt16LittleEndian( roh[ ( zeiger + 10 ).. ] );
                var zeit            = BinaryPrimitives.ReadUInt16LittleEndian( roh[ ( zeiger + 12 ).. ] );
                var attribute       = BinaryPrimitives.ReadUInt16LittleEndian( roh[ ( zeiger + 14 ).. ] );

                // 0xFFFD und 0xFFFF: aus dem vorigen Kabinett fortgesetzt, also der erste Strom hier;
                // 0xFFFE: ins naechste Kabinett fortgesetzt, also der letzte Strom.
                int strom;
                if ( ordnernummer is 0xFFFD or 0xFFFF )
                    strom = offset;
                else if ( ordnernummer == 0xFFFE )
                    strom = stroeme.Count - 1;
                else if ( ordnernummer < stromzahl )
                    strom = offset + ordnernummer;
                else
                    throw new InvalidDataException( $"Die Datei verweist auf den Ordner-Strom {ordnernummer}, den es nicht gibt." );

                // This guards the typen[strom] lookup below against any index outside the streams
                // gathered so far.
                if ( strom < 0 || strom >= stroeme.Count )
                    throw new InvalidDataException( "Die Datei verweist auf einen Ordner-Strom ausserhalb der Kette." );
                // The returned length counts the terminator, so the pointer lands exactly on the
                // next CFFILE entry.
                var name        = LiesNamen( roh, zeiger + 16, attribute, out var laenge );
                zeiger          += 16 + laenge;

                // Ein Eintrag, der in zwei Kabinetten steht, wird nur einmal aufgenommen.
                if (gesehen.Add((strom, ordnerversatz, name)))
                    eintraege.Add(new CabEintrag(name, dateigroesse, CabKonstanten.AusDosZeit(datum, zeit), attribute, CabKonstanten.BenenneKompression(typen[strom]), strom, ordnerversatz));
            }
        }

        // stroeme and typen are parallel lists, and index i in both is the same OrdnerNummer
        // stored in the entries.
        var ordner = new List<Ordnerstrom>(stroeme.Count);
        for (var i = 0; i < stroeme.Count; i++) ordner.Add(new Ordnerstrom(stroeme[i], typen[i]));
        return new Archiv(eintraege, ordner, zusatzJeBlock, kabinette);
    }
}
