using System;
using System.Collections.Generic;
using System.IO;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Eine Folge von Archiv-Teilen, wie sie auf dem Datentraeger liegen.
/// </summary>
public sealed class ArchiveVolumeSet
{
    private byte[] _zusammen;

    private ArchiveVolumeSet(string name, ArchiveVolumeScheme scheme, IReadOnlyList<byte[]> parts)
    {
        Name = name;
        Scheme = scheme;
        Parts = parts;
    }

    /// <summary>
    /// Der Name, unter dem der Verbund begegnet.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Die erkannte Zerschneidweise; <see cref="ArchiveVolumeScheme.None" /> ist ein einzelnes, nicht in Teile zerschnittenes Archiv.
    /// </summary>
    public ArchiveVolumeScheme Scheme { get; }

    /// <summary>
    /// Die Teile in Folgennummer — mindestens einer.
    /// </summary>
    public IReadOnlyList<byte[]> Parts { get; }

    /// <summary>
    /// <see langword="true" />, wenn der Verbund aus mehreren Teilen besteht — und sich also ohne Zusammenfuehren nicht als Archiv lesen laesst.
    /// </summary>
    public bool IsMultiPart
    {
        get => Parts.Count > 1;
    }

    /// <summary>
    /// Die Teile hintereinander als ein einziger Strom; beim ersten Zugriff gebildet und danach behalten.
    /// </summary>
    public byte[] Combined
    {
        get
        {
            if ( _zusammen is not null )
                return _zusammen;
            if ( Parts.Count == 1 )
                return _zusammen = Parts[ 0 ];
            // The sum is kept in a long so that many parts cannot overflow int before the size
            // check.
            long gesamt = 0;
            foreach ( byte[] teil in Parts )
                gesamt += teil.Length;
            if ( gesamt > Array.MaxLength )
                throw new InvalidDataException( $"Der Verbund ist mit {gesamt} Bytes zu gross, um ihn am Stueck im Speicher zu halten." );
            var ergebnis = new byte[ gesamt ];
            int stelle = 0;
            foreach ( byte[] teil in Parts )
            {
                teil.CopyTo( ergebnis, stelle );
                stelle += teil.Length;
            }
            return _zusammen = ergebnis;
        }
    }

    /// <summary>
    /// Stellt die Teile gegebener Reihenfolge zusammen. Mindestens ein Teil muss dabei sein — ein Verbund ohne Teil ist keiner.
    /// </summary>
    public static ArchiveVolumeSet FromParts(string name, ArchiveVolumeScheme scheme, IReadOnlyList<byte[]> parts)
    {
        ArgumentNullException.ThrowIfNull( name, nameof( name ) );
        ArgumentNullException.ThrowIfNull( parts, nameof( parts ) );
        if ( parts.Count == 0 )
            throw new ArgumentException( "Ein Verbund braucht mindestens einen Teil.", nameof( parts ) );
        return new ArchiveVolumeSet( name, scheme, parts );
    }

    /// <summary>
    /// Der Verbund mit einem einzigen Teil — das normale, ununterteilte Archiv.
    /// </summary>
    public static ArchiveVolumeSet FromSingle(byte[] daten, string name = default)
    {
        ArgumentNullException.ThrowIfNull( daten, nameof( daten ) );
        // A missing name becomes the empty string.
        return new ArchiveVolumeSet( name ?? string.Empty, ArchiveVolumeScheme.None, new[] { daten } );
    }

    /// <summary>
    /// Liest den Verbund, dem die Datei unter <paramref name="pfad" /> angehoert — den ersten Teil oder einen Teil dahinter, in jeder der bekannten Zerschneidweisen ── und sammelt
    /// die uebrigen Teile aus demselben Ordner ein.
    /// <para>
    /// Eine <b>Luecke</b> im Verbund ist ein Fehler. Liegt kein zweiter Teil daneben, wird die Datei als einzelnes Archiv gelesen.
    /// </para>
    /// </summary>
    public static ArchiveVolumeSet FromFile(string pfad)
    {
        ArgumentNullException.ThrowIfNull( pfad, nameof( pfad ) );
        if ( !File.Exists( pfad ) )
            throw new FileNotFoundException( $"Die Datei {pfad} gibt es nicht.", pfad );
        // GetDirectoryName gives null for a root path, and the current folder is used then.
        string ordner = Path.GetDirectoryName( Path.GetFullPath( pfad ) ) ?? ".";
        string name = Path.GetFileName( pfad );
        // Ein zerschnittenes ZIP heisst vorne E.z01, E.z02 … — nur der letzte Teil traegt die Endung .zip.
        if ( name.EndsWith( ".zip", StringComparison.OrdinalIgnoreCase ) )
        {
            // This has to run before TryLies, which does not read a .zip name as a part. If E.z01
            // lies beside it, the whole split ZIP is gathered from E.z01 on.
            string basis = name[ ..^4 ];
            var schema = new ArchiveVolumeName( ArchiveVolumeScheme.ZipSplit, basis, 1, 2 );
            return File.Exists( Path.Combine( ordner, ArchiveVolumeNaming.Baue( schema, 1 ) ) ) ? Sammle( ordner, schema ) : Einzeln( pfad );
        }
        if ( !ArchiveVolumeNaming.TryLies( name, out ArchiveVolumeName treffer ) )
            return Einzeln( pfad );
        // Ohne einen zweiten Teil ist der Name zwar im Schema, die Datei aber ein einzelnes Archiv.
        var ab1 = treffer with { Nummer = 1 };
        // Gathering always starts at part 1, whichever part was named. For these schemes part 2
        // must exist, otherwise the file is read on its own.
        if ( ab1.Scheme is ArchiveVolumeScheme.NumericSplit or ArchiveVolumeScheme.RarPart or ArchiveVolumeScheme.CabChain
            && !File.Exists( Path.Combine( ordner, ArchiveVolumeNaming.Baue( ab1, 2 ) ) ) )
            return Einzeln( pfad );
        // Ein ZIP-Teil ohne den abschliessenden .zip-Teil wird einzeln gelesen.
        if ( ab1.Scheme == ArchiveVolumeScheme.ZipSplit && !File.Exists( Path.Combine( ordner, ArchiveVolumeNaming.ZipLetzterTeil( ab1 ) ) ) )
            return Einzeln( pfad );
        return Sammle( ordner, ab1 );
    }

    /// <summary>
    /// Schneidet <paramref name="daten" /> in Teile der Hoechstgroesse <paramref name="teilgroesse" />; der letzte Teil ist der, der dabei uebrig bleibt. Ohne Bytes liefert die Folge <b>einen</b> leeren Teil.
    /// </summary>
    public static IReadOnlyList<byte[]> Split(byte[] daten, int teilgroesse)
    {
        ArgumentNullException.ThrowIfNull( daten, nameof( daten ) );
        ArgumentOutOfRangeException.ThrowIfLessThan( teilgroesse, 1, nameof( teilgroesse ) );
        if ( daten.Length == 0 )
            return new[] { Array.Empty<byte>() };
        // The capacity is the rounded-up quotient: 10 bytes at size 4 give three parts of 4, 4 and
        // 2 bytes.
        var teile = new List<byte[]>( ( daten.Length + teilgroesse - 1 ) / teilgroesse );
        for ( int stelle = 0; stelle < daten.Length; stelle += teilgroesse )
        {
            int laenge = Math.Min( teilgroesse, daten.Length - stelle );
            // Each part is a copy, so changing a part leaves daten untouched.
            teile.Add( daten.AsSpan( stelle, laenge ).ToArray() );
        }
        return teile;
    }

    private static ArchiveVolumeSet Einzeln(string pfad)
    {
        return new ArchiveVolumeSet( Path.GetFileName( pfad ), ArchiveVolumeScheme.None, new[] { File.ReadAllBytes( pfad ) } );
    }

    private static ArchiveVolumeSet Sammle(string ordner, ArchiveVolumeName kopf)
    {
        var teile = new List<byte[]>();
        // Parts are read in order from 1 until the first number that has no file.
        int nummer = 1;
        for ( ; ; )
        {
            string pfad = Path.Combine( ordner, ArchiveVolumeNaming.Baue( kopf, nummer ) );
            if ( File.Exists( pfad ) )
            {
                teile.Add( File.ReadAllBytes( pfad ) );
                nummer++;
                continue;
            }
            // Ein zerschnittenes ZIP schliesst mit dem .zip-Teil.
            if ( kopf.Scheme == ArchiveVolumeScheme.ZipSplit )
            {
                string letzter = Path.Combine( ordner, ArchiveVolumeNaming.ZipLetzterTeil( kopf ) );
                // The .zip part closes the set only after at least one numbered part, and it
                // always comes last.
                if ( teile.Count > 0 && File.Exists( letzter ) )
                {
                    teile.Add( File.ReadAllBytes( letzter ) );
                    break;
                }
            }
            // If nothing has been read, the first part itself is missing.
            if ( teile.Count == 0 )
                throw new InvalidDataException( $"Der Teil {Path.GetFileName( pfad )} fehlt — der Verbund ist unvollstaendig." );
            // Gibt es den naechsten Teil, hat der Verbund eine Luecke — und eine Luecke ist ein Fehler.
            string naechster = Path.Combine( ordner, ArchiveVolumeNaming.Baue( kopf, nummer + 1 ) );
            if ( File.Exists( naechster ) )
                throw new InvalidDataException( $"Der Teil {Path.GetFileName( pfad )} fehlt, aber {Path.GetFileName( naechster )} gibt es — der Verbund hat eine Luecke." );
            break;
        }
        // This is the name of the whole set: "Daten.7z" for Daten.7z.001, and the basis plus .rar
        // for both RAR schemes.
        string name = kopf.Scheme switch
        {
            ArchiveVolumeScheme.NumericSplit => kopf.Basis,
            ArchiveVolumeScheme.ZipSplit => kopf.Basis + ".zip",
            ArchiveVolumeScheme.CabChain => kopf.Basis + ".cab",
            _ => kopf.Basis + ".rar"
        };
        return new ArchiveVolumeSet( name, kopf.Scheme, teile );
    }
}
