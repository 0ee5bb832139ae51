using System;
using System.Collections.Generic;

namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// Erzeugt in <strong>reinem C#</strong> gueltige ICC-Profile (Version 2.4): sRGB, Display P3, Adobe RGB
/// (1998), Apple RGB, ColorMatch RGB, ProPhoto RGB, Wide Gamut RGB, Graustufen und ein
/// naeherungsweises Ersatz-Profil fuer CMYK.
/// </summary>
/// <remarks>
/// <para>
/// Die Matrix-TRC-Profile (sRGB, Display P3, Adobe RGB, Apple RGB, ColorMatch, ProPhoto, Wide
/// Gamut) werden aus den Primaerfarbvalenzen und einer einfachen Gammakurve aufgebaut.
/// </para>
/// <para>
/// Das CMYK-Profil ist <strong>naeherungsweise</strong>: der naive CMYK-&lt;-&gt;-RGB-Zusammenhang
/// mit einfacher Schwarzextraktion ersetzt keine echten Druckerdaten und bleibt damit bewusst
/// ungenau.
/// </para>
/// </remarks>
public static class IccStandardProfiles
{
    // -- Die sRGB-Primaerfarbvalenzen. -------------------------------------------------

    /// <summary>sRGB ≈ XYZ (0.436066, 0.222488, 0.013916).</summary>
    private static readonly double[] SrgbRedXyz = [ 0.436066, 0.222488, 0.013916 ];

    /// <summary>sRGB ≈ XYZ (0.385147, 0.716873, 0.097076).</summary>
    private static readonly double[] SrgbGreenXyz = [ 0.385147, 0.716873, 0.097076 ];

    /// <summary>sRGB ≈ XYZ (0.143066, 0.060623, 0.714096).</summary>
    private static readonly double[] SrgbBlueXyz = [ 0.143066, 0.060623, 0.714096 ];

    /// <summary>sRGB: lineare RGB-&gt;XYZ-Matrix.</summary>
    private static readonly double[] SrgbToXyz =
    [
        SrgbRedXyz [ 0 ], SrgbGreenXyz [ 0 ], SrgbBlueXyz [ 0 ],
        SrgbRedXyz [ 1 ], SrgbGreenXyz [ 1 ], SrgbBlueXyz [ 1 ],
        SrgbRedXyz [ 2 ], SrgbGreenXyz [ 2 ], SrgbBlueXyz [ 2 ],
    ];

    /// <summary>sRGB: XYZ-&gt;lineare RGB-Matrix.</summary>
    private static readonly double[] XyzToSrgb = IccColor.InvertMatrix( SrgbToXyz );

    // -----------------------------------------------------------------------------------------
    // Matrix-TRC-Profile
    // -----------------------------------------------------------------------------------------

    /// <summary>
    /// Erzeugt ein sRGB-Profil in reinem C# (Matrix+TRC), ohne auf Platform-Profile
    /// zurueckzugreifen. Mit <c>cprt</c>-Tag und Gamma-2,2-Kurven.
    /// </summary>
    public static byte [] SRgb() => BuildMatrixTrcRgb();

    /// <summary>
    /// Ersatz-CMYK-Profil (Geraeteklasse <c>prtr</c>, PCS Lab) mit A2B0/A2B1 nach Lab und
    /// B2A0/B2A1 fuer naiven Lab-&gt;RGB-&gt;CMY-&gt;K ohne echten PCS-&gt;Printer-Link. Die
    /// Weissfarbe ist D50.
    /// </summary>
    public static byte [] Cmyk() => BuildCmykOutput();

    /// <summary>Display P3 (D65, gleiche Gamma-2,2-Transferkurve wie sRGB).</summary>
    public static byte [] DisplayP3() => BuildRgbFromChromaticities( "Display P3 (Wellavik built-in)", ( 0.680, 0.320 ), ( 0.265, 0.690 ), ( 0.150, 0.060 ), ( 0.3127, 0.3290 ), 2.2d );

    /// <summary>Adobe RGB (1998) (D65, γ2,2).</summary>
    public static byte [] AdobeRgb1998() => BuildRgbFromChromaticities( "Adobe RGB (1998) (Wellavik built-in)", ( 0.640, 0.330 ), ( 0.210, 0.710 ), ( 0.150, 0.060 ), ( 0.3127, 0.3290 ), 2.2d );

    /// <summary>Apple RGB (D65, γ1,8).</summary>
    public static byte [] AppleRgb() => BuildRgbFromChromaticities( "Apple RGB (Wellavik built-in)", ( 0.625, 0.340 ), ( 0.280, 0.595 ), ( 0.155, 0.070 ), ( 0.3127, 0.3290 ), 1.8d );

    /// <summary>ColorMatch RGB (D50, γ1,8).</summary>
    public static byte [] ColorMatchRgb() => BuildRgbFromChromaticities( "ColorMatch RGB (Wellavik built-in)", ( 0.630, 0.340 ), ( 0.295, 0.605 ), ( 0.150, 0.075 ), ( 0.3457, 0.3585 ), 1.8d );

    /// <summary>ProPhoto RGB (D50, γ1,8).</summary>
    public static byte [] ProPhotoRgb() => BuildRgbFromChromaticities( "ProPhoto RGB (Wellavik built-in)", ( 0.7347, 0.2653 ), ( 0.1596, 0.8404 ), ( 0.0366, 0.0001 ), ( 0.3457, 0.3585 ), 1.8d );

    /// <summary>Wide Gamut RGB (D50, γ2,2).</summary>
    public static byte [] WideGamutRgb() => BuildRgbFromChromaticities( "Wide Gamut RGB (Wellavik built-in)", ( 0.7347, 0.2653 ), ( 0.1152, 0.8264 ), ( 0.1566, 0.0177 ), ( 0.3457, 0.3585 ), 2.2d );

    /// <summary>Graustufen mit γ2,2 und D50-Weissfarbe (PCSXYZ); <c>desc</c>-Kennung „Wellavik built-in".</summary>
    public static byte [] Gray() => BuildGray( "Graustufen (Wellavik built-in)", 2.2d );

    // -----------------------------------------------------------------------------------------

    private static byte [] BuildMatrixTrcRgb()
    {
        var desc = TextDescription( "sRGB (Wellavik built-in)" );
        var license = TextDescription( "Public Domain — frei verwendbar" );
        var white = XyzType( IccColor.D50.X, IccColor.D50.Y, IccColor.D50.Z );
        var red = XyzType( SrgbRedXyz [ 0 ], SrgbRedXyz [ 1 ], SrgbRedXyz [ 2 ] );
        var green = XyzType( SrgbGreenXyz [ 0 ], SrgbGreenXyz [ 1 ], SrgbGreenXyz [ 2 ] );
        var blue = XyzType( SrgbBlueXyz [ 0 ], SrgbBlueXyz [ 1 ], SrgbBlueXyz [ 2 ] );
        // One curve body serves all three channels, and Assemble stores it once.
        var trc = GammaCurve( 2.2d );
        var tags = new List<(string, byte [])>
        {
            ("desc", desc), ("wtpt", white), ("rXYZ", red), ("gXYZ", green), ("bXYZ", blue),
            ("rTRC", trc), ("gTRC", trc), ("bTRC", trc), ("cprt", license),
        };
        return Assemble( "mntr", "RGB ", "XYZ ", tags );
    }

    private static byte [] BuildRgbFromChromaticities( string name, (double X, double Y) red, (double X, double Y) green, (double X, double Y) blue, (double X, double Y) white, double gamma )
    {
        // Primaries are adapted from the profile's own white to D50, so wtpt holds D50 even for
        // the D65 spaces.
        var (redXyz, greenXyz, blueXyz) = PrimariesToD50( red, green, blue, white );
        var desc = TextDescription( name );
        var license = TextDescription( "Public Domain — frei verwendbar" );
        var wpt = XyzType( IccColor.D50.X, IccColor.D50.Y, IccColor.D50.Z );
        var trc = GammaCurve( gamma );
        var tags = new List<(string, byte [])>
        {
            ("desc", desc), ("wtpt", wpt),
            ("rXYZ", XyzType( redXyz [ 0 ], redXyz [ 1 ], redXyz [ 2 ] )), ("gXYZ", XyzType( greenXyz [ 0 ], greenXyz [ 1 ], greenXyz [ 2 ] )), ("bXYZ", XyzType( blueXyz [ 0 ], blueXyz [ 1 ], blueXyz [ 2 ] )),
            ("rTRC", trc), ("gTRC", trc), ("bTRC", trc), ("cprt", license),
        };
        return Assemble( "mntr", "RGB ", "XYZ ", tags );
    }

    internal static (double [] RedXyz, double [] GreenXyz, double [] BlueXyz) PrimariesToD50( (double X, double Y) red, (double X, double Y) green, (double X, double Y) blue, (double X, double Y) white )
    {
        // 1) Primaeren von xy nach XYZ (Y=1).
        var whiteXyz = XyToXyz( white );
        var redXyz = XyToXyz( red );
        var greenXyz = XyToXyz( green );
        var blueXyz = XyToXyz( blue );

        // 2) Skalierung S so, dass S * (redXyz, greenXyz, blueXyz) = whiteXyz.
        var m = IccColor.InvertMatrix( new [] { redXyz.X, greenXyz.X, blueXyz.X, redXyz.Y, greenXyz.Y, blueXyz.Y, redXyz.Z, greenXyz.Z, blueXyz.Z } );
        var s = IccColor.ApplyMatrix( m, whiteXyz );

        // Each column is multiplied by its weight, so the three columns sum to the source white
        // and equal RGB maps to that white.
        double skewedR = redXyz.X * s.X, skewedG = greenXyz.X * s.Y, skewedB = blueXyz.X * s.Z;
        double skewedRg = redXyz.Y * s.X, skewedGg = greenXyz.Y * s.Y, skewedBg = blueXyz.Y * s.Z;
        double skewedBm = redXyz.Z * s.X, skewedGm = greenXyz.Z * s.Y, skewedBmm = blueXyz.Z * s.Z;

        // 3) Bradford D(source)->D50.
        var source = whiteXyz;
        var adaptation = IccColor.BradfordAdaptation( source, IccColor.D50 );

        // 4) Primaeren von D(source) auf D50 adaptieren.
        var primaries = new [] { skewedR, skewedG, skewedB, skewedRg, skewedGg, skewedBg, skewedBm, skewedGm, skewedBmm };
        // Multiplying from the left adapts every column, that is every primary, in one step.
        var adapted = IccColor.MultiplyMatrices( adaptation, primaries );

        // 5) Spalten bilden die primaeren XYZ-Werte im D50.
        return (
            RedXyz: new [] { adapted [ 0 ], adapted [ 3 ], adapted [ 6 ] },
            GreenXyz: new [] { adapted [ 1 ], adapted [ 4 ], adapted [ 7 ] },
            BlueXyz: new [] { adapted [ 2 ], adapted [ 5 ], adapted [ 8 ] });
    }

    /// <summary>
    /// Normalises to Y = 1, so y must not be zero. ProPhoto blue (0.0366, 0.0001) gives X = 366 and
    /// Z = 9633 before scaling.
    /// </summary>
    private static IccXyz XyToXyz( (double X, double Y) c ) => new (c.X / c.Y, 1d, (1d - c.X - c.Y) / c.Y);

    private static byte [] BuildGray( string name, double gamma )
    {
        var desc = TextDescription( name );
        var license = TextDescription( "Public Domain — frei verwendbar" );
        var white = XyzType( IccColor.D50.X, IccColor.D50.Y, IccColor.D50.Z );
        var trc = GammaCurve( gamma );
        var tags = new List<(string, byte [])> { ("desc", desc), ("wtpt", white), ("kTRC", trc), ("cprt", license) };
        return Assemble( "mntr", "GRAY", "XYZ ", tags );
    }

    private static byte [] BuildCmykOutput()
    {
        var desc = TextDescription( "Generic CMYK (Wellavik built-in)" );
        var license = TextDescription( "Public Domain — frei verwendbar" );
        var white = XyzType( IccColor.D50.X, IccColor.D50.Y, IccColor.D50.Z );
        // The same A2B and B2A bodies are tagged for two intents and end up stored once.
        var a2b = BuildCmykToLabLut();
        var b2a = BuildLabToCmykLut();
        var tags = new List<(string, byte [])>
        {
            ("desc", desc), ("wtpt", white), ("A2B0", a2b), ("A2B1", a2b), ("B2A0", b2a), ("B2A1", b2a), ("cprt", license),
        };
        return Assemble( "prtr", "CMYK", "Lab ", tags );
    }

    /// <summary>
    /// Naeherungsweiser Ersatzlink CMYK-&gt;Lab: eine 2x2x2x2-Tabelle (Stuetzknoten als
    /// ICC-Wertebereich [0,1]) aus der naiven CMYK-&gt;RGB-&gt;D50-Lab-Transformation.
    /// </summary>
    private static byte [] BuildCmykToLabLut()
    {
        var nodes = new List<double []>( 16 );
        double [] steps = [ 0d, 1d ];
        // The nesting fixes the node order: k varies fastest and c slowest, matching the grid
        // layout where the first input channel is most significant. 2^4 gives 16 nodes.
        foreach ( var c in steps )
        foreach ( var m in steps )
        foreach ( var y in steps )
        foreach ( var k in steps )
        {
            var (r, g, b) = NaiveCmykToRgb( c, m, y, k );
            // The naive RGB values enter SrgbToXyz without a tone curve. The matrix holds one
            // column per primary, so (1, 1, 1) gives the sum of the three primaries.
            var lab = IccColor.XyzToLab( IccColor.ApplyMatrix( SrgbToXyz, new IccXyz( r, g, b ) ), IccColor.D50 );
            nodes.Add( EncodeLabNode( lab ) );
        }

        return Mft2( 4, 3, 2, nodes );
    }

    /// <summary>
    /// Naeherungsweiser Ersatzlink Lab-&gt;CMYK: eine 3x3x3-Tabelle (Stuetzknoten als
    /// Lab-&gt;[0,1]). Naiv ueber sRGB-Zwischenwerte, mit einfacher Schwarzextraktion. Damit
    /// ist der Link genauso ungenau wie der Hin-Link.
    /// </summary>
    private static byte [] BuildLabToCmykLut()
    {
        // Grid values 0, 0.5 and 1 stand for L* 0, 50.2, 100.4 and for a*, b* -128, 0, 128 in the
        // version 2 encoding. This is the same encoding EncodeLabNode uses.
        double [] steps = [ 0d, 0.5d, 1d ];
        var nodes = new List<double []>( 27 );
        // b varies fastest; 3^3 gives 27 nodes of four values each.
        foreach ( var l in steps )
        foreach ( var aValue in steps )
        foreach ( var bValue in steps )
        {
            // Lab -> D50-XYZ -> sRGB-Naeherung.
            var rel = IccColor.LabToXyz( new IccLab( l * 100.390625d, aValue * 65535d / 256d - 128, bValue * 65535d / 256d - 128 ), IccColor.D50 );
            // XyzToSrgb is initialised from SrgbToXyz, which is built from the three primary
            // arrays. Static initialisers run in declaration order, so reordering those fields
            // would leave a null array at type initialisation.
            var rgb = IccColor.ApplyMatrix( XyzToSrgb, rel );
            // Out-of-gamut Lab yields RGB outside [0,1]; clamping keeps the input of
            // NaiveRgbToCmyk inside its range.
            var cmyk = NaiveRgbToCmyk( Math.Clamp( rgb.X, 0d, 1d ), Math.Clamp( rgb.Y, 0d, 1d ), Math.Clamp( rgb.Z, 0d, 1d ) );
            nodes.Add( cmyk );
        }

        return Mft2( 3, 4, 3, nodes );
    }

    private static (double R, double G, double B) NaiveCmykToRgb( double c, double m, double y, double k )
    {
        // K darkens all three channels; C = 1 with K = 0.5 gives R = 0 and G = B = 0.5.
        var r = ( 1d - c ) * ( 1d - k );
        var g = ( 1d - m ) * ( 1d - k );
        var b = ( 1d - y ) * ( 1d - k );
        return (R: r, G: g, B: b);
    }

    private static double [] NaiveRgbToCmyk( double r, double g, double b )
    {
        var c = 1d - r;
        var m = 1d - g;
        var y = 1d - b;
        var k = Math.Min( c, Math.Min( m, y ) );
        // Pure black would make 1 - k zero in the divisions below.
        if ( k >= 1d )
        {
            return [ 0d, 0d, 0d, 1d ];
        }

        // Example: RGB (0.2, 0.4, 0.6) gives CMY (0.8, 0.6, 0.4) and k = 0.4, then C = 0.667, M =
        // 0.333, Y = 0.
        c = ( c - k ) / ( 1d - k );
        m = ( m - k ) / ( 1d - k );
        y = ( y - k ) / ( 1d - k );
        return [ Math.Clamp( c, 0d, 1d ), Math.Clamp( m, 0d, 1d ), Math.Clamp( y, 0d, 1d ), Math.Clamp( k, 0d, 1d ) ];
    }

    /// <summary>
    /// Maps Lab onto 0..1 in the 16-bit encoding of a version 2 table: L* 100 is 0xFF00 and
    /// a* = 0 is 0x8000.
    /// </summary>
    private static double [] EncodeLabNode( IccLab lab ) => [ Math.Clamp( lab.L / 100.390625d, 0d, 1d ), Math.Clamp( (lab.A2 + 128d) * 256d / 65535d, 0d, 1d ), Math.Clamp( (lab.B + 128d) * 256d / 65535d, 0d, 1d ) ];

    // -----------------------------------------------------------------------------------------
    // Hilfsroutinen zum Zusammenstellen von ICC-Dateien
    // -----------------------------------------------------------------------------------------

    private static byte [] Assemble( string deviceClass, string dataSpace, string pcs, List<(string Signature, byte [] Body)> tags )
    {
        var reused = new List<byte []>();
        var tagOffsets = new List<int>();
        var tagIndex = new int [ tags.Count ];
        // Tag data begins after the 128-byte header, the 4-byte tag count and one 12-byte entry
        // per tag; nine tags give 128 + 4 + 108 = 240.
        var dataStart = 128 + 4 + tags.Count * 12;
        var cursor = dataStart;
        for ( int index = 0; index < tags.Count; index++ )
        {
            var candidate = -1;
            for ( int other = 0; other < reused.Count; other++ )
            {
                // Bodies that are equal byte for byte are stored once, and several tag entries
                // point at the same offset. The three identical TRC curves share one copy, as do
                // A2B0/A2B1 and B2A0/B2A1.
                if ( reused [ other ].AsSpan().SequenceEqual( tags [ index ].Body ) )
                {
                    candidate = other;
                    break;
                }
            }

            if ( candidate >= 0 )
            {
                tagIndex [ index ] = candidate;
            }
            else
            {
                tagIndex [ index ] = reused.Count;
                tagOffsets.Add( cursor );
                reused.Add( tags [ index ].Body );
                // The cursor moves by the padded length, so every body starts on a 4-byte
                // boundary; a 14-byte curv body takes 16 bytes.
                cursor += Align4( tags [ index ].Body.Length );
            }
        }

        // The size includes the padding after the last body, so the size field written below
        // always equals the array length.
        var totalSize = cursor;
        // Every header byte not set below, including flags and rendering intent, stays zero.
        var data = new byte [ totalSize ];

        // Signatures must be exactly four characters, with trailing spaces as in "RGB " and "XYZ
        // ". WriteAsciiInto writes one byte per character, so a longer string would overwrite the
        // next field.
        WriteAsciiInto( data, 12, deviceClass );
        WriteAsciiInto( data, 16, dataSpace );
        WriteAsciiInto( data, 20, pcs );
        WriteAsciiInto( data, 36, "acsp" );
        WriteUInt32( data, 0, (uint)totalSize );
        WriteUInt32( data, 8, 0x02400000u ); // Profilversion 2.4.0.
        WriteS15Fixed16( data, 68, IccColor.D50.X );
        WriteS15Fixed16( data, 72, IccColor.D50.Y );
        WriteS15Fixed16( data, 76, IccColor.D50.Z );
        WriteUInt32( data, 128, (uint)tags.Count );

        for ( int index = 0; index < tags.Count; index++ )
        {
            var off = 128 + 4 + index * 12;
            WriteAsciiInto( data, off, tags [ index ].Signature );
            WriteUInt32( data, off + 4, (uint)tagOffsets [ tagIndex [ index ] ] );
            // The entry records the unpadded body length, while the offset is that of the shared
            // copy chosen above.
            WriteUInt32( data, off + 8, (uint)tags [ index ].Body.Length );
        }

        for ( int index = 0; index < reused.Count; index++ )
        {
            Array.Copy( reused [ index ], 0, data, tagOffsets [ index ], reused [ index ].Length );
        }

        return data;
    }

    /// <summary>
    /// The caller must pass grid^inCh nodes of outCh values each, in grid order; the count is not
    /// checked. For 4 inputs, 3 outputs and grid 2 the body is 52 + 16 + 96 + 12 = 176 bytes.
    /// </summary>
    private static byte [] Mft2( int inCh, int outCh, int grid, List<double []> nodes )
    {
        var body = new List<byte>();

        // Typ 'mft2', reserve.
        body.AddRange( "mft2"u8.ToArray() );
        body.AddRange( new byte [ 4 ] );

        // Anzahl Eingabe-, Ausgabe-Kanaele, Gitterpunkte je Achse, reserve.
        body.Add( (byte)inCh );
        body.Add( (byte)outCh );
        body.Add( (byte)grid );
        body.Add( 0 );

        // Matrix Y = a11 X1 + a12 X2 + a13 X3 (Spaltenvektor), 9 S15Fixed16-Werte; hier I.
        foreach ( var m in new [] { 1d, 0, 0, 0, 1d, 0, 0, 0, 1d } )
        {
            AppendS15( body, m );
        }

        // Anzahl Eintraege der Eingabe- und Ausgabetabellen in U16.
        AppendU16( body, 2 );
        AppendU16( body, 2 );

        // Eingabetabellen: je zwei Eintraege pro Kanal (lineare Kurve).
        for ( int channel = 0; channel < inCh; channel++ )
        {
            AppendU16( body, 0x0000 );
            AppendU16( body, 0xFFFF );
        }

        // Stuetzknoten (Werte in [0,1] * 65535).
        foreach ( var node in nodes )
        foreach ( var value in node )
        {
            AppendU16( body, (int)Math.Round( Math.Clamp( value, 0d, 1d ) * 65535d ) );
        }

        // Ausgabetabellen: je zwei Eintraege pro Kanal (lineare Kurve).
        for ( int channel = 0; channel < outCh; channel++ )
        {
            AppendU16( body, 0x0000 );
            AppendU16( body, 0xFFFF );
        }

        return body.ToArray();
    }

    private static byte [] XyzType( double x, double y, double z )
    {
        var body = new byte [ 20 ];
        WriteAsciiInto( body, 0, "XYZ " );
        WriteS15Fixed16( body, 8, x );
        WriteS15Fixed16( body, 12, y );
        WriteS15Fixed16( body, 16, z );
        return body;
    }

    private static byte [] GammaCurve( double gamma )
    {
        // 'curv' mit 1 Eintrag = einfaches Gamma (8.8).
        var body = new byte [ 14 ];
        WriteAsciiInto( body, 0, "curv" );
        // A count of 1 makes readers take the two following bytes as a gamma rather than a table
        // entry.
        WriteUInt32( body, 8, 1 );
        // 2.2 * 256 = 563.2 rounds to 563 (0x0233), which reads back as 2.19921875; 1.8 gives 461,
        // read as 1.80078125. Values of 256 and above do not fit in the two bytes.
        var encoded = (int)Math.Round( gamma * 256d );
        body [ 12 ] = (byte)( ( encoded >> 8 ) & 0xFF );
        body [ 13 ] = (byte)( encoded & 0xFF );
        return body;
    }

    private static byte [] TextDescription( string text )
    {
        // Encoding.ASCII replaces every character outside 7-bit ASCII with '?'.
        var bytes = System.Text.Encoding.ASCII.GetBytes( text );
        var length = bytes.Length + 1; // plus Nullbyte

        // ASCII-Text, danach leere Unicode- und ScriptCode-Felder (67 Byte ScriptCode).
        var body = new byte [ 12 + length + 4 + 4 + 2 + 1 + 67 ];
        WriteAsciiInto( body, 0, "desc" );
        WriteUInt32( body, 8, (uint)length );
        // The null terminator and all later fields stay zero from array creation.
        Array.Copy( bytes, 0, body, 12, bytes.Length );
        return body;
    }

    /// <summary>
    /// Rounds up to a multiple of 4: 14 becomes 16, 20 stays 20.
    /// </summary>
    private static int Align4( int length ) => ( length + 3 ) & ~3;

    private static void AppendU16( List<byte> bytes, int value )
    {
        bytes.Add( (byte)( ( value >> 8 ) & 0xFF ) );
        bytes.Add( (byte)( value & 0xFF ) );
    }

    private static void AppendS15( List<byte> bytes, double value )
    {
        var raw = (uint)(int)Math.Round( value * 65536d );
        bytes.Add( (byte)( ( raw >> 24 ) & 0xFF ) );
        bytes.Add( (byte)( ( raw >> 16 ) & 0xFF ) );
        bytes.Add( (byte)( ( raw >> 8 ) & 0xFF ) );
        bytes.Add( (byte)( raw & 0xFF ) );
    }

    private static void WriteAsciiInto( byte [] target, int offset, string ascii )
    {
        for ( int index = 0; index < ascii.Length; index++ )
        {
            target [ offset + index ] = (byte)ascii [ index ];
        }
    }

    private static void WriteUInt32( byte [] target, int offset, uint value )
    {
        target [ offset ] = (byte)( ( value >> 24 ) & 0xFF );
        target [ offset + 1 ] = (byte)( ( value >> 16 ) & 0xFF );
        target [ offset + 2 ] = (byte)( ( value >> 8 ) & 0xFF );
        target [ offset + 3 ] = (byte)( value & 0xFF );
    }

    private static void WriteS15Fixed16( byte [] target, int offset, double value )
    {
        // The cast through int keeps negative values in two's complement: -0.5 becomes -32768 and
        // is written as 0xFFFF8000.
        var raw = (uint)(int)Math.Round( value * 65536d );
        WriteUInt32( target, offset, raw );
    }
}
