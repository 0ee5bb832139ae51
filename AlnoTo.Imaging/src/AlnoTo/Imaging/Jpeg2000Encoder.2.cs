using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>
/// JPEG-2000-Encoder (ISO/IEC 15444-1) in reinem C#.
/// </summary>
/// <remarks>
/// <para>
/// Erzeugt einen Codestrom (SOC/SIZ/COD/QCD, Kacheln mit ihren Teilstuecken, Pakete in der
/// gewaehlten Progression) oder eine JP2-Datei mit diesem Codestrom.
/// </para>
/// <para>
/// <b>Bittiefe:</b> die Eingabe ist ein <see cref="RgbaImage"/> mit 8 Bit je Kanal; kodiert
/// werden 1 bis 8 Bit je Komponente.
/// </para>
/// </remarks>
public static class Jpeg2000Encoder
{
    /// <summary>Bittiefe der Standard-Bildquelle — <see cref="RgbaImage"/> liefert 8 Bit je Kanal.</summary>
    private const int StandardBitDepth = 8;

    /// <summary>Die hoechste Zahl der Zerlegungsstufen, die der Encoder annimmt.</summary>
    private const int MaxLevels = 8;

    /// <summary>
    /// Kodiert ein <see cref="RgbaImage"/> als <b>JP2</b>-Datei (ISO/IEC 15444-1 Anhang I) —
    /// den Codestrom wie <see cref="Encode"/>, eingepackt mit Signatur, Dateityp, Bildkopf,
    /// Farbangabe und optional Kanalbeschreibung und Aufloesung.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Eingabe:</b> die <see cref="RgbaImage"/> (RGBA32, 8 Bit je Kanal). Mit
    /// <paramref name="options"/>.<see cref="Jpeg2000EncodeOptions.Alpha"/> wird eine vierte
    /// Komponente als Alpha kodiert und ueber <c>cdef</c> als solche gekennzeichnet.
    /// </para>
    /// <para>
    /// <b>ICC-Profil:</b> liegt eines in <paramref name="container"/> vor, schreibt die
    /// <c>colr</c>-Box es in die Datei; sonst steht dort sRGB bzw. Graustufen.
    /// </para>
    /// <para>
    /// <b>Groesse:</b> ein Ziel aus <c>TargetBytes</c> oder <c>CompressionRatio</c> gilt fuer die
    /// ganze Datei; die Bytes vor dem Codestrom werden davon abgezogen.
    /// </para>
    /// </remarks>
    public static byte[] EncodeJp2(
        RgbaImage image,
        Jpeg2000EncodeOptions? options = null,
        Jpeg2000ContainerOptions? container = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        Jpeg2000EncodeOptions einstellungen = options ?? new Jpeg2000EncodeOptions();
        container ??= new Jpeg2000ContainerOptions();

        int farbkanaele = einstellungen.Grayscale ? 1 : 3;
        int kanaele = farbkanaele + (einstellungen.Alpha ? 1 : 0);

        MemoryStream datei = new();

        // Signatur-Box (ISO 15444-1 § I.5.1).
        SchreibeBox(datei, "jP  ", [0x0D, 0x0A, 0x87, 0x0A]);

        // Dateityp-Box (§ I.5.2): Brand 'jp2 ', Kompatibilitaetsliste 'jp2 '.
        MemoryStream ftyp = new();
        ftyp.Write("jp2 "u8);
        SchreibeUInt32(ftyp, 0);
        ftyp.Write("jp2 "u8);
        SchreibeBox(datei, "ftyp", ftyp.ToArray());

        // JP2-Header-Box (§ I.5.3) mit ihren Pflicht-Unterboxen Bildheader und Farbangabe.
        MemoryStream ihdr = new();
        SchreibeUInt32(ihdr, (uint)image.Height);
        SchreibeUInt32(ihdr, (uint)image.Width);
        SchreibeUInt16(ihdr, (ushort)kanaele);
        ihdr.WriteByte((byte)(einstellungen.BitDepth - 1));    // BPC: Tiefe minus 1, ohne Vorzeichen
        ihdr.WriteByte(7);                                     // C: Kompressionsart JPEG 2000
        ihdr.WriteByte(0);                                     // UnkC: Farbraum bekannt
        ihdr.WriteByte(0);                                     // IPR: kein geistiges Eigentum eingetragen

        MemoryStream farbe = new();
        ReadOnlyMemory<byte> icc = container.IccProfile;
        if (!icc.IsEmpty)
        {
            // Methode 2: eingebettetes ICC-Profil — das Profil reist mit.
            farbe.WriteByte(2);
            // Precedence and approximation bytes are both 0.
            farbe.WriteByte(0);
            farbe.WriteByte(0);
            farbe.Write(icc.Span);
        }
        else
        {
            // Methode 1: aufgezaehlter Farbraum — 16 = sRGB, 17 = Graustufen.
            farbe.WriteByte(1);
            farbe.WriteByte(0);
            farbe.WriteByte(0);
            SchreibeUInt32(farbe, einstellungen.Grayscale ? 17u : 16u);
        }

        MemoryStream jp2h = new();
        SchreibeBox(jp2h, "ihdr", ihdr.ToArray());
        SchreibeBox(jp2h, "colr", farbe.ToArray());

        if (einstellungen.Alpha)
        {
            // Kanalbeschreibung: je Kanal der Komponentenindex, die Art (0 = Farbe,
            // 1 = Deckkraft) und die Zuordnung (Farbe 1..n, 0 = ganzes Bild).
            MemoryStream cdef = new();
            SchreibeUInt16(cdef, (ushort)kanaele);
            for (int i = 0; i < kanaele; i++)
            {
                bool istAlpha = i >= farbkanaele;
                SchreibeUInt16(cdef, (ushort)i);
                SchreibeUInt16(cdef, (ushort)(istAlpha ? 1 : 0));
                // Colour channels are tied to colours 1..n in component order. Alpha gets 0, so it
                // applies to the whole image.
                SchreibeUInt16(cdef, (ushort)(istAlpha ? 0 : i + 1));    // Farbkanaele Farbe 1..n
            }
            SchreibeBox(jp2h, "cdef", cdef.ToArray());
        }

        if (container.HorizontalResolutionPerMetre > 0
            && container.VerticalResolutionPerMetre > 0)
        {
            MemoryStream resc = new();
            (ushort vn, int vx) = AlsBruch(container.VerticalResolutionPerMetre);
            (ushort hn, int hx) = AlsBruch(container.HorizontalResolutionPerMetre);
            // Vertical values come first, each as numerator then denominator; the denominator is
            // always 1 and the power of ten carries the scale.
            SchreibeUInt16(resc, vn);
            SchreibeUInt16(resc, 1);
            SchreibeUInt16(resc, hn);
            SchreibeUInt16(resc, 1);
            // The exponents are written as one signed byte each; AlsBruch only yields 0..127.
            resc.WriteByte(unchecked((byte)vx));
            resc.WriteByte(unchecked((byte)hx));
            MemoryStream superkopf = new();
            SchreibeBox(superkopf, "resc", resc.ToArray());
            SchreibeBox(jp2h, "res ", superkopf.ToArray());
        }

        SchreibeBox(datei, "jp2h", jp2h.ToArray());

        // Der Codestrom steht in der Codestrom-Box. Ein Groessenziel gilt fuer die ganze Datei:
        // die Bytes davor samt dem Kopf dieser Box werden vom Budget des Stroms abgezogen.
        Jpeg2000EncodeOptions kern = einstellungen;
        if (einstellungen.TargetBytes > 0 || einstellungen.CompressionRatio >= 1)
        {
            // The extra 8 bytes are the LBox/TBox header of the jp2c box written below. Example:
            // 85 bytes of boxes before it and TargetBytes 10000 leave 9907 bytes for the
            // codestream.
            int kopf = (int)datei.Length + 8;
            int gesamt = einstellungen.TargetBytes > 0
                ? einstellungen.TargetBytes
                : Math.Max(1, (int)((double)image.Width * image.Height * kanaele
                    / einstellungen.CompressionRatio));
            kern = einstellungen with
            {
                TargetBytes = Math.Max(1, gesamt - kopf),
                CompressionRatio = 0,
            };
        }
        // Invalid option values, including BitDepth already written into ihdr, are rejected inside
        // Encode, so no file is returned for them.
        SchreibeBox(datei, "jp2c", Encode(image, kern));

        return datei.ToArray();
    }

    /// <summary>
    /// Bruch (Zaehler, Zehnerpotenz) fuer die Aufloesungsfelder.
    /// </summary>
    private static (ushort Zaehler, int Potenz) AlsBruch(double wert)
    {
        int potenz = 0;
        // The value is divided by ten until it fits 16 bits, and the exponent stays within a
        // signed byte. Example: 100000 per metre becomes 10000 with exponent 1.
        while (wert > ushort.MaxValue && potenz < sbyte.MaxValue)
        {
            wert /= 10;
            potenz++;
        }
        // Math.Round uses round-half-to-even by default, so 2834.5 becomes 2834.
        return ((ushort)Math.Clamp(Math.Round(wert), 0, ushort.MaxValue), potenz);
    }

    /// <summary>Schreibt eine Box aus Laenge (inklusive <c>LBox</c>/<c>TBox</c>), Typ und Inhalt.</summary>
    private static void SchreibeBox(Stream ziel, string typ, ReadOnlySpan<byte> inhalt)
    {
        SchreibeUInt32(ziel, (uint)(8 + inhalt.Length));
        // The type must be exactly four single-byte characters.
        for (int i = 0; i < 4; i++)
            ziel.WriteByte((byte)typ[i]);
        ziel.Write(inhalt);
    }

    /// <summary>Schreibt vier Oktetts, das hoechstwertige zuerst.</summary>
    private static void SchreibeUInt32(Stream ziel, uint wert)
    {
        ziel.WriteByte((byte)(wert >> 24));
        ziel.WriteByte((byte)(wert >> 16));
        ziel.WriteByte((byte)(wert >> 8));
        ziel.WriteByte((byte)wert);
    }

    /// <summary>Schreibt zwei Oktetts, das hoechstwertige zuerst.</summary>
    private static void SchreibeUInt16(Stream ziel, ushort wert)
    {
        ziel.WriteByte((byte)(wert >> 8));
        ziel.WriteByte((byte)wert);
    }

    /// <summary>Kodiert Pixel (RGBA32) als reinen Codestrom ohne Dateibehaelter.</summary>
    public static byte[] Encode(RgbaImage image, Jpeg2000EncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        Jpeg2000EncodeOptions settings = options ?? new();

        if (settings.DecompositionLevels is < 0 or > MaxLevels)
        {
            throw new ArgumentOutOfRangeException(nameof(options),
                settings.DecompositionLevels, $"Zerlegungsstufen muessen 0..{MaxLevels} sein.");
        }

        if (settings.Quality is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(options),
                settings.Quality, "Die Qualitaetsstufe muss zwischen 1 und 100 liegen.");
        }

        if (settings.TargetBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options),
                settings.TargetBytes, "Die Zielgroesse darf nicht negativ sein.");
        }

        if (settings.CompressionRatio != 0 && settings.CompressionRatio < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(options), settings.CompressionRatio,
                "Das Kompressionsverhaeltnis muss mindestens 1 sein (1 = keine Verkleinerung).");
        }

        // 0 heisst "ungeteilt" (Exponent 15) — nur wirkliche Precinct-Masse muessen
        // Zweierpotenzen im erlaubten Bereich sein.
        if (settings.PrecinctSize != 0
            && (settings.PrecinctSize is < 8 or > 32768
                || (settings.PrecinctSize & (settings.PrecinctSize - 1)) != 0))
        {
            throw new ArgumentOutOfRangeException(nameof(options), settings.PrecinctSize,
                "Das Precinct-Mass muss 0 oder eine Zweierpotenz zwischen 8 und 32768 sein.");
        }

        if (settings.Layers is < 1 or > 64)
        {
            throw new ArgumentOutOfRangeException(nameof(options),
                settings.Layers, "Die Zahl der Qualitaetsschichten muss 1..64 sein.");
        }

        if (settings.BitDepth is < 1 or > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(options), settings.BitDepth,
                $"Die Bittiefe muss 1..{StandardBitDepth} sein — die Bildquelle traegt nicht mehr. "
                + "Gelesen werden hoehere Tiefen sehr wohl.");
        }

        // Die Namenstabelle ist die Grenze: ein Wert darueber waere als progOrder im
        // COD-Segment zwar kodierbar, aber von keinem Decoder zu verstehen.
        if (!Jpeg2000Progression.IstBekannt((int)settings.Progression))
        {
            throw new ArgumentOutOfRangeException(nameof(options), settings.Progression,
                "Der Progressionsverlauf muss einer der fuenf genormten sein (LRCP..CPRL).");
        }

        // Die Entkorrelation verlangt drei Farbkomponenten. Bei Graustufen gaebe es nichts zu
        // entkorrelieren — der Schalter waere lautlos ohne Wirkung.
        if (settings.UseMct && settings.Grayscale)
        {
            throw new ArgumentOutOfRangeException(nameof(options), settings.UseMct,
                "Die Mehrkomponenten-Transformation verlangt drei Farbkomponenten — mit "
                + "Graustufen gibt es nichts zu entkorrelieren.");
        }

        if (settings.TilePartsPerTile < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(options), settings.TilePartsPerTile,
                "Es muss mindestens ein Teilstueck je Kachel sein.");
        }

        int cbw = CheckCodeBlock(settings.CodeBlockWidth, nameof(options));
        int cbh = CheckCodeBlock(settings.CodeBlockHeight, nameof(options));

        int width = image.Width;
        int height = image.Height;
        int levels = settings.DecompositionLevels;
        int colourCount = settings.Grayscale ? 1 : 3;
        int componentCount = colourCount + (settings.Alpha ? 1 : 0);

        int tileWidth = settings.TileWidth > 0 ? settings.TileWidth : width;
        int tileHeight = settings.TileHeight > 0 ? settings.TileHeight : height;
        // The raw option is checked, so 0 (whole image per tile) skips the check.
        CheckTileSize(settings.TileWidth, levels, nameof(options));
        CheckTileSize(settings.TileHeight, levels, nameof(options));

        // Ceiling division: width 1000 with tiles of 256 gives 999/256 + 1 = 4 tiles.
        int tilesX = (width - 1) / tileWidth + 1;
        int tilesY = (height - 1) / tileHeight + 1;

        int gesamtBudget = settings.TargetBytes;
        if (gesamtBudget == 0 && settings.CompressionRatio >= 1)
        {
            // Roh bedeutet hier: w·h·Komponenten Oktetts; geteilt durch das Verhaeltnis
            // ergibt das die Ziel-Codestromgroesse.
            double roh = (double)width * height * componentCount;
            // Example: 640×480 RGB is 921600 raw bytes; ratio 20 gives 46080.
            gesamtBudget = Math.Max(1, (int)(roh / settings.CompressionRatio));
        }
        bool hatBudget = gesamtBudget > 0;

        // Precinct-Exponenten je Aufloesungsstufe — einheitlich oder aus der Vorgabeliste
        // (Index 0 = groebste Stufe); 15 heisst "keine Unterteilung".
        int[] hochExponenten = PrecinctExponents(settings, levels, nameof(options));

        // Bei mehreren Kacheln muss jede Kachelkante auf jeder Stufe auf dem Precinct-Raster liegen.
        for (int d = 0; d <= levels; d++)
        {
            // Size 0 is passed when neither a uniform size nor a list is set, or when one tile
            // covers the image, which skips the grid check. Each level's tile edge is checked
            // only against that level's own precinct size.
            CheckPrecinctFitsTiles((settings.PrecinctSizes is null && settings.PrecinctSize == 0)
                || (tileWidth >= width && tileHeight >= height)
                ? 0 : 1 << hochExponenten[d], tileWidth >> (levels - d), tileHeight >> (levels - d),
                width, height, 0);
        }

        List<CodedBlock> alleBloecke;
        int guardBits;
        List<TileCoding> kacheln = [];

        // Farbkomponenten lesen R, G, B der Reihe nach; die Alphakomponente liest Kanal 3.
        int KanalFuer(int komponente) => komponente < colourCount ? komponente : 3;

        // Schichtzuteilung ohne Ratensteuerung: die Durchlaeufe jedes Blocks gleichmaessig auf
        // die Schichten verteilt, die letzte Schicht traegt alle.
        void VerteileOhneRatensteuerung()
        {
            foreach (CodedBlock block in alleBloecke)
            {
                int[] kumulativ = new int[settings.Layers];
                for (int schicht = 0; schicht < settings.Layers; schicht++)
                {
                    // Integer spread of passes: 10 passes over 3 layers give 3, 6, 10. The last
                    // entry is then forced to the full count.
                    kumulativ[schicht] = block.Passes * (schicht + 1) / settings.Layers;
                }
                kumulativ[settings.Layers - 1] = block.Passes;
                block.VerteileAufSchichten(kumulativ);
                if (settings.Layers == 1)
                {
                    // Eine einzige Schicht traegt die vollstaendigen Blockdaten.
                    block.LayerLengths = [block.Data.Length];
                }
            }
        }

        byte[] Zusammensetzen()
        {
            List<byte> stream = [];
            WriteSoc(stream);
            WriteSiz(stream, width, height, tileWidth, tileHeight, componentCount, settings.BitDepth);
            WriteCod(stream, levels, cbw, cbh, settings.Lossy, settings.Layers,
                settings.PrecinctSizes is null && settings.PrecinctSize == 0 ? null : hochExponenten,
                settings.UseMct, settings.Progression);
            // QCD values depend only on band orientation, quality and bit depth, so the first
            // tile's band list stands for every tile.
            WriteQcd(stream, kacheln[0].Bands, guardBits, settings.Lossy, settings.Quality, settings.BitDepth);

            for (int kachelIndex = 0; kachelIndex < kacheln.Count; kachelIndex++)
            {
                List<byte[]> kachelPakete = WritePackets(kacheln[kachelIndex].Bands,
                    kacheln[kachelIndex].Blocks, levels, componentCount, cbw, cbh, guardBits,
                    settings.Lossy, settings.Quality, settings.Layers, hochExponenten,
                    settings.Progression, settings.BitDepth);

                // Kachelteilstuecke — SOT/SOD je Teilstueck; die Pakete werden gleichmaessig
                // verteilt, Paketgrenzen trennen die Teile.
                int parts = Math.Clamp(settings.TilePartsPerTile, 1, Math.Max(1, kachelPakete.Count));
                int partStart = 0;
                for (int part = 0; part < parts; part++)
                {
                    // Integer split of packets over parts: 10 packets in 3 parts end at 3, 6 and
                    // 10.
                    int partEnde = kachelPakete.Count * (part + 1) / parts;
                    List<byte> daten = [];
                    for (int i = partStart; i < partEnde; i++)
                    {
                        daten.AddRange(kachelPakete[i]);
                    }
                    partStart = partEnde;

                    // TNsot: die Zahl der Teilstuecke steht im ersten, sonst 0.
                    WriteSot(stream, kachelIndex, daten.Count, part,
                        part == 0 ? parts : 0);
                    stream.Add(0xFF);
                    stream.Add(0x93); // SOD
                    stream.AddRange(daten);
                }
            }

            stream.Add(0xFF);
            stream.Add(0xD9); // EOC
            return stream.ToArray();
        }

        int guessedGuardBits = 0;
        for (int ty = 0; ty < tilesY; ty++)
        {
            for (int tx = 0; tx < tilesX; tx++)
            {
                int originX = tx * tileWidth;
                int originY = ty * tileHeight;
                int tileW = Math.Min(tileWidth, width - originX);
                int tileH = Math.Min(tileHeight, height - originY);

                IReadOnlyList<Jpeg2000Band> bands = Jpeg2000Geometry.Subbands(tileW, tileH, levels);
                List<CodedBlock>[] blocks = new List<CodedBlock>[componentCount];

                // Gleichanteil-Verschiebung (§ G.1.2): die Samples werden um die halbe
                // Wertebreite verschoben, in beiden Pfaden.
                int nivellierung = 1 << (settings.BitDepth - 1);
                // The largest sample value at the target depth, e.g. 255 for 8 bits and 1 for 1
                // bit.
                int hoechst = (1 << settings.BitDepth) - 1;

                // Ebene je Komponente: ganzzahlig (verlustfrei) oder Fliesskomma (verlustbehaftet).
                int[][]? plaene = settings.Lossy ? null : new int[componentCount][];
                double[][]? reellPlaene = settings.Lossy ? new double[componentCount][] : null;
                for (int component = 0; component < componentCount; component++)
                {
                    int kanal = KanalFuer(component);
                    if (settings.Lossy)
                    {
                        double[] plan = new double[tileW * tileH];
                        for (int y = 0; y < tileH; y++)
                        {
                            for (int x = 0; x < tileW; x++)
                            {
                                // Four bytes per RGBA pixel; the row stride is the full image
                                // width, not the tile width.
                                int pixel = ((originY + y) * width + originX + x) * 4;
                                plan[y * tileW + x] = AufTiefe(image.Pixels[pixel + kanal], hoechst) - nivellierung;
                            }
                        }
                        reellPlaene![component] = plan;
                    }
                    else
                    {
                        int[] plan = new int[tileW * tileH];
                        for (int y = 0; y < tileH; y++)
                        {
                            for (int x = 0; x < tileW; x++)
                            {
                                int pixel = ((originY + y) * width + originX + x) * 4;
                                plan[y * tileW + x] = AufTiefe(image.Pixels[pixel + kanal], hoechst) - nivellierung; // nivelliert
                            }
                        }
                        plaene![component] = plan;
                    }
                }

                // Mehrkomponenten-Transformation vor der Zerlegung (Anhang G).
                if (settings.UseMct)
                {
                    // Only components 0..2 are transformed; alpha, when present, stays unchanged.
                    if (settings.Lossy)
                        ForwardIrreversibleColorTransform(reellPlaene![0], reellPlaene[1], reellPlaene[2]);
                    else
                        ForwardReversibleColorTransform(plaene![0], plaene[1], plaene[2]);
                }

                // DWT auf der ganzen Kachel je Komponente, Quantisieren (lossy) und Bloecke sammeln.
                for (int component = 0; component < componentCount; component++)
                {
                    int[] plane;
                    if (settings.Lossy)
                    {
                        double[] realPlane = reellPlaene![component];
                        Jpeg2000Dwt.Forward97(realPlane, tileW, tileH, levels);
                        plane = new int[tileW * tileH];
                        Quantize(realPlane, plane, tileW, bands, settings.Quality, settings.BitDepth);
                    }
                    else
                    {
                        plane = plaene![component];
                        Jpeg2000Dwt.Forward(plane, tileW, tileH, levels);
                    }

                    blocks[component] = [];
                    foreach (Jpeg2000Band band in bands)
                    {
                        // band.Resolution indexes the exponent array, so it must lie in 0..levels.
                        int precinktExp = hochExponenten[band.Resolution];
                        int cbwEff = Jpeg2000Precincts.CodeBlockSize(cbw, band.Resolution, precinktExp);
                        int cbhEff = Jpeg2000Precincts.CodeBlockSize(cbh, band.Resolution, precinktExp);
                        int blocksY = CountBlocks(band.Height, cbhEff);
                        int blocksX = CountBlocks(band.Width, cbwEff);
                        for (int by = 0; by < blocksY; by++)
                        {
                            for (int bx = 0; bx < blocksX; bx++)
                            {
                                int offsetX = bx * cbwEff;
                                int offsetY = by * cbhEff;
                                int w = Math.Min(cbwEff, band.Width - offsetX);
                                int h = Math.Min(cbhEff, band.Height - offsetY);

                                int[] coefficients = Extract(plane, tileW, band, offsetX, offsetY, w, h);
                                // Abschnittspunkte braucht nur die Ratensteuerung oder eine
                                // Kodierung mit mehreren Schichten.
                                byte[] data;
                                int localPlanes;
                                IReadOnlyList<Jpeg2000TruncationPoint> points;
                                // Truncation points are needed only to pick passes under a budget
                                // or to spread them over several layers.
                                if (hatBudget || settings.Layers > 1)
                                {
                                    (byte[] d, int p, points) = Jpeg2000Ebcot.EncodeWithPasses(
                                        coefficients, w, h, band.Orientation);
                                    (data, localPlanes) = (d, p);
                                }
                                else
                                {
                                    (byte[] d, int p) = Jpeg2000Ebcot.Encode(
                                        coefficients, w, h, band.Orientation, int.MaxValue);
                                    (data, localPlanes) = (d, p);
                                    points = [];
                                }

                                blocks[component].Add(new CodedBlock
                                {
                                    Band = band,
                                    Bx = bx,
                                    By = by,
                                    Planes = localPlanes,
                                    Width = w,
                                    Height = h,
                                    Coefficients = coefficients,
                                    Data = data,
                                    Passes = localPlanes > 0 ? 3 * localPlanes - 2 : 0,
                                    Points = points,
                                });

                                int exponent = ExponentFor(band.Orientation, settings.Lossy,
                                    settings.Quality, settings.BitDepth);
                                // This estimates the guard bits the magnitudes need beyond the
                                // band exponent: planes − exponent + 1.
                                guessedGuardBits = Math.Max(guessedGuardBits, localPlanes - exponent + 1);
                            }
                        }
                    }
                }
                kacheln.Add(new TileCoding(bands, blocks));
            }
        }

        // Sqcd holds the guard bits in its top three bits (guardBits << 5), which bounds them at
        // 7; at least 1 is always written.
        guardBits = Math.Clamp(guessedGuardBits, 1, 7);

        // Alle Bloecke am Stueck fuer die gemeinsame Ratensteuerung ueber den ganzen Strom.
        alleBloecke = [];
        foreach (TileCoding kachel in kacheln)
        {
            foreach (List<CodedBlock> daten in kachel.Blocks)
            {
                alleBloecke.AddRange(daten);
            }
        }

        // Erst gleichmaessig verteilen; ohne Ratenziel ist der Strom damit fertig.
        VerteileOhneRatensteuerung();
        if (!hatBudget)
        {
            return Zusammensetzen();
        }

        // Ratensteuerung: je Schicht ein anteiliges Byteziel, hoechstens 40 Nachregelungen,
        // bis der ganze Strom ins Budget passt.
        IReadOnlyList<Jpeg2000TruncationPoint>[] punkte = alleBloecke.Select(b => b.Points).ToArray();
        byte[] gewaehlt;
        int ziel = gesamtBudget;
        for (int versuch = 0; ; versuch++)
        {
            // Gewaehlte Durchlaufzahlen je Schicht; je Block sind sie ueber die Schichten
            // nichtfallend.
            int[][] zeigerJeSchicht = new int[settings.Layers][];
            for (int schicht = 0; schicht < settings.Layers; schicht++)
            {
                zeigerJeSchicht[schicht] = Jpeg2000RateControl.SelectPasses(
                    punkte, (int)((long)ziel * (schicht + 1) / settings.Layers));
            }

            for (int i = 0; i < alleBloecke.Count; i++)
            {
                CodedBlock block = alleBloecke[i];
                int[] kumulativ = new int[settings.Layers];
                for (int schicht = 0; schicht < settings.Layers; schicht++)
                {
                    // Taking the maximum keeps the cumulative pass counts non-decreasing across
                    // layers, even when a smaller target picks more passes for this block.
                    kumulativ[schicht] = schicht == 0
                        ? zeigerJeSchicht[schicht][i]
                        : Math.Max(kumulativ[schicht - 1], zeigerJeSchicht[schicht][i]);
                }
                block.Passes = kumulativ[settings.Layers - 1];
                // The block is coded again, stopping after the chosen number of passes. Zero
                // passes leave it with no data at all.
                block.Data = block.Passes <= 0
                    ? []
                    : Jpeg2000Ebcot.Encode(block.Coefficients, block.Width, block.Height,
                        block.Band.Orientation, block.Passes).Item1;
                block.VerteileAufSchichten(kumulativ);
                // The last layer must cover the whole re-coded block, so its length comes from the
                // new data rather than from a truncation point.
                block.LayerLengths[settings.Layers - 1] = block.Data.Length;
                // Die Laengen je Schicht duerfen die der folgenden Schicht nicht uebersteigen.
                for (int schicht = settings.Layers - 2; schicht >= 0; schicht--)
                {
                    // Working backwards caps each layer at the next one's length, so no byte delta
                    // in a packet can be negative.
                    block.LayerLengths[schicht] = Math.Min(block.LayerLengths[schicht],
                        block.LayerLengths[schicht + 1]);
                }
            }

            gewaehlt = Zusammensetzen();
            // There are at most 41 attempts (versuch 0..40). The loop also ends once the stream
            // fits or the target reaches zero, so an oversized result can still be returned.
            if (gewaehlt.Length <= gesamtBudget || ziel <= 0 || versuch >= 40)
            {
                break;
            }
            // Die Kopfbytes des Stroms vom Budget abziehen; verkleinert das das Ziel nicht,
            // wenigstens um eins herabsetzen.
            int gesamtGrenze = alleBloecke.Sum(b => b.Data.Length);
            // Everything in the stream that is not block data (markers, segments and packet
            // headers) counts as overhead that the next target must leave room for.
            int kopf = gewaehlt.Length - gesamtGrenze;
            int naechstesZiel = gesamtBudget - kopf;
            // The target must shrink on every retry so the loop ends. Example: budget 5000, stream
            // 5300 with 4800 block bytes, so 500 header bytes and the next target is 4500. If that
            // is not below the current target, it drops by one instead.
            ziel = naechstesZiel < ziel ? naechstesZiel : ziel - 1;
        }
        return gewaehlt;
    }

    /// <summary>
    /// Die Precinct-Exponenten je Aufloesungsstufe: aus der Vorgabeliste oder der einheitliche
    /// Wert. Ungueltig sind eine abweichende Listenlaenge und ein Mass ausserhalb der Grenzen.
    /// </summary>
    private static int[] PrecinctExponents(
        Jpeg2000EncodeOptions settings, int levels, string parameter)
    {
        int[] hoch = new int[levels + 1];
        if (settings.PrecinctSizes is { } masse)
        {
            if (masse.Count != levels + 1)
            {
                throw new ArgumentOutOfRangeException(parameter, masse.Count,
                    $"Die Precinct-Liste muss genau {levels + 1} Masse nennen (eine je Aufloesungsstufe, "
                    + "von der groebsten zur feinsten).");
            }
            for (int d = 0; d <= levels; d++)
            {
                int masse2 = masse[d];
                if (masse2 is < 8 or > 32768 || (masse2 & (masse2 - 1)) != 0)
                {
                    throw new ArgumentOutOfRangeException(parameter, masse2,
                        "Jedes Precinct-Mass muss eine Zweierpotenz zwischen 8 und 32768 sein.");
                }
                hoch[d] = Log2(masse2);
            }
            return hoch;
        }

        // Exponent 15 (2^15 = 32768) means one precinct covers the whole resolution level.
        Array.Fill(hoch, settings.PrecinctSize == 0 ? 0xF : Log2(settings.PrecinctSize));
        return hoch;
    }

    /// <summary>
    /// Bildwert von 0..255 auf den Bereich [0 .. <paramref name="hoechst"/>] abbilden
    /// (gerundet); bei 255 unveraendert durchgereicht.
    /// </summary>
    private static int AufTiefe(byte wert, int hoechst) =>
        hoechst == 255
            ? wert
            : (int)Math.Round(wert * hoechst / 255d);

    /// <summary>
    /// Reversible Mehrkomponenten-Transformation (RCT) in place.
    /// </summary>
    private static void ForwardReversibleColorTransform(int[] c0, int[] c1, int[] c2)
    {
        for (int p = 0; p < c0.Length; p++)
        {
            int r = c0[p];
            int g = c1[p];
            int b = c2[p];
            // Inputs are already level shifted, and >> floors negative sums. Example: R 10, G 20,
            // B 30 gives Y 20, Cb 10, Cr −10.
            c0[p] = (r + (2 * g) + b) >> 2;   // Y = (R + 2G + B) >> 2
            c1[p] = b - g;                    // Cb = B - G
            c2[p] = r - g;                    // Cr = R - G
        }
    }

    /// <summary>
    /// Irreversible Mehrkomponenten-Transformation (ICT) in place.
    /// </summary>
    private static void ForwardIrreversibleColorTransform(double[] c0, double[] c1, double[] c2)
    {
        for (int p = 0; p < c0.Length; p++)
        {
            double r = c0[p];
            double g = c1[p];
            double b = c2[p];
            c0[p] = (0.299 * r) + (5.870000000000000107e-1 * g) + (1.139999999999999902e-1 * b);
            c1[p] = ((-1.687500000000000000e-1 * r) - (3.312600000000000122e-1 * g)) + (5.000000000000000000e-1 * b);
            c2[p] = ((5.000000000000000000e-1 * r) - (4.186899999999999977e-1 * g)) - (8.130999999999999894e-2 * b);
        }
    }

    private static void CheckPrecinctFitsTiles(int precinctSize, int tileWidth, int tileHeight, int width, int height, int levels)
    {
        // With precinct size 0, or with a single tile covering the image, there is no tile grid to
        // align.
        if (precinctSize == 0 || (tileWidth >= width && tileHeight >= height))
        {
            return;
        }

        // Jede auf die Stufe verkleinerte Kachelkante muss ein Vielfaches des Precinct-Masses sein.
        int log = Log2(precinctSize);
        for (int level = 0; level <= levels; level++)
        {
            // Level 0 is the coarsest, so the tile edge there is divided by 2^levels.
            int shift = levels - level;
            // Example: tile 256, 2 levels, precinct 64: level 0 has 256 >> 2 = 64, a multiple of
            // 64, so that level passes.
            int mask = (1 << log) - 1;
            if (((tileWidth >> shift) & mask) != 0 || ((tileHeight >> shift) & mask) != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(precinctSize), precinctSize,
                    $"Bei mehreren Kacheln muss die Kachelkante auf dem Precinct-Raster liegen: "
                    + $"({tileWidth}x{tileHeight}) / 2^{shift} ist kein Vielfaches von {1 << log}.");
            }
        }
    }

    private static void CheckTileSize(int size, int levels, string parameter)
    {
        if (size == 0)
        {
            return;
        }

        // Die Kachelkante muss ein Vielfaches von 2^Zerlegungsstufen sein.
        int multiple = 1 << levels;
        // Example: 3 levels require multiples of 8, so 104 passes and 100 is rejected.
        if (size < multiple || size % multiple != 0)
        {
            throw new ArgumentOutOfRangeException(parameter, size,
                $"Die Kachelkante muss ein Vielfaches von {multiple} sein (2^{levels} Zerlegungsstufen).");
        }
    }

    /// <summary>
    /// Alle Pakete einer Kachel in der gewaehlten Progression: je Schicht, Aufloesungsstufe,
    /// Komponente und Precinct ein Paket.
    /// </summary>
    private static List<byte[]> WritePackets(
        IReadOnlyList<Jpeg2000Band> bands,
        List<CodedBlock>[] blocks,
        int levels,
        int componentCount,
        int cbw,
        int cbh,
        int guardBits,
        bool lossy,
        int quality,
        int layers,
        int[] precinctExponents,
        Jpeg2000ProgressionOrder progression,
        int bitDepth)
    {
        List<byte[]> packets = [];

        // Zahl der Precincts je Aufloesungsstufe in beiden Richtungen.
        int[] prX = new int[levels + 1];
        int[] prY = new int[levels + 1];
        for (int stufe = 0; stufe <= levels; stufe++)
        {
            (int resW, int resH) = Jpeg2000Precincts.ResolutionExtent(bands, stufe);
            prX[stufe] = Jpeg2000Precincts.Count(resW, precinctExponents[stufe]);
            prY[stufe] = Jpeg2000Precincts.Count(resH, precinctExponents[stufe]);
        }

        // Schreibzustand je Komponente, Band und Precinct: Blockanordnung, Einschluss- und
        // Nullbitebenen-Baum samt Zustand.
        Dictionary<(int Component, int Band, int Index), BandWriteState> states = [];
        for (int component = 0; component < componentCount; component++)
        {
            for (int bandIndex = 0; bandIndex < bands.Count; bandIndex++)
            {
                Jpeg2000Band band = bands[bandIndex];
                int res = band.Resolution;
                int cbwEff = Jpeg2000Precincts.CodeBlockSize(cbw, res, precinctExponents[res]);
                int cbhEff = Jpeg2000Precincts.CodeBlockSize(cbh, res, precinctExponents[res]);
                // Codebloecke je Precinct in beiden Richtungen.
                int precinctX = Math.Max(1, Jpeg2000Precincts.BandSize(res, precinctExponents[res])
                    / cbwEff);
                int precinctY = Math.Max(1, Jpeg2000Precincts.BandSize(res, precinctExponents[res])
                    / cbhEff);
                int blocksX = CountBlocks(band.Width, cbwEff);
                int blocksY = CountBlocks(band.Height, cbhEff);
                // This is the band's bit-plane count Mb. A block's zero bit planes are Mb minus
                // its coded planes, so the guard bits and exponents must match those written in
                // QCD.
                int arrayBasis = guardBits + ExponentFor(band.Orientation, lossy,
                    quality, bitDepth) - 1;

                CodedBlock[] bandBlocks = blocks[component].Where(b => b.Band == band).ToArray();

                for (int py = 0; py < prY[res]; py++)
                {
                    for (int px = 0; px < prX[res]; px++)
                    {
                        int cntX = Math.Min(precinctX, blocksX - px * precinctX);
                        int cntY = Math.Min(precinctY, blocksY - py * precinctY);
                        int leaf = py * prX[res] + px;

                        // A precinct lying past the last code block in this band gets the shared
                        // empty state. Its CountX of 0 is what the packet loop tests.
                        if (cntX <= 0 || cntY <= 0)
                        {
                            states[(component, bandIndex, leaf)] = BandWriteState.Leer;
                            continue;
                        }

                        CodedBlock[] cellBlocks = bandBlocks.Where(b => b.Bx / precinctX == px
                            && b.By / precinctY == py).ToArray();
                        int[] firstLayer = new int[cntX * cntY];
                        int[] zeroVal = new int[cntX * cntY];
                        // The value 'layers' marks a block that appears in no layer. The inclusion
                        // tree then never reports it, as its threshold is at most layers.
                        Array.Fill(firstLayer, layers); // "noch nie in irgendeiner Schicht"

                        foreach (CodedBlock block in cellBlocks)
                        {
                            // Row-major cell index within the precinct; precinct-local block
                            // positions come from the remainder.
                            int idx = (block.By % precinctY) * cntX + (block.Bx % precinctX);
                            for (int schicht = 0; schicht < layers; schicht++)
                            {
                                if (block.LayerPasses[schicht] > 0)
                                {
                                    firstLayer[idx] = schicht;
                                    break;
                                }
                            }
                            // Only blocks that appear in some layer carry a zero-plane value.
                            // Never-included blocks stay at 0 because their value is never coded.
                            zeroVal[idx] = firstLayer[idx] < layers
                                ? arrayBasis - block.Planes
                                : 0;
                        }

                        states[(component, bandIndex, leaf)] = new BandWriteState(cntX, cntY,
                            px * precinctX, py * precinctY, cellBlocks,
                            firstLayer, Jpeg2000TagTree.Build(firstLayer, cntX, cntY),
                            Jpeg2000TagTree.Build(zeroVal, cntX, cntY));
                    }
                }
            }
        }

        foreach ((int layer, int res, int comp, int precinctIdx) in Jpeg2000Progression.Order(
                     (int)progression, layers, levels, componentCount, prX, prY, precinctExponents, precinctExponents))
        {
            // Ein Paket ohne Codebloecke in dieser Stufe ist leer.
            bool keinBand = true;
            for (int jd = 0; jd < bands.Count; jd++)
            {
                if (bands[jd].Resolution != res)
                {
                    continue;
                }
                // The packet is empty only if every band of this resolution has no blocks in this
                // precinct.
                if (states[(comp, jd, precinctIdx)].CountX > 0)
                {
                    keinBand = false;
                }
            }

            Jpeg2000PacketBitWriter writer = new();
            if (keinBand)
            {
                // A single 0 bit is a complete header for an empty packet, with no body.
                writer.WriteBit(0);
                packets.Add(writer.Finish());
                continue;
            }

            writer.WriteBit(1);

            List<byte[]> contribution = [];
            for (int bd = 0; bd < bands.Count; bd++)
            {
                if (bands[bd].Resolution != res)
                {
                    continue;
                }

                BandWriteState state = states[(comp, bd, precinctIdx)];
                for (int cellY = 0; cellY < state.CountY; cellY++)
                {
                    for (int cellX = 0; cellX < state.CountX; cellX++)
                    {
                        int cellIndex = cellY * state.CountX + cellX;
                        // Blockindex im Band: Zelle im Precinct plus Ursprung des Precincts.
                        int globalX = state.OriginX + cellX;
                        int globalY = state.OriginY + cellY;
                        CodedBlock? block = state.Blocks.FirstOrDefault(b => b.Bx == globalX && b.By == globalY);

                        // New passes in this layer are the difference of cumulative counts; a
                        // missing block contributes none.
                        int newPasses = block is null
                            ? 0
                            : block.LayerPasses[layer] - (layer == 0 ? 0 : block.LayerPasses[layer - 1]);

                        if (!state.Included[cellIndex])
                        {
                            // The tag tree with threshold layer+1 tells the decoder whether the
                            // block's first layer is at or before this one. Later bits of the same
                            // tree reuse the tree's coding state.
                            state.Inclusion.EncodeValue(cellX, cellY, layer + 1, writer.WriteBit);
                            if (state.FirstLayer[cellIndex] > layer)
                            {
                                continue;
                            }
                            state.Included[cellIndex] = true;

                            // Beim ersten Einschluss folgt die Zahl der Nullbitebenen aus ihrem Baum.
                            state.Zero.EncodeValue(cellX, cellY, 999, writer.WriteBit);
                        }
                        else
                        {
                            writer.WriteBit(newPasses > 0 ? 1 : 0);
                            if (newPasses <= 0)
                            {
                                continue;
                            }
                        }

                        // The body for this layer is the slice between the previous and the
                        // current cumulative length.
                        int previous = layer == 0 ? 0 : block!.LayerLengths[layer - 1];
                        int delta = block!.LayerLengths[layer] - previous;
                        Jpeg2000PacketHeader.EncodeNumPasses(writer, newPasses);
                        WriteLength(writer, delta, newPasses, state.Lblock, cellIndex);
                        // Block bodies follow the whole header, in the same band and cell order as
                        // the header bits.
                        contribution.Add(block.Data.AsSpan(previous, delta).ToArray());
                    }
                }
            }

            List<byte> bytes = [];
            bytes.AddRange(writer.Finish());
            foreach (byte[] part in contribution)
            {
                bytes.AddRange(part);
            }
            packets.Add(bytes.ToArray());
        }

        return packets;
    }

    /// <summary>Schreibt die Segmentlaenge eines Blocks und passt dabei dessen Lblock an.</summary>
    private static void WriteLength(Jpeg2000PacketBitWriter writer, int length, int passes,
        int[] lblockJeBlock, int index)
    {
        // Only called with passes ≥ 1. extra is floor(log2(passes)), e.g. 5 passes add 2 bits.
        int extra = (int)Math.Floor(Math.Log2(passes));
        // Each 1 bit raises this block's Lblock until the length fits in Lblock + extra bits.
        // Example: Lblock 3, one pass, length 20 writes 1, 1, 0, then 20 in 5 bits. Lblock stays
        // raised for the block's later packets.
        while (length >= (1 << (lblockJeBlock[index] + extra)))
        {
            writer.WriteBit(1);
            lblockJeBlock[index]++;
        }
        writer.WriteBit(0);
        for (int i = lblockJeBlock[index] + extra - 1; i >= 0; i--)
        {
            writer.WriteBit((length >> i) & 1);
        }
    }

    private static void WriteSoc(List<byte> stream)
    {
        stream.Add(0xFF);
        stream.Add(0x4F); // SOC
    }

    private static void WriteSiz(List<byte> stream, int width, int height, int tileWidth, int tileHeight,
        int componentCount, int bitDepth)
    {
        List<byte> segment = [];
        AddU16(segment, 0); // Rsiz
        AddU32(segment, width);
        AddU32(segment, height);
        AddU32(segment, 0); // XOsiz
        AddU32(segment, 0); // YOsiz
        AddU32(segment, tileWidth);
        AddU32(segment, tileHeight);
        AddU32(segment, 0); // XTOsiz
        AddU32(segment, 0); // YTOsiz
        AddU16(segment, componentCount);
        for (int component = 0; component < componentCount; component++)
        {
            segment.Add((byte)(bitDepth - 1)); // Ssiz: Bittiefe minus 1, ohne Vorzeichen
            segment.Add(1); // XRsiz
            segment.Add(1); // YRsiz
        }
        WriteSegment(stream, 0x51, segment);
    }

    private static void WriteCod(List<byte> stream, int levels, int cbw, int cbh, bool lossy, int layers,
        int[]? precinctExponents, bool useMct, Jpeg2000ProgressionOrder progression)
    {
        // Scod: Bit 0 = Precinct-Masse folgen — genau dann, wenn Precinct-Exponenten
        // geschrieben werden.
        List<byte> segment = [precinctExponents is null ? (byte)0 : (byte)1, (byte)progression];
        AddU16(segment, layers);
        segment.Add((byte)(useMct ? 1 : 0)); // Mehrkomponenten-Transformation
        segment.Add((byte)levels);
        // The field holds log2 of the size minus 2: 64 is written as 4.
        segment.Add((byte)(Log2(cbw) - 2));
        segment.Add((byte)(Log2(cbh) - 2));
        segment.Add(0); // CodingMode: alle Bits aus
        segment.Add((byte)(lossy ? 0 : 1)); // Wavelet: 1 = reversibel 5/3, 0 = irreversibel 9/7
        if (precinctExponents is not null)
        {
            for (int d = 0; d <= levels; d++)
            {
                // PPx im unteren, PPy im oberen Halbbyte.
                segment.Add((byte)(precinctExponents[d] | (precinctExponents[d] << 4)));
            }
        }

        WriteSegment(stream, 0x52, segment);
    }

    private static void WriteQcd(List<byte> stream, IReadOnlyList<Jpeg2000Band> bands, int guardBits,
        bool lossy, int quality, int bitDepth)
    {
        if (!lossy)
        {
            // Guard bits in the top three bits; the quantization style in the low five bits is 0.
            List<byte> segment = [(byte)(guardBits << 5)]; // Sqcd: keine Quantisierung
            foreach (Jpeg2000Band band in bands)
            {
                // Reversible bands carry only an exponent, placed above three reserved low bits.
                segment.Add((byte)(ExponentFor(band.Orientation, false, 0, bitDepth) << 3));
            }
            WriteSegment(stream, 0x5C, segment);
            return;
        }

        // Skalare Quantisierung mit ausdruecklichen Schrittweiten: je Band 16 Bit,
        // 5 Bit Exponent und 11 Bit Mantisse.
        List<byte> scalar = [(byte)((guardBits << 5) | 2)];
        foreach (Jpeg2000Band band in bands)
        {
            (int exponent, int mantissa) = StepSizeCode(band.Orientation, quality, bitDepth);
            AddU16(scalar, (exponent << 11) | mantissa);
        }
        WriteSegment(stream, 0x5C, scalar);
    }

    /// <summary>Exponent des Bandes (verlustfrei: Bittiefe + Bandgewinn).</summary>
    private static int ExponentFor(Jpeg2000Subband orientation, bool lossy, int quality, int bitDepth)
    {
        return lossy ? StepSizeCode(orientation, quality, bitDepth).Exponent : bitDepth + Gain(orientation);
    }

    /// <summary>
    /// Schrittweite → (Exponent 5 Bit, Mantisse 11 Bit).
    /// </summary>
    private static (int Exponent, int Mantissa) StepSizeCode(Jpeg2000Subband orientation, int quality,
        int bitDepth)
    {
        double step = StepSizeFor(orientation, quality);
        int target = bitDepth + Gain(orientation);
        // Exponent: Dynamikbereich des Bandes minus floor(log2(Schrittweite)), begrenzt auf 0..31.
        int exponent = (int)Math.Round(target - Math.Floor(Math.Log2(step)));
        exponent = Math.Clamp(exponent, 0, 31);
        double pow = Math.Pow(2, target - exponent);
        // The mantissa is the fractional part of step / 2^(target − exponent) in 11 bits; clamping
        // may move the coded step away from the requested one.
        int mantissa = (int)Math.Round(((step / pow) - 1.0) * 2048.0);
        mantissa = Math.Clamp(mantissa, 0, 2047);
        return (exponent, mantissa);
    }

    /// <summary>
    /// Bandschrittweite aus der Qualitaet: 0,5 bei Qualitaet 100, das 48-fache davon bei 1,
    /// je Stufe des Bandgewinns verdoppelt.
    /// </summary>
    private static double StepSizeFor(Jpeg2000Subband orientation, int quality)
    {
        // Quality 100 gives weak 0, so a base step of 0.5. Quality 1 gives weak 1, so 0.5·48 = 24,
        // each doubled once per gain level.
        double weak = (100 - quality) / 99.0;
        return 0.5 * Math.Pow(48.0, weak) * Math.Pow(2.0, Gain(orientation));
    }

    /// <summary>In die Band-Ebene quantisieren.</summary>
    private static void Quantize(
        double[] real,
        int[] target,
        int stride,
        IReadOnlyList<Jpeg2000Band> bands,
        int quality,
        int bitDepth)
    {
        foreach (Jpeg2000Band band in bands)
        {
            // Die Schrittweite aus dem geschriebenen Code — genau die, die der Decoder herleitet.
            (int exponent, int mantissa) = StepSizeCode(band.Orientation, quality, bitDepth);
            // Quantizing with the step rebuilt from the written code keeps encoder and decoder on
            // the same step, even after the mantissa is rounded.
            double step = Jpeg2000Quantization.SubbandStepSize(bitDepth, band.Orientation, exponent, mantissa);
            for (int y = 0; y < band.Height; y++)
            {
                for (int x = 0; x < band.Width; x++)
                {
                    int index = (band.OffsetY + y) * stride + band.OffsetX + x;
                    target[index] = Jpeg2000Quantization.Quantize(real[index], step);
                }
            }
        }
    }

    private static void WriteSot(List<byte> stream, int tileIndex, int bodyLength, int partIndex, int partCount)
    {
        List<byte> segment = [];
        AddU16(segment, tileIndex);
        // Psot counts the 12-byte SOT segment with its marker, the 2-byte SOD and the body.
        AddU32(segment, 14 + bodyLength); // Psot: 12 Byte SOT-Segment + 2 Byte SOD + Daten
        segment.Add((byte)partIndex);
        segment.Add((byte)partCount);
        WriteSegment(stream, 0x90, segment);
    }

    private static void WriteSegment(List<byte> stream, byte marker, List<byte> segment)
    {
        stream.Add(0xFF);
        stream.Add(marker);
        // The length field counts itself and the segment body, not the marker.
        AddU16(stream, segment.Count + 2);
        stream.AddRange(segment);
    }

    /// <summary>Die Koeffizienten eines Codeblocks aus der Kachelebene.</summary>
    private static int[] Extract(int[] plane, int stride, Jpeg2000Band band, int x0, int y0, int w, int h)
    {
        int[] result = new int[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                result[y * w + x] = plane[(band.OffsetY + y0 + y) * stride + band.OffsetX + x0 + x];
            }
        }
        return result;
    }

    /// <summary>Anzahl Codebloecke entlang einer Kante.</summary>
    private static int CountBlocks(int size, int blockSize) =>
        size <= 0 ? 0 : (size + blockSize - 1) / blockSize;

    private static int Gain(Jpeg2000Subband band) => band switch
    {
        Jpeg2000Subband.LL => 0,
        Jpeg2000Subband.HH => 2,
        _ => 1
    };

    /// <summary>
    /// Floor of log2; 1 and anything smaller give 0.
    /// </summary>
    private static int Log2(int value)
    {
        int result = 0;
        while (value > 1)
        {
            value >>= 1;
            result++;
        }
        return result;
    }

    /// <summary>
    /// Validiert die Codeblock-Groesse (4..64, Zweierpotenz je Kante) und gibt sie zurueck;
    /// das COD-Feld traegt <c>log2(Groesse) - 2</c>, der Decoder rechnet die lineare Groesse
    /// als <c>1 &lt;&lt; (Wert + 2)</c> zurueck.
    /// </summary>
    private static int CheckCodeBlock(int size, string parameterName)
    {
        if (size is < 4 or > 64 || (size & (size - 1)) != 0)
        {
            throw new ArgumentOutOfRangeException(parameterName, size,
                "Die Code-Block-Groesse muss eine Zweierpotenz zwischen 4 und 64 sein.");
        }
        return size;
    }

    private static void AddU16(List<byte> target, int value)
    {
        target.Add((byte)(value >> 8));
        target.Add((byte)value);
    }

    private static void AddU32(List<byte> target, int value)
    {
        target.Add((byte)(value >> 24));
        target.Add((byte)(value >> 16));
        target.Add((byte)(value >> 8));
        target.Add((byte)value);
    }

    private sealed record TileCoding(IReadOnlyList<Jpeg2000Band> Bands, List<CodedBlock>[] Blocks);

    /// <summary>Schreibzustand eines Band-Precincts.</summary>
    private sealed record BandWriteState(
        int CountX,
        int CountY,
        int OriginX,
        int OriginY,
        CodedBlock[] Blocks,
        int[] FirstLayer,
        Jpeg2000TagTree Inclusion,
        Jpeg2000TagTree Zero)
    {
        /// <summary>
        /// Inclusion status per block, carried from one layer's packet to the next.
        /// </summary>
        public bool[] Included { get; } = new bool[CountX * CountY];

        // Lblock-Zustand je Codeblock; Startwert 3.
        public int[] Lblock { get; } = ErzeugeLblock(CountX * CountY);

        private static int[] ErzeugeLblock(int anzahl)
        {
            int[] feld = new int[anzahl];
            Array.Fill(feld, 3);
            return feld;
        }

        /// <summary>
        /// CountX 0 marks the empty precinct; the 1×1 trees only fill the constructor.
        /// </summary>
        public static BandWriteState Leer { get; } = new(0, 0, 0, 0, [], [], Jpeg2000TagTree.Build([0], 1, 1),
            Jpeg2000TagTree.Build([0], 1, 1));
    }

    private sealed class CodedBlock
    {
        public required Jpeg2000Band Band { get; init; }
        public required int Bx { get; init; }
        public required int By { get; init; }
        public required int Planes { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }

        /// <summary>Die vorzeichenbehafteten Koeffizienten des Blocks — Grundlage der Ratensteuerung.</summary>
        public required int[] Coefficients { get; init; }

        /// <summary>Die kodierten Daten des Blocks.</summary>
        public required byte[] Data { get; set; }

        /// <summary>Die Zahl der zu uebertragenden Durchlaeufe.</summary>
        public required int Passes { get; set; }

        /// <summary>Abschnittspunkte der Durchlaeufe (leer ohne Ratenziel und bei einer Schicht).</summary>
        public required IReadOnlyList<Jpeg2000TruncationPoint> Points { get; init; }

        /// <summary>
        /// Kumulative Durchlaeufe je Schicht.
        /// </summary>
        public int[] LayerPasses { get; set; } = [];

        /// <summary>
        /// Kumulative Bytelaengen je Schicht.
        /// </summary>
        public int[] LayerLengths { get; set; } = [];

        public void VerteileAufSchichten(int[] kumulativeDurchlaeufe)
        {
            LayerPasses = kumulativeDurchlaeufe;
            LayerLengths = new int[kumulativeDurchlaeufe.Length];
            for (int schicht = 0; schicht < kumulativeDurchlaeufe.Length; schicht++)
            {
                int durchlaeufe = kumulativeDurchlaeufe[schicht];
                LayerLengths[schicht] = durchlaeufe <= 0
                    ? 0
                    : durchlaeufe < Points.Count ? Points[durchlaeufe].Length : Data.Length;
            }
        }
    }
}
