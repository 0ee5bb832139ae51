using System;
using System.Collections.Generic;

namespace AlnoTo.Imaging;

/// <summary>
/// Schreibt ein Stehbild als HEIF-Container mit einem HEVC-Intra-Bitstrom.
///
/// <para>
/// Ein Alphakanal mit echter Transparenz wird als GRAUBILD codiert und als
/// Hilfsbild an den Farbanteil gehaengt: 0 durchsichtig, 255 deckend.
/// </para>
/// </summary>
public static class HeifEncoder {
    public const Int32 FeinsteStufe = 0;

    /// <summary>
    /// Codiert ein RGBA-Bild als HEIF-Datei.
    /// </summary>
    /// <param name="image">Das vollformatige Bild. Ein Alphakanal mit echter Transparenz
    /// wird als Hilfsbild hinterlegt.</param>
    /// <param name="qp">Quantisierungsparameter des Farbbilds.</param>
    /// <param name="alphaQp">QP des Alphahilfsbilds.</param>
    public static byte[] Encode(RgbaImage image, Int32 qp = 26, Int32 alphaQp = 0, HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420, Boolean rateDistortion = false) {
        ArgumentNullException.ThrowIfNull(image);
        HeifWriteItem gesamt = AlsItem(HevcIntraEncoder.Encode(image, qp, loopFilter: true, waveFront: false, chromaFormat: chromaFormat, rateDistortion: rateDistortion), image.Width, image.Height);

        // A fully opaque image gets no auxiliary picture. An empty image also takes this path.
        if (!HatDurchsichtigeStelle(image)) {
            return HeifWriter.Write(gesamt.DecoderConfiguration.Span, gesamt.Bitstream.Span, image.Width, image.Height);
        }
        // The mask always uses 4:2:0 without rate-distortion, whatever the caller chose for the
        // colour picture.
        HeifWriteItem alpha = AlsItem(HevcIntraEncoder.Encode(DeckkraftAlsGraubild(image), alphaQp, loopFilter: true, waveFront: false, chromaFormat: HevcChromaFormat.Yuv420, rateDistortion: false), image.Width, image.Height);
        return HeifWriter.WriteWithAlpha(gesamt, alpha);
    }

    /// <summary>
    /// Codiert ein 64-Bit-Bild als 10-Bit-HEIF. Ein Alphakanal unter dem Hoechstwert
    /// wird als Hilfsbild hinterlegt.
    /// </summary>
    public static byte[] Encode10Bit(Rgba64Image image, Int32 qp = 26, Int32 alphaQp = 0, HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420, Boolean rateDistortion = false) {
        ArgumentNullException.ThrowIfNull(image);
        HeifWriteItem gesamt = AlsItem(HevcIntraEncoder.Encode10Bit(image, qp, loopFilter: true, waveFront: false, chromaFormat: chromaFormat, rateDistortion: rateDistortion), image.Width, image.Height) with {
            BitDepth = 10
        };

        ReadOnlySpan<UInt16> q = image.Samples;
        UInt16[] alpha = new UInt16[q.Length];
        Boolean teildurchsichtig = false;
        // Assumes four samples per pixel. Only UInt16.MaxValue counts as opaque, and a single
        // lower alpha anywhere adds the mask.
        for (Int32 i = 0; i < q.Length; i += 4) {
            UInt16 a = q[i + 3];
            teildurchsichtig |= a != UInt16.MaxValue;
            alpha[i] = a;
            alpha[i + 1] = a;
            alpha[i + 2] = a;
            // The mask picture is itself fully opaque; only its grey values carry the opacity.
            alpha[i + 3] = UInt16.MaxValue;
        }
        // Write takes no bit depth, so even an opaque 10-bit image goes through the item-based
        // writer to keep BitDepth 10.
        if (!teildurchsichtig) {
            return HeifWriter.WriteCollection(new[] {
                gesamt
            }, 0);
        }
        HeifWriteItem maske = AlsItem(HevcIntraEncoder.Encode10Bit(new Rgba64Image(image.Width, image.Height, alpha), alphaQp, loopFilter: true, waveFront: false, chromaFormat: HevcChromaFormat.Yuv420, rateDistortion: false), image.Width, image.Height) with {
            BitDepth = 10
        };
        return HeifWriter.WriteWithAlpha(gesamt, maske);
    }

    /// <summary>
    /// Codiert mehrere Bilder in einen HEIF-Container.
    /// </summary>
    /// <param name="images">Die Fassungen, in ihrer Reihenfolge.</param>
    /// <param name="qp">QP aller Bilder.</param>
    /// <param name="primaryIndex">Das Bild, das als primaeres Bild gilt.</param>
    /// <param name="chromaFormat">Das Chromaformat aller Bilder.</param>
    /// <exception cref="ArgumentException">Die Sammlung ist leer.</exception>
    public static byte[] EncodeCollection(IReadOnlyList<RgbaImage> images, Int32 qp = 26, Int32 primaryIndex = 0, HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420) {
        ArgumentNullException.ThrowIfNull(images);
        if (images.Count == 0) throw new ArgumentException("Die Sammlung enthaelt kein Bild.", nameof(images));

        var items = new List<HeifWriteItem>(images.Count);
        // Each entry must be non-null; a null one throws before anything is written.
        foreach (var bild in images) {
            ArgumentNullException.ThrowIfNull(bild);
            items.Add(AlsItem(HevcIntraEncoder.Encode(bild, qp, loopFilter: true, waveFront: false, chromaFormat: chromaFormat), bild.Width, bild.Height));
        }
        return HeifWriter.WriteCollection(items, primaryIndex);
    }

    /// <summary>
    /// Codiert ein Bild als Raster aus Kacheln, die der Container als EIN Bild zusammenfasst.
    /// </summary>
    /// <param name="tileSize">Kantenlaenge einer Kachel in Bildpunkten; ein positives
    ///   Vielfaches von 16.</param>
    public static byte[] EncodeGrid(RgbaImage image, Int32 tileSize = 512, Int32 qp = 26, HevcChromaFormat chromaFormat = HevcChromaFormat.Yuv420, Int32 bitDepth = 8) {
        if (bitDepth != 8 && bitDepth != 10) throw new ArgumentOutOfRangeException(nameof(bitDepth), bitDepth, "8 oder 10 Bit.");
        ArgumentNullException.ThrowIfNull(image);
        if (tileSize <= 0 || tileSize % 16 != 0) {
            throw new ArgumentException($"Die Kachelkante muss ein positives Vielfaches von 16 sein (war {tileSize}).", nameof(tileSize));
        }
        // Ceiling division, so a partial strip at the right or bottom still gets a tile. Example:
        // width 1000 with tileSize 512 gives 2 columns.
        Int32 zellenSpalten = (image.Width + tileSize - 1) / tileSize;
        Int32 zellenZeilen = (image.Height + tileSize - 1) / tileSize;
        var items = new List<HeifWriteItem>(zellenSpalten * zellenZeilen);

        // Tiles are added row by row, left to right. WriteGrid receives them in that order
        // together with the grid shape.
        for (Int32 zeile = 0; zeile < zellenZeilen; zeile++) {
            for (Int32 spalte = 0; spalte < zellenSpalten; spalte++) {
                RgbaImage kachel = Ausschnitt(image, spalte * tileSize, zeile * tileSize, tileSize);
                // Every tile item is declared tileSize square, including padded edge tiles. In
                // 10-bit mode the 8-bit tile is widened before encoding and the item is marked
                // BitDepth 10.
                items.Add(bitDepth == 8 ? AlsItem(HevcIntraEncoder.Encode(kachel, qp, loopFilter: true, waveFront: false, chromaFormat: chromaFormat), tileSize, tileSize) : AlsItem(HevcIntraEncoder.Encode10Bit(Rgba64Image.FromRgba(kachel), qp, loopFilter: true, waveFront: false, chromaFormat: chromaFormat), tileSize, tileSize) with {
                    BitDepth = 10
                });
            }
        }
        // The grid is given the true image size, not the padded size of zellenSpalten × tileSize.
        return HeifWriter.WriteGrid(items, zellenSpalten, zellenZeilen, image.Width, image.Height);
    }

    /// <summary>
    /// Width and height come from the caller because tiles use the tile size, not the source image
    /// size.
    /// </summary>
    private static HeifWriteItem AlsItem(HevcEncodeResult ergebnis, Int32 breite, Int32 hoehe) => new(ergebnis.DecoderConfiguration, ergebnis.Bitstream, breite, hoehe);

    /// <summary>
    /// true, wenn irgendwo Alpha kleiner 255 liegt.
    /// </summary>
    private static Boolean HatDurchsichtigeStelle(RgbaImage bild) {
        Byte[] quelle = bild.ToRgbaBytes();
        // Starts at 3 so only the alpha byte of each RGBA quad is checked.
        for (Int32 p = 3; p < quelle.Length; p += 4) if (quelle[p] != 255) return true;
        return false;
    }

    /// <summary>
    /// Die Deckkraft als Graubild in allen drei Farbkanaelen, selbst voll deckend.
    /// </summary>
    private static RgbaImage DeckkraftAlsGraubild(RgbaImage bild) {
        Byte[] quelle = bild.ToRgbaBytes();
        var ergebnis = new Byte[quelle.Length];
        for (Int32 p = 0; p < quelle.Length; p += 4) {
            Byte deckend = quelle[p + 3];
            // Equal R, G and B put the opacity into all three channels, so the grey picture
            // carries it.
            ergebnis[p] = deckend;
            ergebnis[p + 1] = deckend;
            ergebnis[p + 2] = deckend;
            ergebnis[p + 3] = 255;
        }
        return new RgbaImage(bild.Width, bild.Height, ergebnis);
    }

    /// <summary>Schneidet ein <paramref name="kante"/>^2 grosses Quadrat heraus und
    /// wiederholt an der Bildkante.</summary>
    private static RgbaImage Ausschnitt(RgbaImage bild, Int32 x0, Int32 y0, Int32 kante) {
        Byte[] quelle = bild.ToRgbaBytes();
        // Edge tiles are still full kante-by-kante squares. Pixels past the image repeat the last
        // row or column, so for width 1000 the second column copies x = 999 into its last 24
        // columns.
        var ausgabe = new Byte[kante * kante * 4];
        for (Int32 zeile = 0; zeile < kante; zeile++) {
            Int32 sy = Math.Min(y0 + zeile, bild.Height - 1);
            for (Int32 spalte = 0; spalte < kante; spalte++) {
                Int32 sx = Math.Min(x0 + spalte, bild.Width - 1);
                Int32 von = (sy * bild.Width + sx) * 4;
                Int32 nach = (zeile * kante + spalte) * 4;
                ausgabe[nach] = quelle[von];
                ausgabe[nach + 1] = quelle[von + 1];
                ausgabe[nach + 2] = quelle[von + 2];
                ausgabe[nach + 3] = quelle[von + 3];
            }
        }
        return new RgbaImage(kante, kante, ausgabe);
    }
}

/// <summary>
/// Ein Bild, das der HEIF-Schreiber ablegen kann: die Konfiguration, der Bitstrom
/// und die Abmessung.
/// </summary>
public sealed record HeifWriteItem(
    ReadOnlyMemory<Byte> DecoderConfiguration,
    ReadOnlyMemory<Byte> Bitstream,
    Int32 Width,
    Int32 Height)
{
    public HeifCodec Codec { get; init; }
    public Int32 BitDepth { get; init; } = 8;
    public Int32 Channels { get; init; } = 3;
    public Int32 MatrixCoefficients { get; init; } = 6;
}
