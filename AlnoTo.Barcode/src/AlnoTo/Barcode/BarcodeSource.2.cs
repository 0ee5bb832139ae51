/*
 * Wraps a symbology together with either a text payload or a list of GS1 elements, and turns that
 * pairing into a renderable BarcodeSymbol. Create builds text sources and refuses GS1-128, while
 * Gs1 is the only way to build a GS1-128 source, from a snapshot of the elements. Encode asks
 * EncodeLinear first: a non-null result is stretched into a bar grid, and null sends control to a
 * second switch over the 2D, stacked and postal encoders. Content stays empty for GS1-128 sources,
 * and Elements stays empty for every other source.
 */
using System.Globalization;

namespace AlnoTo.Barcode;

/// <summary>
/// Vereinigt die Symbologien hinter einer gemeinsamen Quelle, die ein darstellbares Symbol erzeugt.
/// </summary>
public sealed class BarcodeSource
{
    /// <summary>Inhalt für <see cref="Symbology"/>.</summary>
    public BarcodeSymbology Symbology { get; }

    /// <summary>Inhalt für <see cref="Content"/>.</summary>
    public string Content { get; }

    /// <summary>Inhalt für <see cref="Elements"/>.</summary>
    public IReadOnlyList<Gs1Element> Elements => _elements;


    /// <summary>
    /// Empty array for text sources; for GS1-128 it holds the array taken in Gs1, which
    /// EncodeLinear copies again before passing it to the encoder.
    /// </summary>
    private readonly IReadOnlyList<Gs1Element> _elements;

    /// <summary>
    /// Private so that only the two factories fix the pairing: GS1-128 gets elements with empty
    /// content, and all others get content with no elements.
    /// </summary>
    private BarcodeSource(BarcodeSymbology symbology, string content, IReadOnlyList<Gs1Element> elements)
    {
        Symbology = symbology;
        Content = content;
        _elements = elements;
    }

    /// <summary>Erzeugt einen Wert.</summary>
    public static BarcodeSource Create(BarcodeSymbology symbology, string content)
    {
        // A null string is rejected, but an empty string passes; the chosen encoder decides
        // whether to accept it.
        ArgumentNullException.ThrowIfNull(content);
        // This check runs before IsDefined, so GS1-128 always gets the message pointing to Gs1
        // rather than a generic one.
        if (symbology == BarcodeSymbology.Gs1_128)
        {
            throw new ArgumentException(
                "GS1-128 traegt Anwendungskennungen, keine Zeichenkette — benutze BarcodeSource.Gs1(...).",
                nameof(symbology));
        }
        // Rejects values cast from integers outside the enum, which would otherwise reach the
        // default arm of EncodeLinear and be encoded as Code 128.
        if (!Enum.IsDefined(symbology))
        {
            throw new ArgumentException($"Unbekannte Symbologie '{symbology}'.", nameof(symbology));
        }
        return new BarcodeSource(symbology, content, Array.Empty<Gs1Element>());
    }


    /// <summary>
    /// ToArray enumerates the sequence once and keeps its own copy, so later changes to the
    /// caller's collection do not reach the symbol.
    /// </summary>
    public static BarcodeSource Gs1(IEnumerable<Gs1Element> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        var list = elements.ToArray();
        // An empty list is refused here, when the source is built, rather than at encode time.
        if (list.Length == 0)
        {
            throw new ArgumentException("Ein GS1-128 ohne Anwendungskennungen hat keinen Inhalt.", nameof(elements));
        }
        return new BarcodeSource(BarcodeSymbology.Gs1_128, string.Empty, list);
    }

    /// <summary>Kodiert in einen Wert.</summary>
    public BarcodeSymbol Encode(int barHeightModules = 40)
        => Encode(barHeightModules, guardBars: true);

    /// <summary>Kodiert in einen Wert.</summary>
    public BarcodeSymbol Encode(int barHeightModules, bool guardBars)
    {
        // EncodeLinear returns null exactly for the symbologies that are not bar codes on one
        // line; that null is how this method picks the second switch.
        var linear = EncodeLinear();
        if (linear != null)
        {
            // guardBars selects an extension of 5 modules or 0, and FromLinear applies it only if
            // some bar is flagged extended; with barHeightModules 40 such a symbol is 45 rows
            // high, and one with no extended bars stays at 40.
            return BarcodeSymbol.FromLinear(linear, barHeightModules, guardBars ? 5 : 0);
        }

        // Only non-linear symbologies get here, so barHeightModules and guardBars have no effect
        // on these results; each encoder's output is handed to the matching BarcodeSymbol factory.
        return Symbology switch
        {
            BarcodeSymbology.Qr => BarcodeSymbol.FromQr(QrCodeEncoder.Encode(Content)),
            BarcodeSymbology.Pdf417 => BarcodeSymbol.FromPdf417(Pdf417Encoder.Encode(Content)),
            BarcodeSymbology.DataMatrix => BarcodeSymbol.FromDataMatrix(DataMatrix.Encode(Content)),
            BarcodeSymbology.Aztec => BarcodeSymbol.FromAztec(Aztec.EncodeMatrix(Content)),
            BarcodeSymbology.MicroQr => BarcodeSymbol.FromMicroQr(MicroQr.Encode(Content, MicroQrErrorLevel.L)),
            BarcodeSymbology.Rmqr => BarcodeSymbol.FromRmqr(RectMicroQr.Encode(Content)),
            BarcodeSymbology.Gs1DataBarStacked => BarcodeSymbol.FromGs1DataBarStacked(Gs1DataBar.EncodeStacked(Content)),
            BarcodeSymbology.Gs1DataBarStackedOmnidirectional => BarcodeSymbol.FromGs1DataBarStackedOmnidirectional(
                Gs1DataBar.EncodeStackedOmnidirectional(Content)),
            // Codes der Briefzustellung setzen Balken um die Grundlinie.
            BarcodeSymbology.Postnet => BarcodeSymbol.FromPostal(PostalBarcodes.EncodePostnet(Content)),
            BarcodeSymbology.Planet => BarcodeSymbol.FromPostal(PostalBarcodes.EncodePlanet(Content)),
            BarcodeSymbology.Rm4scc => BarcodeSymbol.FromPostal(PostalBarcodes.EncodeRm4scc(Content)),
            BarcodeSymbology.Kix => BarcodeSymbol.FromPostal(PostalBarcodes.EncodeKix(Content)),
            // Lineare Symbologien werden oben direkt kodiert.
            _ => throw new BarcodeEncodingException($"Symbologie '{Symbology}' hat keinen Kodierer."),
        };
    }

    /// <summary>Inhalt für EncodeLinear.</summary>
    public LinearBarcodeSymbol? EncodeLinear()
    {
        // The null arms must stay in step with the named arms of the switch in Encode. Any value
        // not listed, including Code 128 itself, falls through to the default arm and is encoded
        // as Code 128.
        return Symbology switch
        {
            BarcodeSymbology.Qr => null,
            BarcodeSymbology.Pdf417 => null,
            BarcodeSymbology.DataMatrix => null,
            BarcodeSymbology.Aztec => null,
            BarcodeSymbology.MicroQr => null,
            BarcodeSymbology.Rmqr => null,
            BarcodeSymbology.Gs1DataBarStacked => null,
            BarcodeSymbology.Gs1DataBarStackedOmnidirectional => null,
            BarcodeSymbology.Postnet or BarcodeSymbology.Planet or BarcodeSymbology.Rm4scc or BarcodeSymbology.Kix => null,
            BarcodeSymbology.Code39 => Code39.Encode(Content),
            BarcodeSymbology.Ean13 => EanUpc.EncodeEan13(Content),
            BarcodeSymbology.Ean8 => EanUpc.EncodeEan8(Content),
            BarcodeSymbology.UpcA => EanUpc.EncodeUpcA(Content),
            BarcodeSymbology.UpcE => EanUpc.EncodeUpcE(Content),
            BarcodeSymbology.Gs1_128 => Gs1_128.Encode(_elements.ToArray()),
            BarcodeSymbology.Code93 => Code93.Encode(Content),
            BarcodeSymbology.Itf => InterleavedTwoOfFive.Encode(Content),
            BarcodeSymbology.Codabar => Codabar.Encode(Content),
            BarcodeSymbology.Msi => Msi.Encode(Content),
            BarcodeSymbology.Code11 => Code11.Encode(Content),
            BarcodeSymbology.Code32 => Code32.Encode(Content),
            BarcodeSymbology.Pzn => Pzn.Encode(Content),
            BarcodeSymbology.Ean14 => InterleavedTwoOfFive.EncodeEan14(Content),
            BarcodeSymbology.Nve18 => InterleavedTwoOfFive.EncodeNve18(Content),
            BarcodeSymbology.IndustrialTwoOfFive => StandardTwoOfFive.EncodeIndustrial(Content),
            BarcodeSymbology.IataTwoOfFive => StandardTwoOfFive.EncodeIata(Content),
            BarcodeSymbology.Leitcode => InterleavedTwoOfFive.EncodeLeitcode(Content),
            BarcodeSymbology.Identcode => InterleavedTwoOfFive.EncodeIdentcode(Content),
            BarcodeSymbology.MatrixTwoOfFive => StandardTwoOfFive.EncodeMatrix(Content),
            BarcodeSymbology.DatalogicTwoOfFive => StandardTwoOfFive.EncodeDatalogic(Content),
            BarcodeSymbology.Telepen => Telepen.Encode(Content),
            BarcodeSymbology.Plessey => Plessey.Encode(Content),
            BarcodeSymbology.HibcCode39 => Hibc.EncodeCode39(Content),
            BarcodeSymbology.HibcCode128 => Hibc.EncodeCode128(Content),
            BarcodeSymbology.Vin => Vin.Encode(Content),
            BarcodeSymbology.Isbn => Isbn.Encode(Content),
            BarcodeSymbology.Pharmacode => EncodePharmacode(Content),
            BarcodeSymbology.Gs1DataBar => Gs1DataBar.EncodeOmnidirectional(Content),
            BarcodeSymbology.Gs1DataBarLimited => Gs1DataBar.EncodeLimited(Content),
            BarcodeSymbology.Gs1DataBarExpanded => Gs1DataBarExpanded.Encode(Content),
            _ => Code128.Encode(Content),
        };
    }

    /// <summary>Inhalt für EncodePharmacode.</summary>
    private static LinearBarcodeSymbol EncodePharmacode(string content)
        => int.TryParse(content, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? Pharmacode.Encode(value)
            : throw new BarcodeEncodingException(
                "Pharmacode codiert eine Zahl (3–131070); '" + content + "' ist keine.");
}
