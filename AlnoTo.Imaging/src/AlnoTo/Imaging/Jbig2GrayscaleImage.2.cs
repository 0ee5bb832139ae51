namespace AlnoTo.Imaging;

/// <summary>
/// Dekodiert und schreibt ein Graustufen-JBIG2-Bild wie in Anhang C.5: je Bit ein Kanal, nach Gray-Code, alle Kanaele mit demselben Arithmetikcoder und denselben Statistiken.
/// </summary>
public static class Jbig2GrayscaleImage
{
    /// <summary>
    /// Dekodiert die Graustufenwerte.
    /// </summary>
    /// <param name="decoder">Der Arithmetikdekodierer zu den Daten.</param>
    /// <param name="width">Die Breite des Bildes.</param>
    /// <param name="height">Die Hoehe des Bildes.</param>
    /// <param name="bpp">Die Bit-Tiefe eines Wertes von 1 bis 30.</param>
    /// <param name="template">Das Template 0 bis 3.</param>
    /// <returns>Alle Werte von oben links nach unten rechts.</returns>
    public static int[] Decode( MqDecoder decoder, int width, int height, int bpp, int template )
    {
        ArgumentNullException.ThrowIfNull( decoder, nameof( decoder ) );
        Validate( width, height, bpp );

        Jbig2GenericRegionParameters parameters = Jbig2GenericRegionParameters.Nominal( width, height, template );
        ( int X, int Y )[] pixelTemplate = Jbig2GenericRegion.BuildTemplateFor( template, parameters.AtX, parameters.AtY );
        // There are 65536 contexts, shared by all planes. Encode uses the same size and plane
        // order, or the statistics of both sides drift apart.
        int[] statistics = new int[ 1 << 16 ];

        // Der höchste Kanal ist das normale generische Bild; jeder niedrigere ist mit seinem Nachbarn verknüpft...
        Jbig2Bitmap[] channels = new Jbig2Bitmap[ bpp ];

        // Planes are read highest first, matching the write order in Encode.
        for( int channel = bpp - 1; channel >= 0; channel-- )
        {
            channels[ channel ] = Jbig2GenericRegion.DecodeBitmap( decoder, width, height, pixelTemplate, statistics );
        }

        // This turns Gray code back into binary, top down: each plane is XORed with the already
        // converted plane above. Example with bpp 2: planes 1 and 1 give bits 1 and 0, which is
        // value 2.
        for( int channel = bpp - 2; channel >= 0; channel-- )
        {
            for( int y = 0; y < height; y++ )
            {
                for( int x = 0; x < width; x++ )
                {
                    channels[ channel ].Set( x, y, channels[ channel ].Get( x, y ) ^ channels[ channel + 1 ].Get( x, y ) );
                }
            }
        }

        // ... der Gray-Code wird zu normalen Binärzahlen umgerechnet (C.5)...
        int[] values = new int[ width * height ];

        for( int y = 0; y < height; y++ )
        {
            for( int x = 0; x < width; x++ )
            {
                int value = 0;

                for( int channel = 0; channel < bpp; channel++ )
                {
                    // After conversion, plane n holds bit n of the value.
                    value |= channels[ channel ].Get( x, y ) << channel;
                }

                values[ ( y * width ) + x ] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// Symmetrisches Schreiben zu Decode: jeder Kanal wird einzeln schwarz/weiss kodiert.
    /// </summary>
    public static void Encode( MqEncoder encoder, int[] values, int width, int height, int bpp, int template )
    {
        ArgumentNullException.ThrowIfNull( encoder, nameof( encoder ) );
        ArgumentNullException.ThrowIfNull( values, nameof( values ) );
        Validate( width, height, bpp );

        // There must be one value per pixel, row by row.
        if( values.Length != width * height )
        {
            throw new ArgumentException( "Die Grauwert-Anzahl passt nicht zu width·height.", nameof( values ) );
        }

        Jbig2GenericRegionParameters parameters = Jbig2GenericRegionParameters.Nominal( width, height, template );
        ( int X, int Y )[] pixelTemplate = Jbig2GenericRegion.BuildTemplateFor( template, parameters.AtX, parameters.AtY );
        int[] statistics = new int[ 1 << 16 ];

        // Gray-Code trennen: jeder Kanal für sich, dann von oben nach unten schreiben, der höchste zuerst...
        Jbig2Bitmap[] channels = new Jbig2Bitmap[ bpp ];

        for( int channel = 0; channel < bpp; channel++ )
        {
            channels[ channel ] = new Jbig2Bitmap( width, height );
        }

        for( int y = 0; y < height; y++ )
        {
            for( int x = 0; x < width; x++ )
            {
                int value = values[ ( y * width ) + x ];

                for( int channel = 0; channel < bpp; channel++ )
                {
                    int bit = ( value >> channel ) & 1;
                    // In Gray code each bit is XORed with the bit above. Value 2 with bpp 2 gives
                    // plane 1 = 1^0 = 1 and plane 0 = 0^1 = 1.
                    int above = ( value >> ( channel + 1 ) ) & 1;
                    channels[ channel ].Set( x, y, bit ^ above );
                }
            }
        }

        // The highest plane is written first, the order Decode reads.
        for( int channel = bpp - 1; channel >= 0; channel-- )
        {
            Jbig2GenericRegion.EncodeBitmap( encoder, channels[ channel ], pixelTemplate, statistics );
        }
    }

    // Gemeinsame Pruefung von Breite, Hoehe und Bit-Tiefe fuer Decode und Encode.

    private static void Validate( int width, int height, int bpp )
    {
        if( ( width <= 0 ) || ( height <= 0 ) )
        {
            throw new InvalidDataException( "Graustufenbild: unsinnige Masse." );
        }

        // At most 30 planes are allowed, so shifts by channel + 1 stay inside an int.
        if( ( bpp <= 0 ) || ( bpp > 30 ) )
        {
            throw new InvalidDataException( "Graustufenbild: unsinnige Bit-Tiefe." );
        }

        // The product is taken as long so large sizes cannot overflow before the check. The cap
        // also bounds the values array and one bitmap per plane.
        if( ( long )width * height > 64_000_000 )
        {
            throw new InvalidDataException( "Graustufenbild: zu gross." );
        }
    }
}
