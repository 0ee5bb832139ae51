/*
 * Turns an archive volume file name into a scheme, base name, sequence number and digit width, and
 * turns that record back into names. TryLies tests the name patterns in a fixed order and returns
 * false when none fits. Baue takes a record from TryLies and builds the name for any other number,
 * so one parsed volume is enough to list its siblings. The last part of a split ZIP has no number,
 * so ZipLetzterTeil builds that name separately.
 */
using System;
using System.Globalization;
using System.IO;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Liest den Namen, unter dem ein Archiv als solches erkenntlich ist.
/// <para>Gelesen wird der <b>Name</b> ── nicht der Inhalt.</para>
/// </summary>
public static class ArchiveVolumeNaming
{
    /// <summary>
    /// Liest den Namen eines Teils.
    /// </summary>
    public static bool TryLies(string dateiname, out ArchiveVolumeName teil)
    {
        ArgumentNullException.ThrowIfNull( dateiname, nameof( dateiname ) );
        // Only the file name is tested, so dots in folder names cannot match a pattern.
        string name = Path.GetFileName( dateiname );
        teil = default;
        if ( name.EndsWith( ".rar", StringComparison.OrdinalIgnoreCase ) )
        {
            string basis = name[..^4];
            int punkt = basis.LastIndexOf( '.' );
            // Example: Daten.part01.rar gives basis Daten.part01, punkt 5, the four characters
            // part after it and the digits 01, so the result is RarPart with base Daten, number 1
            // and width 2.
            if ( punkt > 0 && basis.Length >= punkt + 6 && basis.AsSpan( punkt + 1, 4 ).Equals( "part", StringComparison.OrdinalIgnoreCase ) )
            {
                string ziffern = basis[ ( punkt + 5 ).. ];
                if ( SindZiffern( ziffern.AsSpan() ) && int.TryParse( ziffern, NumberStyles.None, CultureInfo.InvariantCulture, out int nr ) && nr >= 1 )
                {
                    teil = new ArchiveVolumeName( ArchiveVolumeScheme.RarPart, basis[ ..punkt ], nr, ziffern.Length );
                    return true;
                }
            }
            // Die alte Stufe — erkennen, mehr nicht.
            teil = new ArchiveVolumeName( ArchiveVolumeScheme.RarOld, basis, 1, 0 );
            // Any other .rar name is volume 1 of the old scheme and returns true, including a part
            // name whose digits are zero or do not parse.
            return true;
       }
       // E.r00, E.r01 … hinter einem E.rar.
        if ( name.Length >= 4 && ( name[ ^3 ] is 'R' or 'r' ) && name[ ^4 ] == '.' && SindZiffern( name.AsSpan( ^2.. ) ) )
        {
            int nummer = int.Parse( name[ ^2.. ], NumberStyles.None, CultureInfo.InvariantCulture );
            // E.rar is volume 1, so E.r00 becomes number 2 and E.r05 becomes number 7; Baue
            // subtracts 2 again. The digit check above means int.Parse cannot fail here.
            teil = new ArchiveVolumeName( ArchiveVolumeScheme.RarOld, name[ ..^4 ], nummer + 2, 2 );
            return true;
        }
        // ZIP zerschneidet den Strom der Laenge nach: E.z01, E.z02 … und zuletzt E.zip.
        if ( name.Length >= 4 && ( name[ ^3 ] is 'Z' or 'z' ) && name[ ^4 ] == '.' && SindZiffern( name.AsSpan( ^2.. ) ) )
        {
            int nummer = int.Parse( name[ ^2.. ], NumberStyles.None, CultureInfo.InvariantCulture );
            // E.z00 is rejected here and falls through, and the later checks reject it too, since
            // z00 is not all digits.
            if ( nummer >= 1 )
            {
                teil = new ArchiveVolumeName( ArchiveVolumeScheme.ZipSplit, name[ ..^4 ], nummer, 2 );
                return true;
            }
        }
        if ( name.EndsWith( ".cab", StringComparison.OrdinalIgnoreCase ) )
        {
            string basis = name[ ..^4 ];
            int stellen = basis.Length;
            while ( stellen > 0 && basis[ stellen - 1 ] is >= '0' and <= '9' )
                stellen--;
            string ziffern = basis[ stellen.. ];
            // Example: Daten12.cab gives stellen 5 and digits 12, so base Daten, number 12, width
            // 2. The check stellen > 0 rejects names made only of digits.
            if ( ziffern.Length > 0 && stellen > 0 && int.TryParse( ziffern, NumberStyles.None, CultureInfo.InvariantCulture, out int nummer ) && nummer >= 1 )
            {
                teil = new ArchiveVolumeName( ArchiveVolumeScheme.CabChain, basis[ ..stellen ], nummer, ziffern.Length );
                return true;
            }
        }
        // Alles andere — .001, .002 … ── ist ein in Teile zerschnittener Strom.
        int endung = name.LastIndexOf( '.' );
        if ( endung > 0 )
        {
            string zahl = name[ ( endung + 1 ).. ];
            // At least three digits are needed, so Daten.001 gives base Daten, number 1, width 3.
            // A value too large for int fails TryParse, and the name is not a volume.
            if ( zahl.Length >= 3 && SindZiffern( zahl.AsSpan() ) && int.TryParse( zahl, NumberStyles.None, CultureInfo.InvariantCulture, out int stueck ) && stueck >= 1 )
            {
                teil = new ArchiveVolumeName( ArchiveVolumeScheme.NumericSplit, name[ ..endung ], stueck, zahl.Length );
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Baut den Namen der Nummer <paramref name="nummer" /> dieses Verbundes hier.
    /// </summary>
    public static string Baue(ArchiveVolumeName teil, int nummer)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan( nummer, 1, nameof( nummer ) );
        // Reverses TryLies for each scheme. For RarOld, number 1 is the .rar file and number n is
        // .r followed by n minus 2, so 2 gives .r00. ZipSplit and RarOld always use two digits.
        return teil.Scheme switch
        {
            ArchiveVolumeScheme.NumericSplit => teil.Basis + "." + Ziffern( nummer, teil.Stellen ),
            ArchiveVolumeScheme.ZipSplit => teil.Basis + ".z" + Ziffern( nummer, 2 ),
            ArchiveVolumeScheme.RarPart => teil.Basis + ".part" + Ziffern( nummer, teil.Stellen ) + ".rar",
            ArchiveVolumeScheme.RarOld => nummer == 1 ? teil.Basis + ".rar" : teil.Basis + ".r" + Ziffern( nummer - 2, 2 ),
            ArchiveVolumeScheme.CabChain => teil.Basis + Ziffern( nummer, teil.Stellen ) + ".cab",
            _ => throw new NotSupportedException( "Ohne erkanntes Teilmuster laesst sich kein Teilname bauen." )
        };
    }

    /// <summary>
    /// Der Name des letzten Teils eines zerschnittenen ZIP — <c>Daten.zip</c> steht in keiner Zahlenreihe.
    /// </summary>
    public static string ZipLetzterTeil(ArchiveVolumeName teil)
    {
        return teil.Basis + ".zip";
    }

    private static string Ziffern(int wert, int stellen)
    {
        // Padding only widens the number, so 1000 with width 3 stays 1000, and a width below 1
        // counts as 1.
        return wert.ToString( CultureInfo.InvariantCulture ).PadLeft( Math.Max( stellen, 1 ), '0' );
    }

    // Nur die ASCII-Ziffern 0 bis 9.
    private static bool SindZiffern(ReadOnlySpan<char> s)
    {
        if ( s.Length == 0 )
            return false;
        foreach ( char c in s )
            if ( c is < '0' or > '9' )
                return false;
        return true;
    }
}
