namespace AlnoTo.Imaging;

/// <summary>Die geteilten Globals zu Mehrseitendokument und die getrennten Daten der Seiten (PDF 7.4.7/7.5.9).</summary>
/// <param name="Globals">Die gemeinsame Symboltabelle als eigener Strom; leer, wenn keine Symbole geteilt werden.</param>
/// <param name="Pages">Je Seite die Segmente ohne die geteilten Segmente.</param>
public sealed record Jbig2MultiPageResult( byte[] Globals, IReadOnlyList<byte[]> Pages );

/// <summary>
/// Schreibt die geteilten Globals zu Mehrseitendokument und die getrennten Daten der Seiten (PDF 7.4.7/7.5.9).
/// Der Globalstrom ist die Symboltabelle und sonst nichts.
/// </summary>
public static class Jbig2GlobalsEncoder
{
    /// <summary>Alle Seiten fuer ein Dokument: eine geteilte Symboltabelle, in jeder Seite nur die Platzierung und das Restbild.
    /// <para>Ohne Symboltabelle, mit MMR oder ohne Komponenten wird jede Seite fuer sich kodiert und die Globals bleiben leer.</para>
    /// </summary>
    public static Jbig2MultiPageResult EncodePages( IReadOnlyList<Jbig2Bitmap> bitmaps, Jbig2EncodeOptions? options = null )
    {
        ArgumentNullException.ThrowIfNull( bitmaps, nameof( bitmaps ) );

        if( bitmaps.Count == 0 )
        {
            throw new ArgumentException( "Es wurde keine einzige Seite uebergeben.", nameof( bitmaps ) );
        }

        // Without options a default set is used, and it still goes through the template check
        // below.
        Jbig2EncodeOptions perSeite = options ?? new Jbig2EncodeOptions( 0, true, true, null, false, true );

        if( perSeite.Template is < 0 or > 3 )
        {
            throw new ArgumentOutOfRangeException( nameof( options ), perSeite.Template, "Das GB-Template muss 0 bis 3 sein." );
        }

        foreach( Jbig2Bitmap bitmap in bitmaps )
        {
            // A null page throws with the name of the whole list.
            ArgumentNullException.ThrowIfNull( bitmap, nameof( bitmaps ) );

            if( ( bitmap.Width <= 0 ) || ( bitmap.Height <= 0 ) )
            {
                throw new ArgumentOutOfRangeException( nameof( bitmaps ), $"{bitmap.Width}x{bitmap.Height}", "Ein Bild hat keine Flaeche." );
            }
        }

        // Without a symbol dictionary, or with MMR, every page is encoded on its own and Globals
        // stays empty.
        if( !perSeite.UseSymbolDictionary || perSeite.Mmr )
        {
            // Mischstrom: jede Seite ohne gemeinsame Symboltabellen...
            byte[] leeresGlobals = Array.Empty<byte>();
            List<byte[]> protSeite = new List<byte[]>();
            protSeite.AddRange( bitmaps.Select( b => Jbig2Encoder.Encode( b, perSeite ) ) );

            return new Jbig2MultiPageResult( leeresGlobals, protSeite );
        }

        // Gemeinsame Symbole ueber alle Seiten: die Globals tragen die Symboltabelle, jede Seite nur die Platzierung...
        List<Jbig2Component> komponenten = new List<Jbig2Component>();
        // The placements are cut back per page by these counts. Group must therefore return one
        // placement per component, in the order the components are added here.
        int[] komponentenProSeite = new int[ bitmaps.Count ];

        for( int i = 0; i < bitmaps.Count; i++ )
        {
            IReadOnlyList<Jbig2Component> seitenKomponenten = Jbig2ConnectedComponents.Find( bitmaps[ i ], perSeite.Components );
            komponentenProSeite[ i ] = seitenKomponenten.Count;
            komponenten.AddRange( seitenKomponenten );
        }

        // Ohne Komponenten gibt es keine gemeinsamen Symbole...
        if( komponenten.Count == 0 )
        {
            // This is the same fallback as above, used when no page yields a single component.
            byte[] leeresGlobals = Array.Empty<byte>();
            List<byte[]> protSeite = new List<byte[]>();
            protSeite.AddRange( bitmaps.Select( b => Jbig2Encoder.Encode( b, perSeite ) ) );

            return new Jbig2MultiPageResult( leeresGlobals, protSeite );
        }

        ( IReadOnlyList<Jbig2Bitmap> Symbole, IReadOnlyList<( int SymbolId, int X, int Y )> Platzierungen ) gruppiert = Jbig2SymbolGrouping.Group( komponenten );
        IReadOnlyList<Jbig2Bitmap> symbole = gruppiert.Symbole;
        IReadOnlyList<( int SymbolId, int X, int Y )> platzierungen = gruppiert.Platzierungen;

        // Only AtX and AtY are taken from these parameters.
        Jbig2GenericRegionParameters parameters = Jbig2GenericRegionParameters.Nominal(1, 1, perSeite.Template);
        byte[] symboltabelle = Jbig2SymbolDictionary.EncodeSegmentData(
            symbole.Select( s => ( s, true ) ).ToList(),
            perSeite.Template, parameters.AtX, parameters.AtY, Array.Empty<bool>() );

        // ... die Globals sind die Symboltabelle und sonst nichts, ohne Seitenzuordnung.
        List<byte> globals = new List<byte>();
        // Segment 0, type 0, no referred segments and page 0. The dictionary belongs to no page,
        // so every page can refer to it.
        Jbig2Encoder.AppendSegment( globals, 0, 0, symboltabelle, Array.Empty<byte>(), 0 );

        // ... jede Seite fuer sich, mit ihrem Anteil an den gemeinsamen Platzierungen.
        List<byte[]> seiten = new List<byte[]>( bitmaps.Count );
        // This is the running start of the current page within the flat placement list.
        int symbolIndex = 0;

        for( int i = 0; i < bitmaps.Count; i++ )
        {
            List<( int SymbolId, int X, int Y )> platziert = platzierungen.Skip( symbolIndex ).Take( komponentenProSeite[ i ] ).ToList();
            symbolIndex += komponentenProSeite[ i ];
            // Every page gets the full symbol list, so SymbolId stays an index into the shared
            // dictionary.
            seiten.Add( SeiteBauen( bitmaps[ i ], symbole, platziert, perSeite ) );
        }

        return new Jbig2MultiPageResult( globals.ToArray(), seiten );
    }

    // Eine Seite zur gemeinsamen Symboltabelle: Seiteninformation, Platzierung, Restbild und Seitenende...
    private static byte[] SeiteBauen( Jbig2Bitmap bitmap, IReadOnlyList<Jbig2Bitmap> symbole, IReadOnlyList<( int SymbolId, int X, int Y )> platzierungen, Jbig2EncodeOptions perSeite )
    {
        List<byte> seg = new List<byte>();
        Jbig2Encoder.AppendPageInformation( seg, bitmap.Width, bitmap.Height, 1 );
        // Region numbers start at 2. Number 0 is the shared dictionary in the globals.
        uint seitenNummer = 2;

        if( platzierungen.Count > 0 )
        {
            byte[] textdaten = Jbig2TextRegionSegment.EncodeSegmentData( bitmap.Width, bitmap.Height, symbole, platzierungen );
            // Type 7 text region on page 1, referring to segment 0, the shared dictionary.
            Jbig2Encoder.AppendSegment( seg, seitenNummer++, 7, textdaten, new byte[] { 0 }, 1 );
        }

        // Pixels the placed symbols do not cover still have to be coded, or they would be lost.
        Jbig2Bitmap? restbild = Restbild( bitmap, symbole, platzierungen );

        if( restbild != null )
        {
            Jbig2Encoder.AppendGenericRegion( seg, restbild, perSeite.Template, perSeite.Tpgdon, seitenNummer++, false );
        }

        // The end of page takes the next free number: 2, 3 or 4, depending on which regions were
        // written.
        Jbig2Encoder.AppendSegment( seg, seitenNummer, 49, Array.Empty<byte>(), Array.Empty<byte>(), 1 );

        return seg.ToArray();
    }

    // Die platzierten Symbole aus einer Kopie austragen und den Rest als Bild uebergeben. Bleibt nichts uebrig, gibt es kein Restbild...
    private static Jbig2Bitmap? Restbild( Jbig2Bitmap bitmap, IReadOnlyList<Jbig2Bitmap> symbole, IReadOnlyList<( int SymbolId, int X, int Y )> platzierungen )
    {
        // Work on a copy so the caller's bitmap is left unchanged.
        Jbig2Bitmap kopie = new Jbig2Bitmap( bitmap.Width, bitmap.Height );

        for( int y = 0; y < bitmap.Height; y++ )
        {
            for( int x = 0; x < bitmap.Width; x++ )
            {
                kopie.Set( x, y, bitmap.Get( x, y ) );
            }
        }

        foreach( ( int SymbolId, int X, int Y ) in platzierungen )
        {
            Jbig2Bitmap symbolBild = symbole[ SymbolId ];

            for( int y = 0; y < symbolBild.Height; y++ )
            {
                for( int x = 0; x < symbolBild.Width; x++ )
                {
                    // Only set symbol pixels are cleared. Page pixels under white symbol pixels
                    // stay in the residue.
                    if( symbolBild.Get( x, y ) != 0 )
                    {
                        kopie.Set( X + x, Y + y, 0 );
                    }
                }
            }
        }

        for( int y = 0; y < kopie.Height; y++ )
        {
            for( int x = 0; x < kopie.Width; x++ )
            {
                // One set pixel is enough to need a residue. If none is found, null means no
                // generic region is written.
                if( kopie.Get( x, y ) != 0 )
                {
                    return kopie;
                }
            }
        }

        return null;
    }
}
