namespace AlnoTo.Imaging;

/// <summary>
/// Wandelt eine Graustufen-Vorlage in ein JBIG2-Rasterbild: ein Musterverzeichnis und eine Rasterregion, deren Zellen je ein Muster nach ihrer Schwaerze waehlen.
/// </summary>
public static class Jbig2HalftonePageEncoder
{
    /// <summary>Die groesste zulaessige Rasterzelle.</summary>
    public const int GroessteZelle = 16;

    /// <summary>
    /// Graustufen-Vorlage als Rasterbild: Seiteninformation, Musterverzeichnis, Rasterregion und Seitenende.
    /// <para>Die mittlere Schwaerze jeder Zelle wird auf die naechste Musterstufe gerundet.</para>
    /// </summary>
    /// <param name="gray">Die Grauwerte der Vorlage, 0 ist schwarz.</param>
    /// <param name="width">Die Breite der Vorlage.</param>
    /// <param name="height">Die Hoehe der Vorlage.</param>
    /// <param name="cellSize">Die Rasterzelle von 2 bis 16.</param>
    /// <param name="template">Das Template 0 bis 3.</param>
    public static byte[] EncodeGrayscale( ReadOnlySpan<byte> gray, int width, int height, int cellSize = 4, int template = 0 )
    {
        if( ( width <= 0 ) || ( height <= 0 ) )
        {
            throw new ArgumentOutOfRangeException( nameof( width ), $"{width}x{height}", "Die Vorlage hat keine Flaeche." );
        }

        if( ( cellSize < 2 ) || ( cellSize > GroessteZelle ) )
        {
            throw new ArgumentOutOfRangeException( nameof( cellSize ), cellSize, $"Die Rasterzelle muss 2 bis {GroessteZelle} sein." );
        }

        if( ( template < 0 ) || ( template > 3 ) )
        {
            throw new ArgumentOutOfRangeException( nameof( template ), template, "Das GB-Template muss 0 bis 3 sein." );
        }

        // The comparison uses long so width * height cannot overflow.
        if( gray.Length != ( long )width * height )
        {
            throw new ArgumentException( $"Die Vorlage traegt {gray.Length} Bytes, erwartet sind {( long )width * height}.", nameof( gray ) );
        }

        IReadOnlyList<Jbig2Bitmap> patterns = Raster( cellSize );
        // Raster returns cellSize² + 1 patterns, so the levels run from 0 to cellSize². For cell 4
        // that is 0 to 16.
        int maxGray = patterns.Count - 1;
        // Ceiling division means cells at the right and bottom edge may be partial. Width 10 with
        // cell 4 gives 3 columns, the last one 2 pixels wide.
        int wRaster = ( ( width + cellSize - 1 ) / cellSize);
        int hRaster = ( ( height + cellSize - 1 ) / cellSize);
        int[] raster = new int[ wRaster * hRaster ];

        // Die mittlere Schwaerze der Zelle wird auf eine der Musterstufen gerundet, Mitte von Null weg...
        for( int gy = 0; gy < hRaster; gy++ )
        {
            for( int gx = 0; gx < wRaster; gx++ )
            {
                long sum = 0;
                int n = 0;

                // Math.Min clips partial edge cells to the image.
                for( int y = gy * cellSize; y < Math.Min( ( gy + 1 ) * cellSize, height ); y++ )
                {
                    for( int x = gx * cellSize; x < Math.Min( ( gx + 1 ) * cellSize, width ); x++ )
                    {
                        // The value is inverted so that gray 0, black, counts as full darkness
                        // 255.
                        sum += 0xFF - gray[ y * width + x ];
                        n++;
                    }
                }

                // Every cell holds at least one pixel here. The n == 0 branch only guards the
                // division.
                double level = n == 0 ? 0 : sum / ( n * 255.0 );
                // With cell 4, darkness 0.5 gives level 8, and 0.53125 gives 8.5, which rounds to
                // 9. The clamp keeps the pattern index in range.
                raster[ gy * wRaster + gx ] = Math.Clamp( ( int )Math.Round( level * maxGray, MidpointRounding.AwayFromZero ), 0, maxGray );
            }
        }

        Jbig2HalftoneRegionParameters ht = new Jbig2HalftoneRegionParameters(
            width, height, wRaster, hRaster, 0, 0, cellSize << 8 , 0, 0, 0, template );
        List<byte> seg = new List<byte>();
        Jbig2Encoder.AppendPageInformation( seg, width, height, 0 );
        // The pattern dictionary is segment 1. The halftone region on the next line refers to it
        // through the byte 0x01.
        Jbig2Encoder.AppendSegment( seg, 1, 16, Jbig2PatternDictionarySegment.EncodeSegmentData( patterns, template ), Array.Empty<byte>(), 1 );
        Jbig2Encoder.AppendSegment( seg, 2, 22, Jbig2HalftoneRegionSegment.EncodeSegmentData( 0, 0, ht, patterns.Count, raster ), new byte[]{ 0x01 }, 1 );
        Jbig2Encoder.AppendSegment( seg, 3, 49, Array.Empty<byte>(), Array.Empty<byte>(), 1 );

        return seg.ToArray();
    }

    /// <summary>Die Muster zu <paramref name="cellSize"/>: je ein Muster mit 0 bis cellSize² gesetzten Pixeln, vom leeren Muster aus.
    /// <para>Pixel naeher an der Zellmitte werden zuerst gesetzt, bei gleichem Abstand zeilenweise.</para>
    /// </summary>
    public static IReadOnlyList<Jbig2Bitmap> Raster( int cellSize )
    {
        if( ( cellSize < 2 ) || ( cellSize > GroessteZelle ) )
        {
            throw new ArgumentOutOfRangeException( nameof( cellSize ), cellSize, $"Die Rasterzelle muss 2 bis {GroessteZelle} sein." );
        }

        // For even sizes the center lies between pixels, for example 1.5 for cell 4.
        double center = ( cellSize - 1 ) / 2.0;
        List<( double Distance, int X, int Y )> order = new List<( double, int, int )>( cellSize * cellSize );

        for( int y = 0; y < cellSize; y++ )
        {
            for( int x = 0; x < cellSize; x++ )
            {
                double dx = x - center;
                double dy = y - center;
                order.Add( ( ( dx * dx ) + ( dy * dy ), x, y ) );
            }
        }

        // List.Sort is not stable, so ties are ordered by row, then column, to keep the patterns
        // the same on every run. For cell 2 all four pixels tie and are set in row order.
        order.Sort( ( a, b ) => a.Distance != b.Distance ? a.Distance.CompareTo( b.Distance ) :
                                a.Y != b.Y ? a.Y.CompareTo( b.Y ) : a.X.CompareTo( b.X ) );

        List<Jbig2Bitmap> patterns = new List<Jbig2Bitmap>( order.Count + 1 );
        Jbig2Bitmap current = new Jbig2Bitmap( cellSize, cellSize );
        // current keeps changing, so every pattern is stored as its own copy. Pattern k has
        // exactly k pixels set.
        patterns.Add( Copy( current ) );

        foreach( ( double _, int x, int y ) in order )
        {
            current.Set( x, y, 1 );
            patterns.Add( Copy( current ) );
        }

        return patterns;
    }

    private static Jbig2Bitmap Copy( Jbig2Bitmap source )
    {
        Jbig2Bitmap copy = new Jbig2Bitmap( source.Width, source.Height );

        for( int y = 0; y < source.Height; y++ )
        {
            for( int x = 0; x < source.Width; x++ )
            {
                copy.Set( x, y, source.Get( x, y ) );
            }
        }

        return copy;
    }
}
