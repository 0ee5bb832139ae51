/*
 * Turns the body of an ICC tone-curve tag into an immutable object and evaluates it on the range 0
 * to 1. Parse reads the four-byte ASCII type signature and hands the span to ParseCurve or
 * ParseParametric. Those read big-endian fields and pick one of four kinds: identity (curv count
 * 0), gamma (count 1, unsigned 8.8), table (count 16-bit entries), or parametric (1, 3, 4, 5 or 7
 * s15.16 values for function types 0 to 4). Evaluate clamps its input and switches on the kind,
 * and EvaluateInverse bisects over Evaluate.
 */
using System;
using System.Text;

namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// Eine Tonwertkurve aus einem <c>curv</c>- oder <c>para</c>-Tag, bereits normalisiert auf
/// den Bereich 0 bis 1. Sie wird zum Entkodieren der trc-Tags geparst und ausgewertet.
/// </summary>
/// <remarks>
/// Der Vorwaerts-Durchlauf fuehrt vom Geraetewert zur Verbindungsfarbe; die
/// Rueckwaerts-Auswertung arbeitet im anderen Sinn und ist eine Naeherungsloesung.
/// </remarks>
public sealed class IccToneCurve
{
    /// <summary>
    /// The kind decides which field Evaluate reads: _gamma only for Gamma, _parameters only for
    /// Parametric, _table only for Table; the unused ones hold empty arrays or 0.
    /// </summary>
    private readonly Kind _kind;
    private readonly double _gamma;
    private readonly double []? _parameters;
    private readonly ushort []? _table;

    /// <summary>Erzeugt eine Tonwertkurve aus einer Tabelle.</summary>
    internal static IccToneCurve FromTable( ushort [] table )
    {
        ArgumentNullException.ThrowIfNull( table );
        // An empty array is refused; a single entry is not kept as a table but becomes gamma 1, so
        // Evaluate then returns x unchanged.
        if ( table.Length == 0 )
        {
            throw new ArgumentException( "Die Tabelle darf nicht leer sein.", nameof( table ) );
        }

        // Eine Tabelle der Laenge 1 wird als Gamma 1 behandelt.
        return table.Length == 1
            ? new IccToneCurve( Kind.Gamma, 1d, [], [] )
            : new IccToneCurve( Kind.Table, 0d, [], table );
    }

    private IccToneCurve( Kind kind, double gamma, double []? parameters, ushort []? table )
    {
        _kind = kind;
        _gamma = gamma;
        _parameters = parameters;
        _table = table;
    }

    /// <summary>
    /// Entkodiert eine Tonwertkurve aus dem Inhalt eines trc-Tags. Unbekannte Typ-Signaturen
    /// werden mit <see cref="System.IO.InvalidDataException"/> abgewiesen.
    /// </summary>
    public static IccToneCurve Parse( ReadOnlySpan<byte> tag )
    {
        // Eight bytes cover the type signature and the four reserved bytes that come before every
        // type-specific field at offset 8.
        if ( tag.Length < 8 )
        {
            throw new System.IO.InvalidDataException( "Tonwertkurve: der Tag ist zu kurz fuer eine Typ-Signatur." );
        }

        var signature = Encoding.ASCII.GetString( tag.Slice( 0, 4 ) );
        return signature switch
        {
            "curv" => ParseCurve( tag ),
            "para" => ParseParametric( tag ),
            _ => throw new System.IO.InvalidDataException( "Tonwertkurve: unbekannter Typ '" + signature + "'." )
        };
    }

    /// <summary>Auswertung im Vorwaerts-Durchlauf: Geraetewert -&gt; Verbindungsfarbe.</summary>
    public double Evaluate( double x )
    {
        // Because of the clamp, out-of-range input gives the end values, e.g. Evaluate(1.3) equals
        // Evaluate(1).
        x = Math.Clamp( x, 0d, 1d );
        return _kind switch
        {
            Kind.Identity => x,
            Kind.Gamma => Math.Pow( x, _gamma ),
            Kind.Table => EvaluateTable( x ),
            Kind.Parametric => EvaluateParametric( x ),
            _ => x
        };
    }

    /// <summary>
    /// Auswertung im Rueckwaerts-Durchlauf: Verbindungsfarbe -&gt; Geraetewert.
    /// Naeherungsloesung ueber eine Binaersuche, die eine monotone Kurve voraussetzt.
    /// </summary>
    public double EvaluateInverse( double y )
    {
        y = Math.Clamp( y, 0d, 1d );
        if ( _kind == Kind.Identity )
        {
            return y;
        }

        // Sixty halvings shrink the interval from 1 to 2^-60, finer than double spacing near 1.
        // For a non-decreasing curve this converges on the smallest x with Evaluate(x) >= y, so a
        // flat stretch yields its lower end. Example: gamma 2.2 and y 0.25 give about 0.533.
        double low = 0d;
        double high = 1d;
        const int Iterations = 60;
        for ( int index = 0; index < Iterations; index++ )
        {
            var mid = ( low + high ) * 0.5d;
            if ( Evaluate( mid ) < y )
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        return ( low + high ) * 0.5d;
    }

    private double EvaluateTable( double x )
    {
        var table = _table!;
        var steps = table.Length - 1;
        // Example: five entries give steps 4; x 0.3 gives position 1.2, so the result lies 20 % of
        // the way from table[1] to table[2], divided by 65535. Only x = 1 reaches index >= steps,
        // which keeps table[index + 1] inside the array.
        var position = x * steps;
        var index = (int)Math.Floor( position );
        if ( index >= steps )
        {
            return table [ steps ] / 65535d;
        }

        var fraction = position - index;
        var start = table [ index ] / 65535d;
        var end = table [ index + 1 ] / 65535d;
        return start + ( end - start ) * fraction;
    }

    private double EvaluateParametric( double x )
    {
        var p = _parameters!;
        var g = p [ 0 ];
        // The parameter count was fixed by ParseParametric from the function type, so the length
        // selects the formula. For counts 3 and 4 the break point is -b/a, where a*x+b reaches
        // zero; counts 5 and 7 use the stored threshold p[4] instead.
        switch ( p.Length )
        {
            case 1:
                return Math.Pow( x, g );
            case 3:
            {
                var a1 = p [ 1 ];
                var b1 = p [ 2 ];
                return x >= -b1 / a1 ? Math.Pow( a1 * x + b1, g ) : 0d;
            }
            case 4:
            {
                var a1 = p [ 1 ];
                var b1 = p [ 2 ];
                var c1 = p [ 3 ];
                return x >= -b1 / a1 ? Math.Pow( a1 * x + b1, g ) + c1 : c1;
            }
            case 5:
            {
                var a1 = p [ 1 ];
                var b1 = p [ 2 ];
                var c1 = p [ 3 ];
                var threshold = p [ 4 ];
                return x >= threshold ? Math.Pow( a1 * x + b1, g ) : c1 * x;
            }
            case 7:
            {
                var a1 = p [ 1 ];
                var b1 = p [ 2 ];
                var c1 = p [ 3 ];
                var threshold = p [ 4 ];
                var d1 = p [ 5 ];
                var e1 = p [ 6 ];
                return x >= threshold ? Math.Pow( a1 * x + b1, g ) + d1 : c1 * x + e1;
            }
            default:
                return x;
        }
    }

    private static IccToneCurve ParseCurve( ReadOnlySpan<byte> tag )
    {
        if ( tag.Length < 12 )
        {
            throw new System.IO.InvalidDataException( "curv: der Tag ist zu kurz fuer die Anzahl." );
        }

        // Count 1 reads a u8.8 gamma: bytes 0x02 0x33 are 563, and 563 / 256 is about 2.199.
        var count = ReadUInt32( tag, 8 );
        if ( count == 0u )
        {
            return new IccToneCurve( Kind.Identity, 0d, Array.Empty<double>(), Array.Empty<ushort>() );
        }

        if ( count == 1u )
        {
            if ( tag.Length < 14 )
            {
                throw new System.IO.InvalidDataException( "curv: der Gamma-Wert fehlt." );
            }

            var gamma = ReadUInt16( tag, 12 ) / 256d;
            return new IccToneCurve( Kind.Gamma, gamma, [], [] );
        }

        // The size check is done in long arithmetic so a count near 2^32 cannot overflow. It runs
        // before the array is allocated, so an oversized count throws instead of allocating.
        if ( ( 12L + count * 2L ) > tag.Length )
        {
            throw new System.IO.InvalidDataException( $"curv: die Tabelle mit {count} Eintraegen reicht ueber den Tag hinaus." );
        }

        var table = new ushort [ count ];
        for ( long index = 0L; index < count; index++ )
        {
            table [ index ] = ReadUInt16( tag, 12 + (int)( index * 2L ) );
        }

        return new IccToneCurve( Kind.Table, 0d, [], table );
    }

    private static IccToneCurve ParseParametric( ReadOnlySpan<byte> tag )
    {
        if ( tag.Length < 12 )
        {
            throw new System.IO.InvalidDataException( "para: der Tag ist zu kurz fuer den Funktionstyp." );
        }

        // The function type is a u16 at offset 8, and parameters start at 12 with four bytes each;
        // type 4 therefore needs 12 + 7 * 4 = 40 bytes.
        var functionType = ReadUInt16( tag, 8 );
        var parameterCount = functionType switch
        {
            0 => 1,
            1 => 3,
            2 => 4,
            3 => 5,
            4 => 7,
            _ => throw new System.IO.InvalidDataException( $"para: unbekannter Funktionstyp {functionType}." ),
        };

        if ( ( 12L + parameterCount * 4L ) > tag.Length )
        {
            throw new System.IO.InvalidDataException( $"para: Funktionstyp {functionType} braucht {parameterCount} Parameter, der Tag ist zu kurz." );
        }

        var parameters = new double [ parameterCount ];
        for ( int index = 0; index < parameterCount; index++ )
        {
            parameters [ index ] = ReadS15Fixed16( tag, 12 + index * 4 );
        }

        var gamma = parameters [ 0 ];
        // A zero g is refused. A zero a for types 1 and 2 is refused because EvaluateParametric
        // divides by it to find the break point -b/a.
        if ( gamma == 0d )
        {
            throw new System.IO.InvalidDataException( "para: der Exponent g ist null." );
        }

        if ( functionType is 1 or 2 && parameters [ 1 ] == 0d )
        {
            throw new System.IO.InvalidDataException( "para: der Koeffizient a ist null." );
        }

        return new IccToneCurve( Kind.Parametric, 0d, parameters, [] );
    }

    private static uint ReadUInt32( ReadOnlySpan<byte> data, int offset ) =>
        ( (uint)data [ offset ] << 24 ) | ( (uint)data [ offset + 1 ] << 16 ) | ( (uint)data [ offset + 2 ] << 8 ) | data [ offset + 3 ];

    /// <summary>
    /// Both readers take the most significant byte first, as ICC data is big-endian.
    /// </summary>
    private static ushort ReadUInt16( ReadOnlySpan<byte> data, int offset ) =>
        (ushort)( ( data [ offset ] << 8 ) | data [ offset + 1 ] );

    private static double ReadS15Fixed16( ReadOnlySpan<byte> data, int offset )
    {
        // Shifting into an int keeps the sign, so 0xFFFF0000 reads as -1.0, while 0x00023333 reads
        // as about 2.2.
        var raw = ( data [ offset ] << 24 ) | ( data [ offset + 1 ] << 16 ) | ( data [ offset + 2 ] << 8 ) | data [ offset + 3 ];
        return raw / 65536d;
    }

    private enum Kind
    {
        Identity,
        Gamma,
        Table,
        Parametric
    }
}
