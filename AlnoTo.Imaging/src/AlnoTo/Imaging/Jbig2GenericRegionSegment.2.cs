namespace AlnoTo.Imaging;

/// <summary>Das Ergebnis der Dekodierung einer generischen Region.</summary>
/// <param name="RegionInfo">Der Rand des Bildes.</param>
/// <param name="Bitmap">Das fertige Bild.</param>
public sealed record Jbig2GenericRegionSegmentResult(Jbig2RegionSegmentInfo RegionInfo, Jbig2Bitmap Bitmap);


/// <summary>
/// Dekodiert den Segmentdaten-Teil einer generischen Region: den Rand des Bildes, die Flags, die AT-Pixel und die Pixelvorlage.
/// </summary>
public static class Jbig2GenericRegionSegment
{
    /// <summary>Liest die Segmentdaten einer generischen Region und dekodiert sie.</summary>
    public static Jbig2GenericRegionSegmentResult Decode( ReadOnlySpan<byte> data )
    {
        int offset = 0;
        // Read moves offset past the region information, so the flags byte follows directly.
        Jbig2RegionSegmentInfo info = Jbig2RegionSegmentInfo.Read( data, ref offset );

        if( info.Width > int.MaxValue || info.Height > int.MaxValue )
        {
            throw new InvalidDataException( "Generische Region: Bildgröße ungültig." );
        }

        if( offset >= data.Length )
        {
            throw new InvalidDataException( "Generische Region: Flags fehlen." );
        }

        // Bit 0 selects MMR, bits 1 and 2 the template, and bit 3 TPGDON. The other bits are
        // ignored.
        byte flags = data[ offset++ ];
        bool mmr = ( flags & 0x01 ) != 0;
        int template = ( flags >> 1 ) & 0x03;
        bool tpgdon = ( flags & 0x08 ) != 0;

        // Bei MMR gelten keine AT-Pixel…
        if( mmr )
        {
            Jbig2Bitmap mmrBitmap = Jbig2GenericRegion.DecodeMmr( data.Slice( offset ), ( int )info.Width, ( int )info.Height );

            return new Jbig2GenericRegionSegmentResult( info, mmrBitmap );
        }

        // Drei weitere AT-Pixel gibt es nur bei Vorlage 0…
        int atCount = template == 0 ? 4 : 1;

        // Each AT pixel takes two bytes, x then y. That is 8 bytes for template 0 and 2 for the
        // others.
        if( offset + ( atCount * 2 ) > data.Length )
        {
            throw new InvalidDataException( "Generische Region: AT-Pixel fehlen." );
        }

        sbyte[] atX = new sbyte[ atCount ];
        sbyte[] atY = new sbyte[ atCount ];

        for( int i = 0; i < atCount; i++ )
        {
            // The cast to sbyte makes offsets signed, so a byte 0xFD reads as -3.
            atX[ i ] = ( sbyte )data[ offset++ ];
            atY[ i ] = ( sbyte )data[ offset++ ];
        }

        Jbig2GenericRegionParameters parameters = new( ( int )info.Width, ( int )info.Height, template, atX, atY, tpgdon );
        // ToArray copies the remaining bytes for the decoder.
        Jbig2Bitmap bitmap = Jbig2GenericRegion.Decode( new MqDecoder( data.Slice( offset ).ToArray() ), parameters );

        return new Jbig2GenericRegionSegmentResult( info, bitmap );
    }
}
